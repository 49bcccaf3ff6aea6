/*
 * Test doubles shared by the app tests: an HTTP API on loopback, a named-pipe server that speaks
 * the service protocol, and in-memory fakes for the registry, notifier, certificate store and
 * service control. Parallel test runs are turned off for the assembly, because every rig listens
 * on the same pipe name and sets the same process environment variable.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Zaldelin.App.Logic;
using Zaldelin.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zaldelin.Tests;

/// <summary>An HTTP server on 127.0.0.1 whose replies the test decides: (status, JSON body or null).</summary>
sealed class TestApi : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The handler is called once per request with the route, the parsed JSON body (null when the
    /// body is empty) and the Authorization header, and returns the status and a body.
    /// </summary>
    private readonly Func<string, JsonElement?, string?, (int Status, object? Body)> _handle;

    /// <summary>Each request as "METHOD /path".</summary>
    public List<string> Hits { get; } = new();
    public Uri Origin { get; }

    public TestApi(Func<string, JsonElement?, string?, (int, object?)> handle)
    {
        _handle = handle;
        // A throwaway listener on port 0 picks a free port and then releases it, so that
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Origin.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Close makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            var text = await new StreamReader(request.InputStream).ReadToEndAsync();
            var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
            // Test threads read Hits through Count, so both sides take the lock.
            lock (Hits) Hits.Add(route);
            var (status, body) = _handle(route, text.Length > 0 ? JsonDocument.Parse(text).RootElement : null,
                request.Headers["Authorization"]);
            context.Response.StatusCode = status;
            // A string body is sent raw so a test can return non-JSON; anything else is serialized
            // with web defaults, which use camel-case names.
            var bytes = body is string raw ? Encoding.UTF8.GetBytes(raw) : JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public int Count(string route) { lock (Hits) return Hits.Count(h => h == route); }

    public void Dispose() => _listener.Close();
}

/// <summary>Serves the pipe <c>zaldelin</c> as the service would: a session it keeps, an engine state and a root certificate.</summary>
sealed class TestService : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;

    public bool Running { get; set; } = true;
    public DeviceSession? Session { get; set; }
    public int Routed { get; set; }
    public EngineNotice? Notice { get; set; }
    public bool UpdateOffered { get; set; }
    public string Pem { get; private set; } = NewRootPem();
    public string Sha256 => CertificateSetup.Fingerprint(Pem)!;
    public List<ServiceRequest> Requests { get; } = new();

    public TestService() => _serving = Task.Run(ServeAsync);

    public static string NewRootPem()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=Zaldelin Test Root", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return cert.ExportCertificatePem();
    }

    /// <summary>
    /// Reads and session changes need no new root. Any other request returns the current PEM and
    /// fingerprint, and WidenCertificate first swaps in a fresh root and withdraws the offer.
    /// </summary>
    private ServiceResponse Handle(ServiceRequest request)
    {
        var ok = new ServiceResponse(true, null, null, null, null, null, null);
        switch (request)
        {
            case ServiceRequest.GetStatus:
                return ok with { Status = new EngineStatus(Running, Session is not null, Routed, Notice, UpdateOffered) };
            case ServiceRequest.SetSession set:
                Session = set.Session;
                return ok;
            case ServiceRequest.ClearSession:
                Session = null;
                return ok;
            case ServiceRequest.WidenCertificate:
                Pem = NewRootPem();
                UpdateOffered = false;
                break;
        }
        return ok with { CertificatePem = Pem, CertificateSha256 = Sha256 };
    }

    private async Task ServeAsync()
    {
        var next = Listen();
        while (true)
        {
            await using var pipe = next;
            // Cancellation from DisposeAsync ends the loop, while an IOException from a client
            // that leaves mid-exchange drops only that connection.
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                // The next instance listens before this one is served and disposed, so no client finds the pipe gone.
                next = Listen();
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var request = ServiceProtocol.DeserializeRequest(await reader.ReadLineAsync() ?? "")!;
                lock (Requests) Requests.Add(request);
                await writer.WriteAsync(ServiceProtocol.Serialize(Handle(request)) + "\n");
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Up to two server instances may exist at once, which the early Listen above needs.
    /// </summary>
    private static NamedPipeServerStream Listen() => new("zaldelin", PipeDirection.InOut, 2,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    public async ValueTask DisposeAsync()
    {
        // Cancelling the pending wait lets ServeAsync return, and awaiting it means disposal
        // finishes only after the pipe is closed.
        _stop.Cancel();
        await _serving;
    }
}

sealed class FakeRegistry : IRegistryAccess
{
    public Dictionary<(RegistryScope, string, string), string> Values { get; } = new();

    /// <summary>
    /// A value that was never set reads as null.
    /// </summary>
    public string? GetString(RegistryScope scope, string subKey, string name) => Values.GetValueOrDefault((scope, subKey, name));
    public void SetString(RegistryScope scope, string subKey, string name, string value) => Values[(scope, subKey, name)] = value;
    public void DeleteValue(RegistryScope scope, string subKey, string name) => Values.Remove((scope, subKey, name));
}

sealed class FakeNotifier : ISystemNotifier
{
    public int ProxyChanges, EnvironmentChanges;
    public void NotifyProxyChanged() => ProxyChanges++;
    public void BroadcastEnvironmentChanged() => EnvironmentChanges++;
}

sealed class FakeCertificateStore : ICertificateStore
{
    public HashSet<string> Trusted { get; } = new();
    public bool IsTrusted(string sha256) => Trusted.Contains(sha256);
    /// <summary>
    /// Trust returns false for a fingerprint that is already trusted, because HashSet.Add does.
    /// </summary>
    public bool Trust(string pem) => Trusted.Add(CertificateSetup.Fingerprint(pem)!);
    public bool Remove(string sha256) => Trusted.Remove(sha256);
}

sealed class FakeServiceControl(TestService service) : IServiceControl
{
    public ServiceState State { get; set; } = ServiceState.Running;
    public int Starts { get; private set; }
    public ServiceState Query() => State;

    /// <summary>
    /// Starting always succeeds and also marks the test service running, so the next status read
    /// over the pipe sees it up.
    /// </summary>
    public bool TryStart()
    {
        Starts++;
        State = ServiceState.Running;
        service.Running = true;
        return true;
    }
}
