/*
 * Exposes the device sign-in client through the app's interface: state and sign-in URL come from
 * the client's static members, and completing an approval is forwarded to the wrapped instance.
 */
using Zaldelin.App.Logic;
using Zaldelin.Core;

namespace Zaldelin.App.Services;

/// <summary>The web pair-device flow, exposed through the app's narrow interface.</summary>
public sealed class DeviceAuthAdapter : IDeviceAuthApi
{
    private readonly DeviceAuthClient _client;

    public DeviceAuthAdapter(DeviceAuthClient client) => _client = client;
    public string MakeState() => DeviceAuthClient.MakeState();
    public Uri SignInUrl(string state) => DeviceAuthClient.SignInUrl(state);

    public Task<DeviceSession> CompleteAsync(DeviceApproval approval, CancellationToken ct = default)
        => _client.CompleteAsync(approval, ct);
}
