using System.Buffers.Text;
using System.Security.Cryptography;

namespace Zaldelin.Core;

/// <summary>An access token, and on sign-in the account it belongs to.</summary>
internal sealed record TokenGrant(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string? Email = null,
    string? RefreshCredential = null);

/// <summary>
/// The browser sign-in: the web page pairs this device and returns a one-time transfer token in
/// a <c>zaldelin://signed-in</c> link, which is traded here for the device's session.
/// </summary>
public sealed class DeviceAuthClient
{
    public const string RefusedMessage = "This sign-in link has expired or was already used. Please sign in again.";

    /// <summary>An unguessable, URL-safe value that ties the returned link to this attempt.</summary>
    public static string MakeState() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public static Uri SignInUrl(string state) => new(Endpoints.SignIn, "?state=" + Uri.EscapeDataString(state));

    public async Task<DeviceSession> CompleteAsync(DeviceApproval approval, CancellationToken ct = default)
    {
        using var response = await ZaldelinApi.SendAsync(approval.ApiBase, "v1/device/exchange",
            new { approval.TransferToken }, null, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 400 and < 500)
            throw new ZaldelinSignInException(RefusedMessage, $"transfer token refused: HTTP {(int)response.StatusCode}");

        var grant = await ZaldelinApi.ReadAsync<TokenGrant>(response, ct).ConfigureAwait(false);
        if (grant.Email is null || grant.RefreshCredential is null)
            throw new ZaldelinAuthException("sign-in reply without an account");

        return new DeviceSession(grant.Email, grant.RefreshCredential,
            approval.ApiBase.GetLeftPart(UriPartial.Authority), approval.Region, grant.AccessToken, grant.ExpiresAt);
    }
}
