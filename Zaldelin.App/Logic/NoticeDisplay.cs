using Zaldelin.Core;

namespace Zaldelin.App.Logic;

/// <summary>
/// What the admin-notice banner shows, or <c>null</c> when it shows nothing. Separated from the
/// view so the promise “your AI tools still work; requests go direct” is testable, not just typed.
/// </summary>
public sealed record NoticeDisplay(NoticeKind Kind, string Text)
{
    /// <summary>
    /// Only EngineNoticeKind.RouterUnreachable gets this text, always with the Info kind.
    /// </summary>
    public const string RouterUnreachableText = "Can’t reach Zaldelin right now. Your AI tools still work; requests go direct.";
    /// <summary>
    /// Every other EngineNoticeKind gets this text and SignInAgain, so a new kind shows sign-in
    /// advice unless Make changes.
    /// </summary>
    public const string SignInText = "Sign in again to keep routing requests.";

    /// <summary>
    /// Only shown while the person is signed in and routing is on.
    /// </summary>
    public static NoticeDisplay? Make(EngineNotice? notice, bool appSignedIn, bool routingOn) =>
        notice is not null && appSignedIn && routingOn
            ? new NoticeDisplay(
                notice.Kind == EngineNoticeKind.RouterUnreachable ? NoticeKind.Info : NoticeKind.SignInAgain,
                notice.Kind == EngineNoticeKind.RouterUnreachable ? RouterUnreachableText : SignInText)
            : null;
}
