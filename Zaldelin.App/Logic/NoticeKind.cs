using Zaldelin.Core;

namespace Zaldelin.App.Logic;

/// <summary>Which banner the admin notice should show.</summary>
public enum NoticeKind
{
    /// <summary>The engine can’t reach Zaldelin — it fell back to its own failover.</summary>
    Info,
    /// <summary>The app lost its sign-in; the engine is still signed in. The admin must act.</summary>
    SignInAgain,
}
