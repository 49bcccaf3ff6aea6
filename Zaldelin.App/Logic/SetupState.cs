/*
 * Declares the small enums that describe setup progress, connection and service status,
 * certificate updates, the visible surface, reconcile results and registry scope.
 */
using Zaldelin.Core;

namespace Zaldelin.App.Logic;

public enum SetupStep { SignIn, Service, TrustCertificate }

public enum StepStatus { Pending, Current, Done }

public enum ConnectionHeadline { SetupRequired, Connected, NotConnected, Paused }

/// <summary>
/// Whether the background service is installed and running.
/// </summary>
public enum ServiceState { Unknown, NotInstalled, Disabled, Stopped, Starting, Running }

public enum CertificateUpdateState
{
    Offer,

    OfferAfterFailure,

    Updating,

    Updated,
}

public enum AppSurface { SetupWindow, TrayOnly }

public enum ReconcileOutcome { Unchanged, Applied, Reverted, SwitchedOffElsewhere }

/// <summary>
/// Selects which registry root IRegistryAccess reads and writes.
/// </summary>
public enum RegistryScope { CurrentUser, LocalMachine }
