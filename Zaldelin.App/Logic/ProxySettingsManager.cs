using Microsoft.Win32;

namespace Zaldelin.App.Logic;

/// <summary>
/// The single owner of the routing system settings. Reversible:
/// only our exact values are written, and only the values we replaced are
/// ever restored — foreign PAC / env / proxy configuration is never clobbered
/// and never carried into the backup. Decisions live in <see cref="Reconcile"/>,
/// pure over the registry seam.
/// </summary>
public sealed class ProxySettingsManager
{
    /// <summary>
    /// PacApplied and Restore compare the stored value against these strings exactly. If one is
    /// changed, a value written under the old string reads as foreign and gets reported as
    /// SwitchedOffElsewhere.
    /// </summary>
    public const string PacUrl = "http://127.0.0.1:47820/proxy.pac";
    public const string HttpsProxyUrl = "http://127.0.0.1:47820";
    public const string NoProxyList = "localhost,127.0.0.1";

    public const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    public const string EnvironmentKey = "Environment";
    public const string StateKey = @"Software\Zaldelin";
    public const string BackupKey = @"Software\Zaldelin\Backup";

    // The USER's routing preference, which the app owns. It defaults to
    // routing when unset: a fresh install is routing with no write.
    public const string PausedValue = "RoutingPausedByUser";

    // The routing-ownership model's on-disk version.
    public const string SettingsVersionValue = "SettingsVersion";

    // The legacy ownership key; "1" meant routing wanted. Migration reads
    // it once, at startup, before any routing logic reads state (see Migrate).
    public const string LegacyIntentValue = "RoutingIntent";

    private const RegistryScope User = RegistryScope.CurrentUser;

    private static readonly Item Pac = new(
        "pac", InternetSettingsKey, "AutoConfigURL", PacUrl);

    private static readonly Item[] EnvItems = new[]
    {
        new Item("https_proxy", EnvironmentKey, "HTTPS_PROXY", HttpsProxyUrl),
        new Item("no_proxy", EnvironmentKey, "NO_PROXY", NoProxyList),
    };

    private readonly IRegistryAccess _registry;
    private readonly ISystemNotifier _notifier;

    public ProxySettingsManager(IRegistryAccess registry, ISystemNotifier notifier)
    {
        _registry = registry;
        _notifier = notifier;
    }

    /// <summary>The user has stopped routing (menu "Turn off").</summary>
    public bool PausedByUser
    {
        get => _registry.GetString(User, StateKey, PausedValue) == "1";
        set
        {
            if (value) _registry.SetString(User, StateKey, PausedValue, "1");
            else _registry.DeleteValue(User, StateKey, PausedValue);
        }
    }

    /// <summary>
    /// Ownership rests on the ".present" marker. ".value" is deleted when the original was absent,
    /// so it cannot tell "applied over nothing" from "never applied".
    /// </summary>
    private bool HasBackup(Item item)
        => _registry.GetString(User, BackupKey, item.Id + ".present") is not null;

    /// <summary>Whether our PAC value currently owns the proxy (exact match).</summary>
    public bool PacApplied => HasBackup(Pac)
        && _registry.GetString(User, Pac.SubKey, Pac.Name) == Pac.Value;

    /// <summary>Whether our env values own the channel.</summary>
    public bool EnvApplied => HasBackup(EnvItems[0]);

    /// <summary>One-time ownership-model migration, idempotent
    /// via <see cref="SettingsVersionValue"/> == "2". A signed-in user whose
    /// legacy key did not record routing as wanted ("1") and who has no
    /// pause value yet is marked as paused; the legacy key is then removed.</summary>
    public void Migrate(bool signedIn)
    {
        if (_registry.GetString(User, StateKey, SettingsVersionValue) == "2")
            return;

        var legacyWanted = _registry.GetString(User, StateKey, LegacyIntentValue);
        // A missing legacy value also counts as not wanted. A pause value that already exists is
        // never overwritten.
        if (legacyWanted != "1" && signedIn
            && _registry.GetString(User, StateKey, PausedValue) is null)
            PausedByUser = true;

        _registry.DeleteValue(User, StateKey, LegacyIntentValue);
        _registry.SetString(User, StateKey, SettingsVersionValue, "2");
    }

    /// <summary>Reconciles registry state with the desired state. Only our
    /// exact values are replaced; the first application backs up what was
    /// there; a value someone else changed since application is detected
    /// (marker present, value differs) as SwitchedOffElsewhere — never
    /// clobbered. When an external off-switch pauses routing, env values
    /// that ARE still ours are restored too.
    /// <paramref name="serviceHealthy"/> gates the env values alone
    /// (HTTPS_PROXY / NO_PROXY); the PAC value is applied regardless.</summary>
    public ReconcileOutcome Reconcile(bool shouldRoute, bool serviceHealthy)
    {
        // This check runs before shouldRoute, so an outside change is honoured in every mode. The
        // backup is discarded rather than restored, which leaves the foreign value in place.
        // Because the marker is cleared, later calls skip this branch.
        if (HasBackup(Pac)
            && _registry.GetString(User, Pac.SubKey, Pac.Name) != Pac.Value)
        {
            // External off-switch: whatever our PAC marker covered is
            // someone else's now. Restore whatever env markers are
            // still verifiably ours but do NOT write any PAC value.
            // PacApplied stays false when conflicted.
            _registry.DeleteValue(User, BackupKey, Pac.Id + ".value");
            _registry.DeleteValue(User, BackupKey, Pac.Id + ".present");
            // This is read before any Restore, because Restore deletes the markers that EnvApplied
            // checks.
            var envWasApplied = EnvApplied;
            if (envWasApplied)
            {
                foreach (var item in EnvItems)
                    Restore(item);
            }
            if (envWasApplied)
                _notifier.BroadcastEnvironmentChanged();
            PausedByUser = true;
            return ReconcileOutcome.SwitchedOffElsewhere;
        }

        if (!shouldRoute)
        {
            // Revert's result tells a real restore apart from a call with nothing of ours applied.
            return Revert() ? ReconcileOutcome.Reverted : ReconcileOutcome.Unchanged;
        }

        var pacChanged = false;
        var envChanged = false;
        // Any PAC conflict already returned above. Reaching here without PacApplied means there is
        // no marker, so Apply takes a fresh backup.
        if (!PacApplied)
        {
            Apply(Pac);
            pacChanged = true;
        }

        // Only the env values follow service health. When the service turns unhealthy, they are
        // restored while the PAC value stays.
        if (serviceHealthy && !EnvApplied)
        {
            foreach (var item in EnvItems)
                Apply(item);
            envChanged = true;
        }
        else if (!serviceHealthy && EnvApplied)
        {
            foreach (var item in EnvItems)
                Restore(item);
            envChanged = true;
        }

        // Notifications go out once, after all writes, rather than once per item.
        if (pacChanged) _notifier.NotifyProxyChanged();
        if (envChanged) _notifier.BroadcastEnvironmentChanged();
        return (pacChanged || envChanged) ? ReconcileOutcome.Applied : ReconcileOutcome.Unchanged;
    }

    /// <summary>Exit path: restores ours, leaves foreign values and the
    /// desired-state key (separate location, survives restart) untouched.</summary>
    public void Suspend() => Revert();

    /// <summary>Restores only what is ours; returns whether anything changed.</summary>
    public bool Revert()
    {
        // The markers are read up front because Restore removes them.
        var pacWasApplied = HasBackup(Pac);
        var envWasApplied = EnvApplied;
        if (pacWasApplied) Restore(Pac);
        if (envWasApplied)
        {
            foreach (var item in EnvItems)
                Restore(item);
        }

        if (pacWasApplied) _notifier.NotifyProxyChanged();
        if (envWasApplied) _notifier.BroadcastEnvironmentChanged();
        return pacWasApplied || envWasApplied;
    }

    private void Apply(Item item)
    {
        // A backup is taken only on the first application. Reapplying therefore never replaces the
        // original with our own value.
        if (!HasBackup(item))
        {
            var existing = _registry.GetString(User, item.SubKey, item.Name);
            // A stale ".value" left from an earlier round is deleted, so an "absent" original
            // cannot later be restored from it.
            if (existing is not null)
                _registry.SetString(User, BackupKey, item.Id + ".value", existing);
            else
                _registry.DeleteValue(User, BackupKey, item.Id + ".value");
            // The marker is written last. If an interruption leaves no marker, the next Apply
            // backs up again.
            _registry.SetString(User, BackupKey, item.Id + ".present",
                existing is null ? "absent" : "value");
        }
        _registry.SetString(User, item.SubKey, item.Name, item.Value);
    }

    private void Restore(Item item)
    {
        var state = _registry.GetString(User, BackupKey, item.Id + ".present");
        if (state is null)
            return;

        // Marker present, value differs: someone else changed
        // it since we applied — their value, never ours to touch.
        if (_registry.GetString(User, item.SubKey, item.Name) == item.Value)
        {
            // The original is written back only for a "value" marker. For "absent", deleting our
            // value returns the name to unset.
            var original = _registry.GetString(User, BackupKey, item.Id + ".value");
            if (state == "value" && original is not null)
                _registry.SetString(User, item.SubKey, item.Name, original);
            else
                _registry.DeleteValue(User, item.SubKey, item.Name);
        }

        // The markers are cleared even when the value was foreign, so our ownership ends either
        // way.
        _registry.DeleteValue(User, BackupKey, item.Id + ".value");
        _registry.DeleteValue(User, BackupKey, item.Id + ".present");
    }

    private sealed record Item(string Id, string SubKey, string Name, string Value);
}
