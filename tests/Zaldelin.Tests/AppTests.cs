/*
 * Drives the view model end to end through AppRig, covering browser sign-in links, service start,
 * certificate trust and update, proxy routing, status notices, the wallet and sign-out, plus the
 * hand-off of a link between app instances. Each test builds a fresh rig and sets the fake service
 * and registry state. It then calls RefreshAsync so the view model reads that state, and asserts
 * on view-model properties and on what reached the registry, store or pipe service.
 */
using Zaldelin.App.Logic;
using Zaldelin.App.Services;
using Zaldelin.App.ViewModels;
using Zaldelin.Core;
using static Zaldelin.App.Logic.ProxySettingsManager;
using static Zaldelin.Tests.AppRig;

namespace Zaldelin.Tests;

public sealed class AppTests
{
    [Fact]
    public async Task ChecklistLeadsFromTheSetupWindowToTheTray()
    {
        await using var rig = new AppRig();
        rig.Service.Running = false;
        rig.Control.State = ServiceState.Stopped;
        await rig.Vm.RefreshAsync();
        Assert.True(rig.Vm.Step1Current);
        Assert.Equal(AppSurface.SetupWindow, rig.Vm.Surface);
        Assert.Equal(("Setup needed", ServiceStepDisplay.StoppedText), (rig.Vm.HeadlineTitle, rig.Vm.ServiceMessage));
        Assert.False(rig.Vm.TrustCertificateCommand.CanExecute(null));
        Assert.False(rig.Vm.CanToggleRouting);

        // Signing in and trusting the service's fingerprint completes every checklist step, so the
        // surface moves from the setup window to the tray alone.
        rig.SetUp();
        rig.Service.Running = true;
        rig.Control.State = ServiceState.Running;
        await rig.Vm.RefreshAsync();
        Assert.True(rig.Vm.IsSetUp);
        Assert.Equal(AppSurface.TrayOnly, rig.Vm.Surface);
        Assert.Equal(ConnectionHeadline.Connected, rig.Vm.Headline);
    }

    [Fact]
    public async Task BrowserSignInSavesTheSessionAndHandsItToTheService()
    {
        await using var rig = new AppRig();
        rig.Vm.SignInCommand.Execute(null);
        Assert.Equal(DeviceAuthClient.SignInUrl(rig.OpenedState), Assert.Single(rig.Opened));
        Assert.Equal("Open browser again", rig.Vm.SignInButtonText);

        // A link whose state differs from the one in the opened sign-in URL is refused, yet the
        // attempt stays open, because the matching link below still succeeds.
        Assert.False(await rig.Vm.HandleLinkAsync(new AppLink("good-token", "eu", "another-attempt")));
        // The state is escaped into the link so that Parse recovers it exactly as the sign-in URL
        // carried it.
        var link = AppLinkRouter.Parse($"zaldelin://signed-in?token=good-token&region=eu&state={Uri.EscapeDataString(rig.OpenedState)}")!;
        Assert.True(await rig.Vm.HandleLinkAsync(link));

        Assert.Equal((SignInPhase.Done, "ada@example.com"), (rig.Vm.SignInPhase, rig.Vm.Email));
        var saved = rig.Store.Load()!;
        // The saved session takes its region from the link and its origin from the rig's
        // environment variable, and the same record is handed to the service over the pipe.
        Assert.Equal(("eu", "access-1", rig.Api.Origin), (saved.Region, saved.Token, saved.ApiBaseUri));
        Assert.Equal(saved, rig.Service.Session);
        Assert.True(rig.Vm.Step1Done);
    }

    [Fact]
    public async Task RefusedSignInShowsItsMessageAndCancelEndsTheAttempt()
    {
        await using var rig = new AppRig();
        rig.Vm.BeginSignIn();
        // The rig's API answers 401 to this token, which surfaces as the refused message with
        // nothing written to the store.
        await rig.Vm.HandleLinkAsync(new AppLink("used-token", "eu", rig.OpenedState));
        Assert.Equal((SignInPhase.Failed, DeviceAuthClient.RefusedMessage), (rig.Vm.SignInPhase, rig.Vm.SignInError));
        Assert.Null(rig.Store.Load());

        rig.Vm.BeginSignIn();
        rig.Vm.CancelSignInCommand.Execute(null);
        Assert.Equal((SignInPhase.Idle, "Sign in"), (rig.Vm.SignInPhase, rig.Vm.SignInButtonText));
        // After a cancel, even a good token carrying the old state is refused.
        Assert.False(await rig.Vm.HandleLinkAsync(new AppLink("good-token", "eu", rig.OpenedState)));
    }

    [Fact]
    public void LinksThatCannotFinishASignInAreRefused()
    {
        // With an empty state on both sides, the router returns an empty action that holds no
        // approval and no failure.
        Assert.Equal(new AppLinkAction(), AppLinkRouter.Route(new AppLink("t", "eu", ""), ""));
        Assert.NotNull(AppLinkRouter.Route(new AppLink(null!, "eu", "s"), "s").Failure);
        Assert.NotNull(AppLinkRouter.Route(new AppLink("t", "mars", "s"), "s").Failure);
        // A served region resolves through FromRegion to its API origin and becomes the approval.
        Assert.Equal(new DeviceApproval("t", ApiBases.FromRegion("us"), "us"), AppLinkRouter.Route(new AppLink("t", "us", "s"), "s").Approval);
        // Only the bare signed-in path parses, so an extra path segment gives null.
        Assert.Null(AppLinkRouter.Parse("zaldelin://signed-in/other?token=t"));
    }

    [Fact]
    public async Task AStoppedServiceIsStartedAndOnlyThen()
    {
        await using var rig = new AppRig();
        rig.SignIn();
        rig.Service.Running = false;
        rig.Control.State = ServiceState.Disabled;
        await rig.Vm.RefreshAsync();
        Assert.Equal((false, ServiceStepDisplay.DisabledText), (rig.Vm.CanStartService, rig.Vm.ServiceMessage));
        // With the service disabled, the start command does nothing, so the fake counts no start.
        rig.Vm.StartServiceCommand.Execute(null);
        Assert.Equal(0, rig.Control.Starts);

        rig.Control.State = ServiceState.Stopped;
        await rig.Vm.RefreshAsync();
        Assert.True(rig.Vm.CanStartService);
        // The fake start also marks the pipe service as running, which Step2Done then reflects.
        rig.Vm.StartServiceCommand.Execute(null);
        await Until(() => rig.Vm.Step2Done);
        Assert.Equal(1, rig.Control.Starts);
        Assert.False(rig.Vm.HasServiceMessage);
    }

    [Fact]
    public async Task TrustWritesCaPemPointsNodeAtItAndAddsItToTheStore()
    {
        await using var rig = new AppRig();
        rig.SignIn();
        await rig.Vm.RefreshAsync();
        // Signed in with a running service but no trusted root, the checklist stops at step 3.
        Assert.True(rig.Vm.Step3Current);

        rig.Vm.TrustCertificateCommand.Execute(null);
        await Until(() => rig.Vm.Step3Done);
        // Trusting writes the PEM the service returned to the rig's file, stores that path under
        // the user Environment key, adds the fingerprint to the fake store and broadcasts an
        // environment change.
        Assert.Equal(rig.Service.Pem, File.ReadAllText(rig.CaPem));
        Assert.Equal(rig.CaPem, rig.UserValue("Environment", CertificateSetup.EnvVar));
        Assert.Contains(rig.Service.Sha256, rig.Certificates.Trusted);
        Assert.True(rig.Notifier.EnvironmentChanges > 0);
    }

    [Fact]
    public async Task RoutingFollowsSetupTheSwitchServiceHealthAndOutsideChanges()
    {
        await using var rig = new AppRig();
        // This PAC URL stands for the user's own proxy setting, which routing replaces and later
        // restores.
        rig.Registry.SetString(RegistryScope.CurrentUser, InternetSettingsKey, "AutoConfigURL", "http://corp/proxy.pac");
        rig.SetUp();
        // Setting the legacy intent value to 1 makes routing start on for this user once setup is
        // complete.
        rig.Registry.SetString(RegistryScope.CurrentUser, StateKey, LegacyIntentValue, "1");
        await rig.Vm.RefreshAsync();
        Assert.Equal((true, true), (rig.Vm.RoutingOn, rig.Vm.RoutingSwitch));
        Assert.Equal((PacUrl, HttpsProxyUrl), (rig.UserValue(InternetSettingsKey, "AutoConfigURL"), rig.UserValue(EnvironmentKey, "HTTPS_PROXY")));

        rig.Service.Running = false;
        // With the service down, the PAC URL stays but HTTPS_PROXY is removed, and the
        // could-not-start banner shows.
        await rig.Vm.RefreshAsync();
        Assert.Equal((PacUrl, null), (rig.UserValue(InternetSettingsKey, "AutoConfigURL"), rig.UserValue(EnvironmentKey, "HTTPS_PROXY")));
        Assert.True(rig.Vm.ShowCouldNotStart);
        rig.Service.Running = true;

        await rig.Vm.ToggleRoutingAsync();
        Assert.Equal((false, ConnectionHeadline.Paused), (rig.Vm.RoutingOn, rig.Vm.Headline));
        // Pausing puts back the PAC URL that was there before routing.
        Assert.Equal("http://corp/proxy.pac", rig.UserValue(InternetSettingsKey, "AutoConfigURL"));
        await rig.Vm.ToggleRoutingAsync();
        Assert.True(rig.Vm.RoutingOn);

        // When another program changes the PAC URL, routing and the switch turn off, the new value
        // is left in place and HTTPS_PROXY is cleared.
        rig.Registry.SetString(RegistryScope.CurrentUser, InternetSettingsKey, "AutoConfigURL", "http://other/proxy.pac");
        await rig.Vm.RefreshAsync();
        Assert.Equal((false, false), (rig.Vm.RoutingOn, rig.Vm.RoutingSwitch));
        Assert.Equal("http://other/proxy.pac", rig.UserValue(InternetSettingsKey, "AutoConfigURL"));
        Assert.Null(rig.UserValue(EnvironmentKey, "HTTPS_PROXY"));
    }

    [Fact]
    public async Task QuittingRestoresTheSettingsRoutingReplaced()
    {
        await using var rig = new AppRig();
        rig.Registry.SetString(RegistryScope.CurrentUser, EnvironmentKey, "NO_PROXY", "corp.local");
        rig.Registry.SetString(RegistryScope.CurrentUser, StateKey, LegacyIntentValue, "1");
        rig.SetUp();
        await rig.Vm.RefreshAsync();
        Assert.True(rig.Vm.RoutingOn);

        // Suspending, as on quitting, removes the PAC URL and HTTPS_PROXY that routing set but
        // keeps the user's own NO_PROXY, and leaves the switch on.
        rig.Vm.SuspendRouting();
        Assert.Equal((null, null, "corp.local"), (rig.UserValue(InternetSettingsKey, "AutoConfigURL"),
            rig.UserValue(EnvironmentKey, "HTTPS_PROXY"), rig.UserValue(EnvironmentKey, "NO_PROXY")));
        Assert.True(rig.Vm.RoutingSwitch);
    }

    [Fact]
    public async Task PolicyManagedRoutingLeavesTheSettingsAlone()
    {
        await using var rig = new AppRig();
        // The machine-wide ManagedRouting policy shows routing as on with the switch locked;
        // suspending then writes nothing and sends no proxy notice.
        rig.Registry.SetString(RegistryScope.LocalMachine, ZaldelinPolicy.SubKey, "ManagedRouting", "1");
        rig.SetUp();
        await rig.Vm.RefreshAsync();
        Assert.Equal((true, true, false), (rig.Vm.RoutingOn, rig.Vm.RoutingSwitch, rig.Vm.CanToggleRouting));
        rig.Vm.SuspendRouting();
        Assert.Null(rig.UserValue(InternetSettingsKey, "AutoConfigURL"));
        Assert.Equal(0, rig.Notifier.ProxyChanges);
    }

    [Fact]
    public async Task ASignedInUserWithoutLegacyIntentStartsPaused()
    {
        await using var rig = new AppRig();
        rig.SetUp();
        await rig.Vm.RefreshAsync();
        Assert.Equal((false, ConnectionHeadline.Paused), (rig.Vm.RoutingSwitch, rig.Vm.Headline));
        // Without legacy intent, routing starts paused and settings version 2 is written under the
        // state key.
        Assert.Equal("2", rig.UserValue(StateKey, SettingsVersionValue));
    }

    [Fact]
    public async Task StatusShowsTheEngineNoticeAndRoutedCount()
    {
        await using var rig = new AppRig();
        rig.Registry.SetString(RegistryScope.CurrentUser, StateKey, LegacyIntentValue, "1");
        rig.SetUp();
        // A count of 21204 is shown with a thousands separator as 21,204.
        rig.Service.Routed = 21204;
        rig.Service.Notice = new EngineNotice(EngineNoticeKind.RouterUnreachable);
        await rig.Vm.RefreshAsync();
        Assert.Equal(("Connected", "21,204"), (rig.Vm.HeadlineTitle, rig.Vm.RequestsRouted));
        Assert.Equal((true, NoticeDisplay.RouterUnreachableText), (rig.Vm.NoticeIsInfo, rig.Vm.NoticeText));

        rig.Service.Notice = new EngineNotice(EngineNoticeKind.SignInExpired);
        await rig.Vm.RefreshAsync();
        Assert.Equal((true, NoticeDisplay.SignInText), (rig.Vm.NoticeIsSignIn, rig.Vm.NoticeText));

        rig.Service.Running = false;
        // Advancing the clock by ServiceGrace makes the stopped service count as down, so the
        // notice hides and the checklist returns to step 2.
        rig.Now += MainViewModel.ServiceGrace;
        await rig.Vm.RefreshAsync();
        Assert.Equal((false, true), (rig.Vm.HasNotice, rig.Vm.Step2Current));
    }

    [Fact]
    public async Task WalletIsFetchedWithAFreshTokenAtMostOnceAMinute()
    {
        await using var rig = new AppRig();
        rig.SetUp(tokenExpired: true);
        await rig.Vm.RefreshAsync();
        await rig.Vm.RefreshAsync();
        // The expired token is refreshed once and the wallet read once; the second refresh within
        // the minute reuses the snapshot.
        Assert.Equal((1, 1), (rig.Api.Count("POST /v1/device/refresh"), rig.Api.Count("GET /v1/wallet")));
        // Amounts are in minor units: limit 10000 shows as £100, spent 2500 as £25, remaining 7500
        // as £75, 1234 as £12.34, and 2500/10000 gives the 0.25 fraction.
        Assert.Equal(("£25", "£100", "£75", "£12.34", 0.25), (rig.Vm.WalletUsed, rig.Vm.WalletLimit, rig.Vm.WalletRemaining, rig.Vm.WalletSaved, rig.Vm.WalletFraction));
        Assert.Equal("Monthly · 1–31 Mar 2026", rig.Vm.WalletPeriod);
        Assert.Equal("access-2", rig.Store.Load()!.Token);

        // After 61 seconds the wallet is fetched again with the token already refreshed, so no
        // second refresh happens.
        rig.Now += TimeSpan.FromSeconds(61);
        await rig.Vm.RefreshAsync();
        Assert.Equal((1, 2), (rig.Api.Count("POST /v1/device/refresh"), rig.Api.Count("GET /v1/wallet")));
    }

    [Fact]
    public async Task CertificateUpdateTrustsTheNewRootThenRemovesTheOld()
    {
        await using var rig = new AppRig();
        rig.SetUp();
        rig.Service.UpdateOffered = true;
        await rig.Vm.RefreshAsync();
        Assert.Equal(CertificateUpdateState.Offer, rig.Vm.CertificateUpdate);
        var old = rig.Service.Sha256;

        await rig.Vm.UpdateCertificateAsync();
        Assert.Equal(CertificateUpdateState.Updated, rig.Vm.CertificateUpdate);
        // The update trusts the service's new root, removes the old fingerprint and rewrites the
        // PEM file, so only the new fingerprint remains trusted.
        Assert.Equal([rig.Service.Sha256], rig.Certificates.Trusted);
        Assert.NotEqual(old, rig.Service.Sha256);
        Assert.Equal(rig.Service.Pem, File.ReadAllText(rig.CaPem));
        Assert.True(rig.Vm.IsSetUp);

        rig.Vm.DismissCertificateUpdatedCommand.Execute(null);
        Assert.Null(rig.Vm.CertificateUpdate);
    }

    [Fact]
    public async Task SignOutClearsTheSessionHereAndInTheService()
    {
        await using var rig = new AppRig();
        rig.SetUp();
        await rig.Vm.RefreshAsync();
        Assert.NotNull(rig.Service.Session);

        rig.Vm.SignOutCommand.Execute(null);
        // Sign-out completes asynchronously, so the test waits for both the checklist and the
        // wallet to reset.
        await Until(() => rig.Vm.Step1Current && rig.Vm.WalletUsed == "—");
        Assert.Null(rig.Service.Session);
        Assert.Null(rig.Store.Load());
        Assert.Equal((false, "—"), (rig.Vm.IsSignedIn, rig.Vm.Email));
    }

    [Fact]
    public async Task OpenDashboardOpensTheDashboardPage()
    {
        await using var rig = new AppRig();
        rig.Vm.OpenDashboardCommand.Execute(null);
        // The dashboard page is the API origin with the dashboard path.
        Assert.Equal(new Uri(rig.Api.Origin, "dashboard"), Assert.Single(rig.Opened));
    }

    [Fact]
    public async Task ASecondLaunchHandsItsLinkToTheRunningInstance()
    {
        using var stop = new CancellationTokenSource();
        var received = new TaskCompletionSource<string>();
        // The listener and the sender run in one process here, standing in for the running
        // instance and the second launch.
        var listening = AppInstanceIpc.ListenAsync(message => received.TrySetResult(message), stop.Token);

        Assert.True(await AppInstanceIpc.SendAsync("zaldelin://signed-in?token=t&region=eu&state=s", TimeSpan.FromSeconds(5)));
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new AppLink("t", "eu", "s"), AppLinkRouter.Parse(message));

        // Cancelling ends the listen loop, and awaiting it shows that the loop stops without
        // throwing.
        stop.Cancel();
        await listening;
    }
}
