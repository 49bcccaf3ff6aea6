/*
 * Declares the interfaces the logic uses to reach the outside: a certificate store, browser device
 * sign-in, registry values, a request/response service client, service control and system change
 * notices.
 */
using Zaldelin.Core;

namespace Zaldelin.App.Logic;

public interface ICertificateStore
{
    /// <summary>
    /// Certificates are checked and removed by a SHA-256 string, but added from PEM text.
    /// </summary>
    bool IsTrusted(string sha256);
    bool Trust(string pem);
    bool Remove(string sha256);
}

public interface IDeviceAuthApi
{
    string MakeState();
    Uri SignInUrl(string state);
    Task<DeviceSession> CompleteAsync(DeviceApproval approval, CancellationToken ct = default);
}

public interface IRegistryAccess
{
    string? GetString(RegistryScope scope, string subKey, string name);
    void SetString(RegistryScope scope, string subKey, string name, string value);
    void DeleteValue(RegistryScope scope, string subKey, string name);
}

public interface IServiceClient
{
    Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken ct = default);
}

public interface IServiceControl
{
    ServiceState Query();
    bool TryStart();
}

public interface ISystemNotifier
{
    void NotifyProxyChanged();
    void BroadcastEnvironmentChanged();
}
