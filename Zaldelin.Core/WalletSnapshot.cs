namespace Zaldelin.Core;

/// <summary>
/// The licensed user's wallet as a service agent projects it. Money is in integer minor units
/// ("cents") with <c>Currency</c> alongside; every other field is optional so a missing value
/// stays unknown instead of becoming zero.
/// </summary>
public sealed record WalletSnapshot(
    string Currency,
    long? LimitMinor = null,
    long? SpentMinor = null,
    long? RemainingMinor = null,
    DateTimeOffset? PeriodEnd = null,
    long? SavedMinor = null,
    DateTimeOffset? PeriodStart = null,
    string? Period = null);
