using System.Diagnostics.CodeAnalysis;

namespace Zaldelin.Core;

/// <summary>The API origins Zaldelin serves, and the rules an origin must pass before a token is sent to it.</summary>
public static class ApiBases
{
    /// <summary>
    /// Points the web and API origins at another server, such as one on this machine; unset, the
    /// product's own origins are used.
    /// </summary>
    public const string OriginVariable = "ZALDELIN_ORIGIN";

    private static readonly Dictionary<string, string> Regions = new(StringComparer.Ordinal)
    {
        ["eu"] = "https://api.eu.zaldelin.com/",
        ["us"] = "https://api.us.zaldelin.com/",
    };

    internal static Uri? Override =>
        Environment.GetEnvironmentVariable(OriginVariable) is { Length: > 0 } value ? new Uri(value) : null;

    /// <summary>
    /// Accepts only an absolute origin: https, or plain http on a loopback host, with no user
    /// info, path, query or fragment. <paramref name="origin"/> is the origin alone.
    /// </summary>
    public static bool TryValidate(string? value, [NotNullWhen(true)] out Uri? origin, out string? error)
    {
        origin = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            error = "not an absolute URI";
            return false;
        }

        error = !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                ? "not https"
            : uri.UserInfo.Length > 0 ? "carries user info"
            : uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0 ? "not a bare origin"
            : null;
        if (error is not null) return false;

        origin = new Uri(uri.GetLeftPart(UriPartial.Authority));
        return true;
    }

    public static bool IsValidRegion([NotNullWhen(true)] string? region) =>
        region is not null && Regions.ContainsKey(region);

    /// <summary>The API origin of a region <see cref="IsValidRegion"/> accepts.</summary>
    public static Uri FromRegion(string region) =>
        Regions.TryGetValue(region, out var api)
            ? Override ?? new Uri(api)
            : throw new ArgumentOutOfRangeException(nameof(region));
}

/// <summary>The Zaldelin web pages the app opens.</summary>
public static class Endpoints
{
    public static Uri Web => ApiBases.Override ?? new Uri("https://zaldelin.com/");

    /// <summary>The page that signs a person in and pairs this device.</summary>
    public static Uri SignIn => new(Web, "device/sign-in");

    public static Uri Dashboard => new(Web, "dashboard");
}
