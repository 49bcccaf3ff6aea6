using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zaldelin.Core;

/// <summary>Requests to Zaldelin's API: JSON in and out.</summary>
internal static class ZaldelinApi
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>A GET, or a POST of <paramref name="body"/> as JSON, to a path under an API origin.</summary>
    public static async Task<HttpResponseMessage> SendAsync(Uri api, string path, object? body, string? bearer,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(api, path));
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return await Http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>A successful reply's body; a reply that isn't one throws <see cref="ZaldelinAuthException"/>.</summary>
    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        response.EnsureSuccessStatusCode();
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, ct).ConfigureAwait(false)
                   ?? throw new ZaldelinAuthException("empty reply");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            throw new ZaldelinAuthException("unreadable reply", e);
        }
    }
}
