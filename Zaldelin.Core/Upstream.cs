namespace Zaldelin.Core;

/// <summary>Opens a connection to an origin server.</summary>
internal interface IOriginDialer
{
    Task<Stream> ConnectAsync(string host, int port, CancellationToken ct);
}

/// <summary>
/// A response from upstream: the status, the headers in the order received (names may repeat),
/// and the body still to be read.
/// </summary>
internal sealed record UpstreamResponse(int Status, IReadOnlyList<KeyValuePair<string, string>> Headers, Stream Body);

internal static class HeaderRules
{
    /// <summary>Headers that describe one connection and are never forwarded (RFC 9110 §7.6.1).</summary>
    public static readonly HashSet<string> HopByHop = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "Proxy-Connection",
        "TE", "Trailer", "Transfer-Encoding", "Upgrade",
    };
}
