namespace Zaldelin.App.Logic;

/// <summary>
/// Where a browser sign-in has got to. <see cref="Done"/> accepts nothing but a new
/// <see cref="SignInEvent.Begin"/>.
/// </summary>
public enum SignInPhase
{
    /// <summary>
    /// Resting phase; a new instance starts here, and Reset and Cancel both return to it.
    /// </summary>
    Idle,
    /// <summary>
    /// A Begin while already Waiting restarts the wait and clears any message, so reopening the
    /// browser is always allowed.
    /// </summary>
    Waiting,
    /// <summary>
    /// Reached only by Approved from Waiting; only here does Completed lead to Done.
    /// </summary>
    Finishing,
    /// <summary>
    /// Holds the message from the Failed event, or a generic one when none was given.
    /// </summary>
    Failed,
    /// <summary>
    /// Failed and Cancel are ignored here, so a late error cannot undo a finished sign-in.
    /// </summary>
    Done,
}

/// <summary>
/// Events are matched against the current phase in Send; one that is illegal there leaves phase and
/// message as they were.
/// </summary>
public enum SignInEvent
{
    Begin,
    Approved,
    Completed,
    Failed,
    Cancel,
}

/// <summary>
/// The sign-in sub-flow, decoupled from the window that drives it: its legal transitions are
/// stated once, and the surface reads <see cref="Phase"/> to decide what to render.
/// </summary>
public sealed class SignInFlow
{
    /// <summary>
    /// Changed only through Send and Reset, so the transition table in Send is the one place phases
    /// move.
    /// </summary>
    public SignInPhase Phase { get; private set; } = SignInPhase.Idle;

    /// <summary>Why the last sign-in failed, for the surface to show. Only meaningful in <see cref="SignInPhase.Failed"/>.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Apply an event. Events that are not legal in the current phase are ignored.
    /// </summary>
    /// <remarks>
    /// Completion is not legal from <see cref="SignInPhase.Failed"/>: a failure may have been
    /// decided while <c>CompleteAsync</c> was still awaiting, and a session that came back after
    /// that should not turn a failure into success.
    /// </remarks>
    public void Send(SignInEvent e, string? message = null)
    {
        (Phase, ErrorMessage) = (Phase, e) switch
        {
            (SignInPhase.Idle or SignInPhase.Failed or SignInPhase.Waiting or SignInPhase.Done, SignInEvent.Begin)
                => (SignInPhase.Waiting, null),
            (SignInPhase.Waiting, SignInEvent.Approved) => (SignInPhase.Finishing, null),
            (SignInPhase.Waiting, SignInEvent.Completed) => (Phase, ErrorMessage),
            (SignInPhase.Finishing, SignInEvent.Completed) => (SignInPhase.Done, null),
            (not SignInPhase.Done, SignInEvent.Failed) => (SignInPhase.Failed, message ?? "Sign-in failed. Please try again."),
            (not SignInPhase.Done, SignInEvent.Cancel) => (SignInPhase.Idle, null),
            _ => (Phase, ErrorMessage),
        };
    }

    /// <summary>Acknowledge a finished sign-in (or a failure) and return to rest.</summary>
    public void Reset() => (Phase, ErrorMessage) = (SignInPhase.Idle, null);

    /// <summary>A sign-in is somewhere in flight, so a new one would race it.</summary>
    public bool IsBusy => Phase is SignInPhase.Waiting or SignInPhase.Finishing;

    /// <summary>Only <see cref="SignInPhase.Waiting"/> has a browser tab that still means something to reopen.</summary>
    public bool IsWaitingForBrowser => Phase == SignInPhase.Waiting;
}
