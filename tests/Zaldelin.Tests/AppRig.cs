using Zaldelin.App.Logic;
using Zaldelin.App.Services;
using Zaldelin.App.ViewModels;
using Zaldelin.Core;

namespace Zaldelin.Tests;

/// <summary>
/// MainViewModel joined as Zaldelin.cs joins it, over the real Core classes, a real pipe to an
/// in-test service and an in-test API on 127.0.0.1; fakes stand only for Windows.
/// </summary>
sealed class AppRig : IAsyncDisposable
{
    /// <summary>
    /// Each rig gets its own temporary directory, so the session file and the written PEM never
    /// collide between rigs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zaldelin-").FullName;
    private MainViewModel? _vm;

    public TestService Service { get; } = new();
    public TestApi Api { get; }
    public FakeRegistry Registry { get; } = new();
    public FakeNotifier Notifier { get; } = new();
    public FakeCertificateStore Certificates { get; } = new();
    public FakeServiceControl Control { get; }
    public SessionStore Store { get; }
    public List<Uri> Opened { get; } = new();
    /// <summary>
    /// This is the clock the view model sees; tests advance it to pass throttles and grace periods
    /// without waiting.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    public string CaPem => Path.Combine(_dir, "ca.pem");
    public static readonly WalletSnapshot Wallet = new("GBP", 10000, 2500, 7500,
        new DateTimeOffset(2026, 4, 1, 0, 0, 0, TimeSpan.Zero), 1234, new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero));

    public AppRig()
    {
        Control = new FakeServiceControl(Service);
        Store = new SessionStore(Path.Combine(_dir, "session.json"));
        // Only the known transfer token and refresh credential succeed, and the wallet answers
        // only the two issued access tokens; everything else gets 401.
        Api = new TestApi((route, body, auth) => route switch
        {
            "POST /v1/device/exchange" when body!.Value.GetProperty("transferToken").GetString() == "good-token" =>
                (200, new { email = "ada@example.com", refreshCredential = "refresh-1", accessToken = "access-1", expiresAt = DateTimeOffset.UtcNow.AddHours(1) }),
            "POST /v1/device/refresh" when body!.Value.GetProperty("refreshCredential").GetString() == "refresh-1" =>
                (200, new { accessToken = "access-2", expiresAt = DateTimeOffset.UtcNow.AddHours(1) }),
            "GET /v1/wallet" when auth is "Bearer access-1" or "Bearer access-2" => (200, Wallet),
            _ => (401, new { error = "refused" }),
        });
        Environment.SetEnvironmentVariable(ApiBases.OriginVariable, Api.Origin.ToString());
    }

    public MainViewModel Vm => _vm ??= new MainViewModel(
        service: new PipeServiceClient(),
        sessions: new SessionStorageAdapter(Store),
        wallet: new WalletSource(new TokenProvider(Store), new WalletClient()),
        routing: new ProxySettingsManager(Registry, Notifier),
        certificate: new CertificateSetup(Registry, Notifier, Certificates,
            writeFile: File.WriteAllText,
            pemPath: CaPem,
            readFile: path => File.Exists(path) ? File.ReadAllText(path) : null!),
        certStore: Certificates,
        auth: new DeviceAuthAdapter(new DeviceAuthClient()),
        serviceControl: Control,
        openBrowser: Opened.Add,
        policy: ZaldelinPolicy.Read(Registry),
        now: () => Now);

    /// <summary>The state in the last sign-in page opened.</summary>
    public string OpenedState => Uri.UnescapeDataString(Opened[^1].Query["?state=".Length..]);

    /// <summary>
    /// Writes a session straight to the store, as a finished sign-in would; tokenExpired puts the
    /// expiry an hour in the past so the next wallet read must refresh first.
    /// </summary>
    public void SignIn(bool tokenExpired = false) => Store.Save(new DeviceSession("ada@example.com", "refresh-1",
        Api.Origin.ToString(), "eu", "access-1", DateTimeOffset.UtcNow.AddHours(tokenExpired ? -1 : 1)));

    /// <summary>Signed in with the service's certificate trusted: every setup step done.</summary>
    public void SetUp(bool tokenExpired = false)
    {
        SignIn(tokenExpired);
        Certificates.Trusted.Add(Service.Sha256);
    }

    public string? UserValue(string subKey, string name) => Registry.GetString(RegistryScope.CurrentUser, subKey, name);

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 500 times at 20 ms, about ten seconds, then asserts once more so a timeout
        // fails the test instead of passing silently.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable(ApiBases.OriginVariable, null);
        Api.Dispose();
        await Service.DisposeAsync();
    }
}
