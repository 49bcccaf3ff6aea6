/*
 * Declares how view models fetch a wallet snapshot for a device session and load, save or clear
 * the stored session.
 */
using Zaldelin.App.Logic;
using Zaldelin.Core;

namespace Zaldelin.App.ViewModels;

public interface IWalletSource
{
    Task<WalletSnapshot> GetAsync(DeviceSession session, CancellationToken ct = default);
}

public interface ISessionStorage
{
    DeviceSession? Load();
    void Save(DeviceSession session);
    void Clear();
}
