/*
 * Fetches the wallet snapshot from the session's API origin using a bearer token, and throws an
 * auth exception when the session has no origin.
 */
namespace Zaldelin.Core;

/// <summary>Reads the account's wallet.</summary>
public sealed class WalletClient
{
    public async Task<WalletSnapshot> FetchAsync(DeviceSession session, string token, CancellationToken ct = default)
    {
        var api = session.ApiBaseUri ?? throw new ZaldelinAuthException("no API origin");
        using var response = await ZaldelinApi.SendAsync(api, "v1/wallet", null, token, ct).ConfigureAwait(false);
        return await ZaldelinApi.ReadAsync<WalletSnapshot>(response, ct).ConfigureAwait(false);
    }
}
