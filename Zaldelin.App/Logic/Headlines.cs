namespace Zaldelin.App.Logic;

/// <summary>The connection state the app reports, and the words for it.</summary>
public static class Headlines
{
    /// <summary>Which state applies: setup first, then whether routing is on, then whether the engine runs.</summary>
    public static ConnectionHeadline Make(bool setupComplete, bool routingOn, bool engineRunning)
    {
        // Order matters: unfinished setup outranks paused, and paused outranks a stopped engine.
        if (!setupComplete) return ConnectionHeadline.SetupRequired;
        if (!routingOn) return ConnectionHeadline.Paused;
        if (!engineRunning) return ConnectionHeadline.NotConnected;
        return ConnectionHeadline.Connected;
    }

    /// <summary>A <see cref="ConnectionHeadline"/>'s title, detail and footer.</summary>
    public static string Title(ConnectionHeadline h) => h switch
    {
        ConnectionHeadline.SetupRequired => "Setup needed",
        ConnectionHeadline.Connected => "Connected",
        ConnectionHeadline.NotConnected => "Not connected",
        _ => "Paused",
    };

    /// <inheritdoc cref="Title"/>
    public static string Detail(ConnectionHeadline h) => h switch
    {
        ConnectionHeadline.SetupRequired => "Finish setting up Zaldelin to start routing",
        ConnectionHeadline.Connected => "Routing requests through Zaldelin",
        ConnectionHeadline.NotConnected => "Requests go direct until Zaldelin reconnects",
        _ => "Requests go direct while routing is paused",
    };

    /// <inheritdoc cref="Title"/>
    public static string Footer(ConnectionHeadline h) => h switch
    {
        ConnectionHeadline.Connected => "Connected and secure",
        ConnectionHeadline.NotConnected => "Not connected",
        ConnectionHeadline.Paused => "Paused",
        _ => "Setup needed",
    };

    /// <summary>Shown when the app fails to start.</summary>
    public const string CouldNotStart = "Zaldelin couldn’t start. It will try again shortly.";
}

/// <summary>The wording and state of the offer to update the certificate, free of the shell's own
/// threads and UI, where a test can reach it.</summary>
public static class CertificateUpdateDisplay
{
    public const string Message = "Zaldelin can now cover more AI services. Update the certificate to include them.";

    public const string Button = "Update certificate";

    public const string Hint =
        "Windows asks you to confirm twice: to trust the new certificate, then to remove the old one. "
        + "Restart terminal apps, such as Claude Code, afterwards.";

    public const string UpdatingText = "Updating the certificate…";

    public const string UpdatedText =
        "Certificate updated. Restart terminal apps, such as Claude Code, so they use it.";

    public const string Failed = "The certificate couldn’t be updated. Make sure Zaldelin is up to date, then try again.";

    /// <summary>The state to show, or null to show none. An update in progress wins, then a failed one, then an available
    /// update once setup is complete, then a finished one.</summary>
    public static CertificateUpdateState? Make(
        bool? available, bool setupComplete, bool updating, bool failed, bool updated)
    {
        // Precedence: updating, then failure, then offer; a finished update shows only when
        // nothing else applies.
        if (updating) return CertificateUpdateState.Updating;
        // Failure re-offers the update even before setup completes or when availability is
        // unknown.
        if (failed) return CertificateUpdateState.OfferAfterFailure;
        // Null availability, meaning not yet known, never produces an offer.
        if (setupComplete && available == true) return CertificateUpdateState.Offer;
        if (updated) return CertificateUpdateState.Updated;
        return null;
    }
}

/// <summary>What the app shows: the setup window until setup is complete, then only the tray.</summary>
public static class SurfaceModel
{
    public static AppSurface Surface(bool setupComplete) =>
        setupComplete ? AppSurface.TrayOnly : AppSurface.SetupWindow;
}
