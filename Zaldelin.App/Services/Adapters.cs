/*
 * Three thin adapters put concrete stores and clients behind the app's interfaces. Session storage
 * forwards each call to a SessionStore, the wallet source fetches a snapshot using a token
 * obtained first, and the certificate store forwards to the static certificate-trust helpers.
 */
using Zaldelin.App.Logic;
using Zaldelin.App.ViewModels;
using Zaldelin.Core;

namespace Zaldelin.App.Services;

public sealed class SessionStorageAdapter : ISessionStorage
{
    private readonly SessionStore _store;
    public SessionStorageAdapter(SessionStore store) => _store = store;
    public DeviceSession? Load() => _store.Load();
    public void Save(DeviceSession session) => _store.Save(session);
    public void Clear() => _store.Clear();
}

public sealed class WalletSource : IWalletSource
{
    private readonly TokenProvider _tokens;
    private readonly WalletClient _wallet;

    public WalletSource(TokenProvider tokens, WalletClient wallet)
    {
        _tokens = tokens;
        _wallet = wallet;
    }

    public async Task<WalletSnapshot?> GetAsync(DeviceSession session, CancellationToken ct = default)
    {
        // The token is awaited before the fetch, and any exception from it propagates, so no fetch
        // is attempted without one.
        var token = await _tokens.GetValidTokenAsync(ct);
        return await _wallet.FetchAsync(session, token, ct);
    }
}

/// <summary>Trust roots in the Windows certificate stores.</summary>
public sealed class WindowsCertificateStore : ICertificateStore
{
    public bool IsTrusted(string sha256) => CertificateTrust.IsTrusted(sha256);
    public bool Trust(string pem) => CertificateTrust.Trust(pem);
    public bool Remove(string sha256) => CertificateTrust.Remove(sha256);
}
