using Zaldelin.Core;

namespace Zaldelin.App.Logic;

/// <summary>
/// What a second launch should HAND TO THIS INSTANCE. The <c>zaldelin://</c> scheme's one job
/// is to send a browser callback back BOUND to the instance that asked (the WV2 redirect is a
/// cross-process navigation, so only the original window can hold it).
/// </summary>
public sealed record AppLinkAction(DeviceApproval? Approval = null, string? Failure = null);
