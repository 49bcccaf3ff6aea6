using System.Net;
using System.Text.Json;

namespace Zaldelin.Core;

/// <summary>The signed-in session, kept as a JSON file.</summary>
public sealed class SessionStore
{
    private readonly string _path;

    public SessionStore(string path) => _path = path;

    /// <summary>The stored session, or null when there is none or it can't be read.</summary>
    public DeviceSession? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<DeviceSession>(File.ReadAllText(_path), JsonDefaults.Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(DeviceSession session) =>
        File.WriteAllText(_path, JsonSerializer.Serialize(session, JsonDefaults.Options));

    public void Clear() => File.Delete(_path);
}

/// <summary>The stored access token while it is valid; otherwise a new one, refreshed and saved.</summary>
public sealed class TokenProvider
{
    /// <summary>A token this close to expiry is refreshed, so it does not lapse in flight.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(1);

    private readonly SessionStore _store;

    public TokenProvider(SessionStore store) => _store = store;

    public async Task<string> GetValidTokenAsync(CancellationToken ct = default)
    {
        var session = _store.Load() ?? throw new ZaldelinAuthException("not signed in");
        if (session.Token is { } token && session.TokenExpiresAt > DateTimeOffset.UtcNow + Margin)
            return token;

        var api = session.ApiBaseUri ?? throw new ZaldelinAuthException("no API origin");
        using var response = await ZaldelinApi.SendAsync(api, "v1/device/refresh",
            new { session.RefreshCredential }, null, ct).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ZaldelinAuthException("refresh refused");

        var grant = await ZaldelinApi.ReadAsync<TokenGrant>(response, ct).ConfigureAwait(false);
        _store.Save(session with { Token = grant.AccessToken, TokenExpiresAt = grant.ExpiresAt });
        return grant.AccessToken;
    }
}
