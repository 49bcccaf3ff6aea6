/*
 * Turns the device session, the Windows service state, the engine status, certificate trust and
 * the proxy routing into bindable properties and commands for the main window. RefreshAsync is the
 * central path: it reloads the session, queries the service and engine, reconciles routing,
 * rebuilds the setup checklist and raises change notifications. Each command changes one piece of
 * state and then calls RefreshAsync, so the display is always rebuilt from fresh data.
 * Notifications cascade: a changed Checklist raises the checklist properties, then the status
 * properties, then the certificate update properties.
 */
using System.Windows.Input;
using Zaldelin.App.Logic;
using Zaldelin.Core;

namespace Zaldelin.App.ViewModels;

public sealed class MainViewModel : ObservableBase
{
    private readonly IServiceClient _service;
    private readonly ISessionStorage _sessions;
    private readonly IWalletSource _wallet;
    private readonly ProxySettingsManager _routing;
    private readonly CertificateSetup _certificate;
    private readonly ICertificateStore _certStore;
    private readonly IDeviceAuthApi _auth;
    private readonly IServiceControl _serviceControl;
    private readonly Action<Uri> _openBrowser;
    private readonly ZaldelinPolicy _policy;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _log;
    /// <summary>
    /// RefreshAsync fetches the wallet at most once per this interval while a session exists.
    /// </summary>
    private static readonly TimeSpan WalletEvery = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The service step still counts as running for this long after the engine was last seen
    /// running. Example: seen at 10:00:00 and refreshed at 10:01:30 gives 90 s, which is under 120
    /// s, so the step stays done.
    /// </summary>
    internal static readonly TimeSpan ServiceGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The state sent in the sign-in URL. It is only passed to the link router while waiting for
    /// the browser, and it is cleared on failure, approval or cancel.
    /// </summary>
    private string? _pendingState;
    private readonly SignInFlow _signIn = new();
    /// <summary>
    /// A new source is created for each approval. BeginSignIn and CancelSignIn cancel it, which
    /// aborts FinishSignInAsync.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    private DateTimeOffset? _lastEngineSeen;
    /// <summary>
    /// Compared with the fingerprint the service reports to decide whether the PEM must be saved,
    /// and checked against the certificate store for the trust step.
    /// </summary>
    private string? _caFingerprint;
    private DeviceSession? _session;
    private EngineStatus? _engine;
    private ServiceState _serviceState;
    private WalletSnapshot? _walletSnapshot;
    /// <summary>
    /// MinValue makes the first refresh with a session fetch the wallet at once.
    /// </summary>
    private DateTimeOffset _lastWallet = DateTimeOffset.MinValue;
    /// <summary>
    /// A placeholder built from an all-false snapshot. The constructor replaces it through
    /// EvaluateChecklist.
    /// </summary>
    private SetupChecklist _checklist = SetupChecklist.Evaluate(new SetupSnapshot(false, false, false));
    private ServiceStepDisplay _serviceStep = new(null, false);
    private string _trustError = "";
    private bool _updatingCertificate;
    private bool _certificateUpdateFailed;
    private bool _certificateUpdated;
    private bool _loaded;
    private bool _engineRunning;
    private bool _routingOn;
    private NoticeDisplay? _notice;

    /// <summary>The version shown in the window, e.g. ‘v1.0.0’.</summary>
    public static string AppVersion { get; } =
        "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    public MainViewModel(
        IServiceClient service,
        ISessionStorage sessions,
        IWalletSource wallet,
        ProxySettingsManager routing,
        CertificateSetup certificate,
        ICertificateStore certStore,
        IDeviceAuthApi auth,
        IServiceControl serviceControl,
        Action<Uri> openBrowser,
        ZaldelinPolicy policy,
        Action<string>? log = null,
        Func<DateTimeOffset>? now = null)
    {
        _service = service;
        _sessions = sessions;
        _wallet = wallet;
        _routing = routing;
        _certificate = certificate;
        _certStore = certStore;
        _auth = auth;
        _serviceControl = serviceControl;
        _openBrowser = openBrowser;
        _policy = policy;
        _log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);

        _session = sessions.Load();
        _caFingerprint = certificate.CachedFingerprint();
        _serviceState = SafeQuery();
        // A service that is installed and not stopped starts the grace window at launch, so the
        // service step can show as done before the first status reply.
        if (_serviceState is not (ServiceState.NotInstalled or ServiceState.Stopped))
        {
            _lastEngineSeen = _now();
        }

        // A migration failure is only logged, so construction and the first checklist evaluation
        // still happen.
        try
        {
            routing.Migrate(_session is not null);
        }
        catch (Exception ex)
        {
            Log("settings migration failed: " + ex.GetType().Name);
        }
        // Runs before the commands below exist, which is why EvaluateChecklist refreshes
        // TrustCertificateCommand with a null check.
        EvaluateChecklist();

        // Sign-in stays clickable while waiting for the browser, so a second click restarts with a
        // fresh state. It is disabled only while the approval is being completed.
        SignInCommand = new RelayCommand(BeginSignIn, () => _signIn.Phase != SignInPhase.Finishing);
        CancelSignInCommand = new RelayCommand(CancelSignIn);
        StartServiceCommand = new RelayCommand(StartServiceAsync);
        // CanTrust comes from the checklist, and EvaluateChecklist re-queries it after every
        // evaluation.
        TrustCertificateCommand = new RelayCommand(TrustCertificateAsync, () => Checklist.CanTrust);
        ToggleRoutingCommand = new RelayCommand(ToggleRoutingAsync);
        SignOutCommand = new RelayCommand(SignOutAsync);
        OpenDashboardCommand = new RelayCommand(() => _openBrowser(Endpoints.Dashboard));
        UpdateCertificateCommand = new RelayCommand(UpdateCertificateAsync, () => !_updatingCertificate);
        DismissCertificateUpdatedCommand = new RelayCommand(() =>
        {
            _certificateUpdated = false;
            RaiseCertificateUpdate();
        });
    }

    public RelayCommand SignInCommand { get; }
    public ICommand CancelSignInCommand { get; }
    public ICommand StartServiceCommand { get; }
    public RelayCommand TrustCertificateCommand { get; }
    public ICommand ToggleRoutingCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand OpenDashboardCommand { get; }
    public RelayCommand UpdateCertificateCommand { get; }
    public ICommand DismissCertificateUpdatedCommand { get; }

    public string Version => AppVersion;

    public bool Loaded { get => _loaded; private set => Set(ref _loaded, value); }
    public SetupChecklist Checklist
    {
        get => _checklist;
        private set { if (Set(ref _checklist, value)) RaiseChecklist(); }
    }
    public bool IsSetUp => Checklist.IsComplete;
    public bool IsNotSetUp => !IsSetUp;
    public AppSurface Surface => SurfaceModel.Surface(IsSetUp);
    public bool Step1Done => Checklist.SignIn == StepStatus.Done;
    public bool Step2Done => Checklist.Service == StepStatus.Done;
    public bool Step3Done => Checklist.Certificate == StepStatus.Done;
    public bool Step1Current => Checklist.SignIn == StepStatus.Current;
    public bool Step2Current => Checklist.Service == StepStatus.Current;
    public bool Step3Current => Checklist.Certificate == StepStatus.Current;
    public string Step1State => Checklist.SignIn.ToString();
    public string Step2State => Checklist.Service.ToString();
    public string Step3State => Checklist.Certificate.ToString();
    /// <summary>
    /// A step is expanded when it is current or already done, so finished steps stay visible.
    /// </summary>
    public bool Step1Expanded => Step1Current || Step1Done;
    public bool Step2Expanded => Step2Current || Step2Done;
    public bool Step3Expanded => Step3Current || Step3Done;
    public string Step1Title => SetupChecklist.Title(SetupStep.SignIn);
    public string Step2Title => SetupChecklist.Title(SetupStep.Service);
    public string Step3Title => SetupChecklist.Title(SetupStep.TrustCertificate);
    public string Step1Detail => SetupChecklist.Detail(SetupStep.SignIn);
    public string Step2Detail => SetupChecklist.Detail(SetupStep.Service);
    public string Step3Detail => SetupChecklist.Detail(SetupStep.TrustCertificate);
    public bool IsManaged => _policy.ManagedRouting;

    public bool SignInWaiting => _signIn.IsWaitingForBrowser;
    public bool SignInBusy => _signIn.IsBusy;
    public bool SignInIdle => !_signIn.IsWaitingForBrowser;
    public string SignInButtonText => _signIn.IsWaitingForBrowser ? "Open browser again" : "Sign in";
    public string SignInError => _signIn.ErrorMessage ?? "";
    public bool HasSignInError => _signIn.ErrorMessage is not null;
    public SignInPhase SignInPhase => _signIn.Phase;

    public string ServiceMessage => _serviceStep.Message ?? "";
    /// <summary>
    /// The service message and the start button are hidden once the service step is done, even if
    /// _serviceStep still holds a message.
    /// </summary>
    public bool HasServiceMessage => _serviceStep.Message is not null && !Step2Done;
    public bool CanStartService => _serviceStep.CanStart && !Step2Done;
    public string TrustError
    {
        get => _trustError;
        private set { if (Set(ref _trustError, value)) Raise(nameof(HasTrustError)); }
    }
    public bool HasTrustError => TrustError.Length > 0;

    public bool EngineRunning { get => _engineRunning; private set => Set(ref _engineRunning, value); }
    public bool RoutingOn { get => _routingOn; private set => Set(ref _routingOn, value); }
    /// <summary>
    /// When managed, the switch mirrors the actual routing. Otherwise it shows the user's choice:
    /// on when setup is complete and routing is not paused, whether or not the PAC was applied.
    /// </summary>
    public bool RoutingSwitch => IsManaged ? RoutingOn : !_routing.PausedByUser && IsSetUp;
    public bool CanToggleRouting => !IsManaged && IsSetUp;
    public ConnectionHeadline Headline => Headlines.Make(IsSetUp, RoutingOn, EngineRunning);
    public string HeadlineTitle => Headlines.Title(Headline);
    public string HeadlineDetail => Headlines.Detail(Headline);
    public string FooterStatus => Headlines.Footer(Headline);
    /// <summary>
    /// Needs Loaded so the warning does not flash before the first refresh has set EngineRunning.
    /// </summary>
    public bool ShowCouldNotStart => IsSetUp && RoutingOn && !EngineRunning && Loaded;
    public string CouldNotStartText => Headlines.CouldNotStart;

    public bool HasNotice => _notice is not null;
    public string NoticeText => _notice?.Text ?? "";
    public bool NoticeIsInfo => _notice?.Kind == NoticeKind.Info;
    public bool NoticeIsSignIn => _notice?.Kind == NoticeKind.SignInAgain;

    public string Email => _session?.Email ?? "—";
    public bool IsSignedIn => _session is not null;
    /// <summary>
    /// Shows a dash until a successful status reply has filled _engine.
    /// </summary>
    public string RequestsRouted => _engine is { } e ? Formatting.Count(e.RoutedRequests) : "—";

    public CertificateUpdateState? CertificateUpdate => CertificateUpdateDisplay.Make(
        _engine?.CertificateUpdateAvailable, IsSetUp, _updatingCertificate, _certificateUpdateFailed, _certificateUpdated);

    public bool CertificateUpdateOffered => CertificateUpdate is
        CertificateUpdateState.Offer or CertificateUpdateState.OfferAfterFailure;

    public bool CertificateUpdateFailed => CertificateUpdate == CertificateUpdateState.OfferAfterFailure;
    public bool CertificateUpdating => CertificateUpdate == CertificateUpdateState.Updating;
    public bool CertificateUpdateDone => CertificateUpdate == CertificateUpdateState.Updated;

    public string WalletLimit => Formatting.Money(_walletSnapshot?.LimitMinor, _walletSnapshot?.Currency);
    public string WalletUsed => Formatting.Money(_walletSnapshot?.SpentMinor, _walletSnapshot?.Currency);
    public string WalletRemaining => Formatting.Money(_walletSnapshot?.RemainingMinor, _walletSnapshot?.Currency);
    public string WalletSaved => Formatting.Money(_walletSnapshot?.SavedMinor, _walletSnapshot?.Currency);
    public string WalletPeriod => Formatting.Period(_walletSnapshot);
    /// <summary>
    /// Falls back to 0 when there is no snapshot or Formatting returns null.
    /// </summary>
    public double WalletFraction => Formatting.UsedFraction(_walletSnapshot?.LimitMinor, _walletSnapshot?.SpentMinor) ?? 0;

    /// <summary>
    /// Write-only, so assigning a snapshot also raises every wallet display property.
    /// </summary>
    private WalletSnapshot? Wallet
    {
        set
        {
            _walletSnapshot = value;
            foreach (var p in new[] { nameof(WalletLimit), nameof(WalletUsed), nameof(WalletRemaining), nameof(WalletSaved), nameof(WalletPeriod), nameof(WalletFraction) })
                Raise(p);
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The session is reread from storage on every refresh rather than taken from the field.
        _session = _sessions.Load();
        _serviceState = SafeQuery();
        var response = await _service.SendAsync(new ServiceRequest.GetStatus(), ct);
        // Counts as running only when the reply is Ok and its status says Running. A failed reply
        // also clears _engine.
        var running = response.Ok && response.Status is { Running: true };
        _engine = response.Ok ? response.Status : null;
        EngineRunning = running;

        if (running)
        {
            _lastEngineSeen = _now();
            // The engine reports no session although one is stored, so it is pushed again. This
            // also retries a push that failed during sign-in.
            if (_session is not null && response.Status?.SignedIn != true)
            {
                var pushed = await _service.SendAsync(new ServiceRequest.SetSession(_session), ct);
                if (!pushed.Ok)
                    Log("could not push the session to the service: " + pushed.Error);
            }

            var cert = await _service.SendAsync(new ServiceRequest.GetCaCertificate(), ct);
            // While a certificate update runs, the fingerprint is left to UpdateCertificateAsync
            // so this refresh cannot overwrite it.
            if (cert is { Ok: true, CertificateSha256: { } fingerprint, CertificatePem: { } pem } && !_updatingCertificate)
            {
                // The PEM is saved only when the service's fingerprint differs from the known one.
                // The comparison ignores case, as hex digests may differ in letter case.
                if (!string.Equals(fingerprint, _caFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    try { _certificate.Save(pem); }
                    catch (Exception ex) { Log("could not save ca.pem: " + ex.GetType().Name); }
                }

                _caFingerprint = fingerprint;
            }
        }

        // Uses running from this reply, while the checklist below also applies the grace window.
        _serviceStep = ServiceStepDisplay.Make(_serviceState, running);
        EvaluateChecklist();

        if (IsManaged)
        {
            // In managed mode no proxy setting is touched here. Routing is reported as on exactly
            // when setup is complete.
            RoutingOn = IsSetUp;
        }
        else
        {
            // The wanted routing is on only when setup is complete and the user has not paused it.
            var wanted = IsSetUp && !_routing.PausedByUser;
            try
            {
                // A proxy switched off outside the app is only logged here. The outcome does not
                // change the steps that follow.
                if (_routing.Reconcile(wanted, running) ==
                    ReconcileOutcome.SwitchedOffElsewhere)
                {
                    Log("the proxy setting was changed outside Zaldelin: routing is now paused");
                }
            }
            catch (Exception ex) { Log("could not apply proxy settings: " + ex.GetType().Name); }
            // Reads back whether the PAC is actually applied, so the headline shows the real state
            // and not the wanted one.
            RoutingOn = _routing.PacApplied;
        }

        _notice = NoticeDisplay.Make(_engine?.Notice, _session is not null, RoutingOn);
        // Set only after a full refresh, which gates ShowCouldNotStart.
        Loaded = true;
        RaiseStatus();

        // The timestamp is set before the fetch, so a failed fetch still waits the full interval.
        // Example: last fetch 10:00:00, refresh at 10:00:45 skips it, refresh at 10:01:01 fetches.
        if (_session is not null && _now() - _lastWallet > WalletEvery)
        {
            _lastWallet = _now();
            await RefreshWalletAsync(_session, ct);
        }
        else if (_session is null && _walletSnapshot is not null)
        {
            Wallet = null;
        }
    }

    /// <summary>
    /// Errors become Unknown, which counts as neither NotInstalled nor Stopped. The service step
    /// then depends on the engine reply and the grace window.
    /// </summary>
    private ServiceState SafeQuery()
    {
        try { return _serviceControl.Query(); }
        catch (Exception ex)
        {
            Log("service query failed: " + ex.GetType().Name);
            return ServiceState.Unknown;
        }
    }

    private void EvaluateChecklist()
    {
        var serviceRunning = _serviceState is not (ServiceState.NotInstalled or ServiceState.Stopped) &&
            (EngineRunning || (_lastEngineSeen is { } seen && _now() - seen < ServiceGrace));
        // During a certificate update the previous trust result is kept, so the checklist does not
        // drop back while the old certificate is being replaced.
        var trusted = _updatingCertificate
            ? Checklist.Certificate == StepStatus.Done
            : _caFingerprint is not null && _certStore.IsTrusted(_caFingerprint);
        Checklist = SetupChecklist.Evaluate(new SetupSnapshot(_session is not null, serviceRunning, trusted));
        // Null during construction, because the constructor calls this method before creating the
        // commands.
        TrustCertificateCommand?.Refresh();
    }

    private async Task RefreshWalletAsync(DeviceSession session, CancellationToken ct)
    {
        // A failure is logged and the old snapshot stays shown. When the token was cancelled, the
        // exception propagates instead.
        try { Wallet = await _wallet.GetAsync(session, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log("wallet refresh failed: " + ErrorCodes.Describe(ex));
        }
    }

    public void BeginSignIn()
    {
        // Cancels any completion still running from an earlier approval before a new sign-in
        // starts.
        _signInCts?.Cancel();
        // A fresh state replaces _pendingState, so a link carrying an older state no longer
        // matches.
        var state = _auth.MakeState();
        _pendingState = state;
        _signIn.Send(SignInEvent.Begin);
        RaiseSignIn();
        // If the browser fails to open, the failure is only logged and the flow stays waiting, so
        // the button can retry.
        try { _openBrowser(_auth.SignInUrl(state)); }
        catch (Exception ex) { Log("could not open the browser: " + ex.GetType().Name); }
    }

    public async Task<bool> HandleLinkAsync(AppLink link)
    {
        // Outside the waiting phase a null state is passed, so no pending state is handed to the
        // router.
        var action = AppLinkRouter.Route(link, _signIn.IsWaitingForBrowser ? _pendingState : null);
        if (action.Failure is { } failure)
        {
            _pendingState = null;
            _signIn.Send(SignInEvent.Failed, failure);
            RaiseSignIn();
            // True means the link was handled, even though sign-in failed.
            return true;
        }
        if (action.Approval is not { } approval)
            return false;

        _pendingState = null;
        _signIn.Send(SignInEvent.Approved);
        RaiseSignIn();
        // The previous source is disposed before it is replaced. Cancel can still be called on
        // _signInCts until then.
        _signInCts?.Dispose();
        _signInCts = new CancellationTokenSource();
        await FinishSignInAsync(approval, _signInCts.Token);
        return true;
    }

    private async Task FinishSignInAsync(DeviceApproval approval, CancellationToken ct)
    {
        try
        {
            // The order matters: the session is stored and set on the field before the push, so a
            // later RefreshAsync can push it again if the service rejects it now.
            var session = await _auth.CompleteAsync(approval, ct);
            _sessions.Save(session);
            _session = session;

            var pushed = await _service.SendAsync(new ServiceRequest.SetSession(session), ct);
            if (!pushed.Ok)
                Log("signed in, but the service did not take the session yet: " + pushed.Error);

            _signIn.Send(SignInEvent.Completed);
            RaiseSignIn();
            // Resetting the timestamp forces the wallet fetch in the refresh below.
            _lastWallet = DateTimeOffset.MinValue;
            await RefreshAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _signIn.Send(SignInEvent.Cancel);
            RaiseSignIn();
        }
        catch (Exception ex)
        {
            if (ex is ZaldelinSignInException refused)
                Log(refused.LogDetail);
            else
                Log("sign-in failed: " + ErrorCodes.Describe(ex));

            // A sign-in exception supplies its own user text, an auth exception gets a generic
            // unexpected-response text, and any other error gets a plain retry text.
            var message = ex switch
            {
                ZaldelinSignInException s => s.UserMessage,
                ZaldelinAuthException => "Zaldelin sent an unexpected response. Please try again.",
                _ => "Sign-in failed. Please try again.",
            };
            _signIn.Send(SignInEvent.Failed, message);
            RaiseSignIn();
        }
    }

    private void CancelSignIn()
    {
        _signInCts?.Cancel();
        _pendingState = null;
        _signIn.Send(SignInEvent.Cancel);
        RaiseSignIn();
    }

    private async Task SignOutAsync()
    {
        // Any sign-in in progress is cancelled and the state machine is reset before the session
        // is cleared in the service, in storage and in memory.
        CancelSignIn();
        _signIn.Reset();
        // The ClearSession reply is not checked. Local sign-out goes ahead either way.
        await _service.SendAsync(new ServiceRequest.ClearSession());
        _sessions.Clear();
        _session = null;
        Wallet = null;
        RaiseSignIn();
        await RefreshAsync();
    }

    private async Task StartServiceAsync()
    {
        // Only a stopped service can be started. Any other state makes the command do nothing.
        if (_serviceState != ServiceState.Stopped)
            return;

        bool started;
        try
        {
            started = _serviceControl.TryStart();
        }
        catch (Exception ex)
        {
            Log("could not start the service: " + ex.GetType().Name);
            started = false;
        }

        if (!started)
            Log("starting the service was declined or failed");

        // The refresh runs whether or not the start succeeded, so the service step reflects the
        // real state.
        await RefreshAsync();
    }

    private async Task TrustCertificateAsync()
    {
        TrustError = "";
        var response = await _service.SendAsync(new ServiceRequest.GetCaCertificate());
        if (!response.Ok || response.CertificatePem is null)
        {
            Log("could not get the certificate: " + response.Error);
            TrustError = "Couldn’t get the certificate from the Zaldelin service. Try again in a moment.";
            return;
        }

        // Recorded before Apply so the refresh below checks trust for this certificate.
        _caFingerprint = response.CertificateSha256;
        try
        {
            // A false result means Windows did not add the certificate, which the message treats
            // as declined.
            if (!_certificate.Apply(response.CertificatePem))
                TrustError = "Windows didn’t add the certificate. Try again and choose Yes when it asks.";
        }
        catch (Exception ex)
        {
            Log("trust failed: " + ex.GetType().Name);
            TrustError = "Couldn’t trust the certificate. Try again.";
        }
        await RefreshAsync();
    }

    public async Task ToggleRoutingAsync()
    {
        if (!CanToggleRouting)
            return;
        // The new pause flag equals the switch's current value, which flips it. Example: set up
        // and not paused shows the switch on, so PausedByUser becomes true and the refresh then
        // wants routing off.
        _routing.PausedByUser = RoutingSwitch;
        await RefreshAsync();
    }

    public async Task UpdateCertificateAsync()
    {
        if (_updatingCertificate)
            return;

        // The flags are reset and the button disabled before the await, so a second click returns
        // early.
        _updatingCertificate = true;
        _certificateUpdateFailed = false;
        _certificateUpdated = false;
        RaiseCertificateUpdate();
        UpdateCertificateCommand.Refresh();

        // The old fingerprint is kept so the previous certificate can be removed after the new one
        // is trusted.
        var previous = _caFingerprint;
        try
        {
            var response = await _service.SendAsync(new ServiceRequest.WidenCertificate());
            if (!response.Ok || response.CertificatePem is null || response.CertificateSha256 is null)
            {
                Log("widen certificate failed: " + response.Error);
                _certificateUpdateFailed = true;
            }
            else
            {
                _caFingerprint = response.CertificateSha256;
                if (!_certificate.Apply(response.CertificatePem))
                {
                    Log("the new certificate was not trusted (declined)");
                    _certificateUpdateFailed = true;
                }
                else
                {
                    // The old certificate is removed only after the new one was trusted and only
                    // when its fingerprint differs. A removal failure still counts as updated.
                    if (previous is not null &&
                        !string.Equals(previous, response.CertificateSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { _certificate.Remove(previous); }
                        catch (Exception ex) { Log("could not remove the old certificate: " + ex.GetType().Name); }
                    }

                    _certificateUpdated = true;
                }
            }
        }
        catch (Exception ex)
        {
            Log("update certificate failed: " + ex.GetType().Name);
            _certificateUpdateFailed = true;
        }
        finally
        {
            // Cleared before the refresh below, so the refresh evaluates trust normally and can
            // save the new PEM.
            _updatingCertificate = false;
            UpdateCertificateCommand.Refresh();
        }

        await RefreshAsync();
        // Raised again after the refresh, because _engine may now report no pending certificate
        // update.
        RaiseCertificateUpdate();
    }

    /// <summary>
    /// Managed routing is never suspended from here.
    /// </summary>
    public void SuspendRouting() { if (!IsManaged) _routing.Suspend(); }

    private void Log(string message) => _log?.Invoke(message);

    /// <summary>
    /// Email and IsSignedIn are included because sign-in and sign-out change _session.
    /// </summary>
    private void RaiseSignIn()
    {
        foreach (var p in new[] { nameof(SignInWaiting), nameof(SignInBusy), nameof(SignInIdle),
            nameof(SignInButtonText), nameof(SignInError), nameof(HasSignInError), nameof(SignInPhase),
            nameof(Email), nameof(IsSignedIn) })
            Raise(p);
        SignInCommand.Refresh();
    }

    private void RaiseCertificateUpdate()
    {
        foreach (var p in new[]
        {
            nameof(CertificateUpdate), "CertificateUpdateVisible",
            nameof(CertificateUpdateOffered), nameof(CertificateUpdateFailed),
            nameof(CertificateUpdating), nameof(CertificateUpdateDone),
        })
            Raise(p);
    }

    private void RaiseStatus()
    {
        foreach (var p in new[] { nameof(RoutingSwitch), nameof(CanToggleRouting),
            nameof(Headline), nameof(HeadlineTitle), nameof(HeadlineDetail), nameof(FooterStatus), nameof(ShowCouldNotStart),
            nameof(HasNotice), nameof(NoticeText), nameof(NoticeIsInfo), nameof(NoticeIsSignIn),
            nameof(Email), nameof(IsSignedIn), nameof(RequestsRouted),
            nameof(ServiceMessage), nameof(HasServiceMessage), nameof(CanStartService) })
            Raise(p);
        RaiseCertificateUpdate();
    }

    private void RaiseChecklist()
    {
        foreach (var p in new[] { nameof(IsSetUp), nameof(IsNotSetUp), nameof(Surface),
            nameof(Step1Done), nameof(Step2Done), nameof(Step3Done),
            nameof(Step1Current), nameof(Step2Current), nameof(Step3Current),
            nameof(Step1Expanded), nameof(Step2Expanded), nameof(Step3Expanded),
            nameof(Step1State), nameof(Step2State), nameof(Step3State) })
            Raise(p);
        // A checklist change also changes the status properties that read IsSetUp, so they are
        // raised as well.
        RaiseStatus();
    }
}
