using Zaldelin.Core;

namespace Zaldelin.App.Logic;

/// <summary>Interprets the <c>zaldelin://</c> link the browser returns to the account with. Portable, no platform services.</summary>
public static class AppLinkRouter
{
    public const string Scheme = "zaldelin";
    private const int MaxValue = 4096;

    /// <summary>The pipe one tray per signed-in session listens on. Scoped to the session so two users on one machine never share a
    /// tray — a link returned for one must not sign in the other.</summary>
    public static string PipeName(int sessionId) => $"zaldelin-app-{sessionId}";

    /// <summary>Reads a link, or null when it isn’t one the app acts on.</summary>
    public static AppLink? Parse(string? arg)
    {
        // Caps the raw link before parsing; each query value is capped separately at MaxValue
        // below.
        if (string.IsNullOrWhiteSpace(arg) || arg.Length > 8192) return null;
        if (!Uri.TryCreate(arg.Trim(), UriKind.Absolute, out var uri)) return null;

        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (!uri.Host.Equals("signed-in", StringComparison.OrdinalIgnoreCase)) return null;
        // Any path beyond the bare host is rejected, so signed-in/other never yields a link.
        if (uri.AbsolutePath is not ("" or "/")) return null;

        return new AppLink(
            Token: QueryValue(uri.Query, "token"),
            Region: QueryValue(uri.Query, "region"),
            State: QueryValue(uri.Query, "state"));
    }

    /// <summary>The first argument that is a sign-in link, or null.</summary>
    public static AppLink? FromArgs(IEnumerable<string> args) => args.Select(Parse).FirstOrDefault(l => l is not null);

    /// <summary>Acts on a link. The <paramref name="pendingState"/> check means a link can only finish an attempt this session started: without it, anything able to open a
    /// <c>zaldelin://</c> URL on the machine could attach an account to a route they control.</summary>
    public static AppLinkAction Route(AppLink link, string? pendingState)
    {
        // Ordinal comparison; with no attempt pending, every link is ignored, even one whose state
        // is also empty.
        if (string.IsNullOrEmpty(pendingState) || !string.Equals(link.State, pendingState, StringComparison.Ordinal))
            return new AppLinkAction(null, null); // Not ours — ignore it rather than finish someone else's attempt.

        // A null action with a message tells the caller to show it; both null means act silently
        // on nothing.
        if (string.IsNullOrEmpty(link.Token))
            return new AppLinkAction(null, "Zaldelin sent an unexpected response. Please try again.");

        if (!ApiBases.IsValidRegion(link.Region))
            return new AppLinkAction(null, "Zaldelin named an unrecognised server. Please try again later.");

        // The region is checked twice: first by name, then the base it maps to must also pass
        // validation.
        var api = ApiBases.FromRegion(link.Region);
        if (!ApiBases.TryValidate(api.ToString(), out var baseUri, out var error))
            return new AppLinkAction(null, "Zaldelin named an unrecognised server. Please try again later.");

        return new AppLinkAction(new DeviceApproval(link.Token, baseUri, link.Region), null);
    }

    private static string? QueryValue(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A key written without '=' still matches by name, and then reads as absent rather
            // than as an empty value.
            if (!Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]).Equals(name, StringComparison.Ordinal)) continue;
            if (eq < 0) return null;
            // '+' becomes a space before unescaping, so a literal "%2B" survives as '+'.
            var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' ')).Trim();
            // An empty or overlong value counts as missing; the first matching key wins, so a
            // later duplicate is ignored.
            return value.Length is > MaxValue or 0 ? null : value;
        }
        return null;
    }
}
