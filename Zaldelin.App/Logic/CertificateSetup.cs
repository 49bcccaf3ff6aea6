using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Zaldelin.App.Logic;

/// <summary>
/// Trusts the root certificate for intercepting traffic, so Node-based agents accept it — NODE_EXTRA_CA_CERTS is Node's only supported mechanism for adding
/// trust (leaves Node's trust intact rather than replacing it), and Node reads it at startup, so the user's apps pick it up on their next start.
/// </summary>
public sealed class CertificateSetup
{
    public const string EnvVar = "NODE_EXTRA_CA_CERTS";

    private readonly IRegistryAccess _registry;
    private readonly ISystemNotifier _notifier;
    private readonly ICertificateStore _store;
    private readonly Action<string, string> _writeFile;
    private readonly string _pemPath;
    private readonly Func<string, string>? _readFile;

    public CertificateSetup(IRegistryAccess registry, ISystemNotifier notifier, ICertificateStore store,
        Action<string, string> writeFile, string pemPath, Func<string, string>? readFile = null)
    {
        _registry = registry;
        _notifier = notifier;
        _store = store;
        _writeFile = writeFile;
        _pemPath = pemPath;
        _readFile = readFile;
    }

    /// <summary>Writes the certificate where the system reads it, and points NODE_EXTRA_CA_CERTS at it — Node reads this at startup, so an agent
    /// started after the change trusts Zaldelin’s certificate. An agent already running needs restarting to pick it up.</summary>
    public void Save(string pem)
    {
        // The file is rewritten every time, even when the variable already points at it, so new
        // content replaces old.
        _writeFile(_pemPath, pem);
        // Skipping an unchanged variable avoids an environment-change broadcast on every save.
        if (_registry.GetString(RegistryScope.CurrentUser, ProxySettingsManager.EnvironmentKey, EnvVar) == _pemPath) return;
        _registry.SetString(RegistryScope.CurrentUser, ProxySettingsManager.EnvironmentKey, EnvVar, _pemPath);
        // Tells running Windows processes the user environment changed; Node still reads it only
        // at startup.
        _notifier.BroadcastEnvironmentChanged();
    }

    /// <summary>Saves, then installs as trusted in Windows.</summary>
    public bool Apply(string pem)
    {
        // The file and variable are set before the store trust, so they stay in place even when
        // Trust returns false.
        Save(pem);
        return _store.Trust(pem);
    }

    /// <summary>Removes the certificate with the given SHA-256 fingerprint. Returns whether anything was removed.</summary>
    public bool Remove(string sha256) => _store.Remove(sha256);

    /// <summary>The SHA-256 fingerprint of the cached certificate, or null when there isn’t one.</summary>
    public string? CachedFingerprint()
    {
        try
        {
            // Without a reader this yields null, so there is never a cached fingerprint.
            var pem = _readFile?.Invoke(_pemPath);
            return string.IsNullOrEmpty(pem) ? null : Fingerprint(pem);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The SHA-256 fingerprint of a certificate, as upper-case hex. Null for a PEM that isn’t a certificate.</summary>
    public static string? Fingerprint(string pem)
    {
        try
        {
            // CreateFromPem takes the first certificate in the PEM, so a bundle is fingerprinted
            // by its first entry.
            using var cert = X509Certificate2.CreateFromPem(pem.AsSpan());
            // Hashes the DER bytes, matching the hex fingerprint Windows shows, e.g. 64 upper-case
            // hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return null; // Not a certificate.
        }
    }
}
