namespace Zaldelin.App.Logic;

/// <summary>Company deployment policy, read from the machine-wide HKLM policy key.</summary>
public sealed record ZaldelinPolicy(bool ManagedRouting)
{
    public const string SubKey = @"SOFTWARE\Policies\Zaldelin";

    public static ZaldelinPolicy Read(IRegistryAccess registry)
    {
        string? managed = registry.GetString(RegistryScope.LocalMachine, SubKey, nameof(ManagedRouting));
        // Only "1" after trimming enables it; null or "true" leave routing unmanaged.
        return new ZaldelinPolicy(managed?.Trim() == "1");
    }
}
