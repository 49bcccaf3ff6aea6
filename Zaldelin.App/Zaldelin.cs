/*
 * Runs the WPF tray application as a single instance per session. A second launch forwards either
 * its first link argument or a show request to the running instance over IPC, then exits. The
 * first instance builds the view model from platform services, hooks the setup window, tray flyout
 * and tray icon to it, listens for forwarded messages, and refreshes state every five seconds.
 * Which surface is shown follows the view model's Surface and Loaded properties. Quitting stops
 * the timer and listener, restores routing, then closes the windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zaldelin.App.Logic;
using Zaldelin.App.Services;
using Zaldelin.App.ViewModels;
using Zaldelin.Core;

namespace Zaldelin.App;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex name to the current logon session, so separate users can
    /// each run one instance.
    /// </summary>
    private const string MutexName = @"Local\Zaldelin.App.SingleInstance";

    private Mutex? _mutex;
    private SetupWindow? _setup;
    private TrayFlyout? _flyout;
    private MainViewModel? _vm;
    private TrayIcon? _tray;
    private DispatcherTimer? _timer;
    private readonly CancellationTokenSource _ipcCts = new();
    /// <summary>
    /// Set while a refresh is running so a timer tick that fires during a slow refresh returns at
    /// once instead of starting a second one.
    /// </summary>
    private bool _refreshing;
    private bool _background;
    /// <summary>
    /// Stays null until a surface is first applied; OnViewModelChanged treats null as the initial
    /// pass.
    /// </summary>
    private AppSurface? _surface;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Requests ownership at creation; createdNew is false when another instance already holds
        // the name, and this instance then does not own the mutex.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            var opening = e.Args.FirstOrDefault(arg => AppLinkRouter.Parse(arg) is not null);
            var message = opening ?? AppInstanceIpc.ShowMessage;
            // Runs the send on the thread pool and blocks for up to five seconds, so the message
            // is delivered before this duplicate instance shuts down.
            Task.Run(() => AppInstanceIpc.SendAsync(message, TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        // Logs only the exception type and marks it handled, so a UI error does not end the
        // process.
        DispatcherUnhandledException += (_, args) =>
        {
            Log("Unhandled UI exception: " + args.Exception.GetType().Name);
            args.Handled = true;
        };

        AppPaths.Ensure();
        AppRestart.Register();

        var registry = new WindowsRegistryAccess();
        var notifier = new WindowsNotifier();
        var policy = ZaldelinPolicy.Read(registry);
        var certificates = new WindowsCertificateStore();
        var store = new SessionStore(AppPaths.Session);
        var tokens = new TokenProvider(store);
        var wallet = new WalletSource(tokens, new WalletClient());

        _vm = new MainViewModel(
            service: new PipeServiceClient(),
            sessions: new SessionStorageAdapter(store),
            wallet: wallet,
            routing: new ProxySettingsManager(registry, notifier),
            certificate: new CertificateSetup(
                registry, notifier, certificates,
                writeFile: (path, text) => File.WriteAllText(path, text),
                pemPath: AppPaths.CaPem,
                readFile: path => File.Exists(path) ? File.ReadAllText(path) : null),
            certStore: certificates,
            auth: new DeviceAuthAdapter(new DeviceAuthClient()),
            serviceControl: new WindowsServiceControl(),
            openBrowser: OpenBrowser,
            policy: policy,
            log: Log);

        _setup = new SetupWindow { DataContext = _vm };
        _flyout = new TrayFlyout { DataContext = _vm };

        _flyout.OpenSetupRequested += (_, _) => _setup.ShowAndActivate();
        _flyout.AboutRequested += (_, _) => ShowAbout();
        _flyout.QuitRequested += (_, _) => Quit();

        _tray = new TrayIcon(_vm, registry, OnTrayOpen, () => _setup.ShowAndActivate(), Quit);

        _vm.PropertyChanged += OnViewModelChanged;

        // The listener runs off the UI thread, and each message is marshalled back through the
        // dispatcher before it is handled.
        _ = Task.Run(() => AppInstanceIpc.ListenAsync(
            msg => Dispatcher.BeginInvoke(new Action(() => HandleMessage(msg))),
            _ipcCts.Token));

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();

        // With --background, the first surface pass shows nothing unless the app is not set up
        // yet.
        _background = e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);

        _ = StartAsync(AppLinkRouter.FromArgs(e.Args));
    }

    private async Task StartAsync(AppLink? link)
    {
        // Refreshing first lets the view model report Loaded; ApplySurface does nothing until
        // then.
        await TickAsync();
        ApplySurface(initial: true);
        if (link is not null) await HandleLinkAsync(link);
    }

    private void ApplySurface(bool initial)
    {
        if (_vm is null || _setup is null || _flyout is null || !_vm.Loaded) return;
        var surface = _vm.Surface;
        // Later calls are no-ops unless the surface actually changed.
        if (!initial && surface == _surface) return;
        var previous = _surface;

        _surface = surface;
        if (surface == AppSurface.TrayOnly)
        {
            // Visibility is read before Hide, because after Hide it would always be false.
            var showSetup = _setup.IsVisible;
            _setup.Hide();
            // For example, an initial pass with TrayOnly and --background shows nothing, while
            // moving from a visible setup window to TrayOnly opens the flyout in its place.
            if (previous == AppSurface.SetupWindow && showSetup
                || (initial && !_background))
            {
                _flyout.ShowFlyout();
            }
        }
        else
        {
            _flyout.HideFlyout();
            // For example, an initial pass in background mode for an app that is already set up
            // keeps the setup window hidden.
            if (!initial || !_background || _vm.IsNotSetUp) _setup.ShowAndActivate();
        }
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Surface) or nameof(MainViewModel.Loaded))
            ApplySurface(_surface is null);
    }

    private void OnTrayOpen()
    {
        if (_vm is null || _flyout is null || _setup is null) return;
        if (_vm.IsNotSetUp) { _setup.ShowAndActivate(); return; }
        if (_flyout.IsVisible) { _flyout.HideFlyout(); return; }
        // A tray click within 400 ms of the flyout hiding is ignored, so the click that dismissed
        // it does not reopen it straight away.
        if (DateTime.UtcNow - _flyout.HiddenAt < TimeSpan.FromMilliseconds(400)) return;
        _flyout.ShowFlyout();
    }

    private void HandleMessage(string message)
    {
        var link = AppLinkRouter.Parse(message);
        if (link is not null)
        {
            _ = HandleLinkAsync(link);
            return;
        }
        ShowApp();
    }

    private async Task HandleLinkAsync(AppLink link)
    {
        // Short-circuits to false when there is no view model.
        var consumed = _vm is not null && await _vm.HandleLinkAsync(link);
        Log(consumed
            ? "Browser returned to the app: sign-in finishing."
            : "Browser returned to the app: no sign-in waiting.");
        ShowApp();
    }

    private void ShowApp()
    {
        if (_vm is null) return;
        if (_vm.IsSetUp) _flyout?.ShowFlyout();
        else _setup?.ShowAndActivate();
    }

    private void ShowAbout()
    {
        MessageBox.Show(
            $"Zaldelin for Windows {MainViewModel.AppVersion}\n\nRoutes AI requests through the Zaldelin Router. Everything else goes direct.",
            "About Zaldelin",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async Task TickAsync()
    {
        // Re-entrancy guard shared by the timer and StartAsync.
        if (_refreshing || _vm is null) return;
        _refreshing = true;
        try
        {
            await _vm.RefreshAsync();
        }
        catch (Exception ex)
        {
            Log("Refresh failed: " + ErrorCodes.Describe(ex));
        }
        finally
        {
            _refreshing = false;
        }
    }

    private static void OpenBrowser(Uri uri)
    {
        // Only web URIs are handed to the shell; any other scheme is silently dropped.
        if (uri.Scheme is not ("https" or "http")) return;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void Quit()
    {
        _timer?.Stop();
        _ipcCts.Cancel();

        // Routing restore is wrapped so a failure is logged and shutdown still continues.
        try
        {
            _vm?.SuspendRouting();
        }
        catch (Exception ex)
        {
            Log("Restore on quit failed: " + ex.GetType().Name);
        }

        _tray?.Dispose();
        _flyout?.Close();

        if (_setup is not null)
        {
            // Must be set before Close, otherwise OnClosing cancels the close and only hides the
            // window.
            _setup.AllowClose = true;
            _setup.Close();
        }

        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        try
        {
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as
            // in a duplicate instance that exits at startup; that case is ignored.
            _mutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static void Log(string message)
    {
        try
        {
            // Each line starts with a round-trip UTC timestamp; I/O failures are swallowed so
            // logging never throws.
            File.AppendAllText(AppPaths.Log, $"{DateTime.UtcNow:o} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>The setup surface; the tray flyout is the normal operating surface.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Stays false during normal use, so closing the window only hides it.
    /// </summary>
    public bool AllowClose { get; set; }

    public SetupWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowClose)
        {
            // Cancelling and hiding keeps the window and its view model alive for the next
            // ShowAndActivate.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        // Restores a minimized window before activating it, because activating alone would leave
        // it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
