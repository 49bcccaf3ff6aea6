namespace Zaldelin.App.Logic;

/// <summary>
/// What the Service step of the status header may do — in particular whether an action belongs on
/// it at all. Pure, so the header never shows a control it cannot honestly offer: a “Start” on a
/// disabled service would fail with <c>ERROR_SERVICE_DISABLED</c>, which is IT’s call to undo,
/// not the person’s.
/// </summary>
public sealed record ServiceStepDisplay(string? Message, bool CanStart)
{
    /// <summary>
    /// The only message paired with a Start action; its wording promises a permission prompt, so
    /// keep it in step with CanStart being true for Stopped alone.
    /// </summary>
    public const string StoppedText = "The Zaldelin service isn’t running. Start it; Windows asks for permission.";
    /// <summary>
    /// Also the catch-all: any other state while the engine isn't running lands here, with no
    /// action offered.
    /// </summary>
    public const string StartingText = "Starting the Zaldelin service…";
    /// <summary>
    /// Not the same advice as <see cref="NotInstalledText"/>: a service turned off by
    /// organisation policy is not something a reinstall resolves. IT owns this.
    /// </summary>
    public const string DisabledText =
        "Your organisation has turned off the Zaldelin service. Ask your IT team to turn it back on.";
    public const string NotInstalledText = "The Zaldelin service isn’t installed. Reinstall Zaldelin to add it.";

    /// <summary>The live engine is authoritative — it IS the service. When it runs, the step
    /// shows no message and offers no action.</summary>
    public static ServiceStepDisplay Make(ServiceState state, bool engineRunning) => (state, engineRunning) switch
    {
        (_, true) => new(null, false),
        (ServiceState.Stopped, false) => new(StoppedText, true),
        (ServiceState.Disabled, false) => new(DisabledText, false),
        (ServiceState.NotInstalled, false) => new(NotInstalledText, false),
        _ => new(StartingText, false),
    };
}
