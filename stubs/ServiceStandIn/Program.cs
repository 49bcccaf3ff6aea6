// Stand-in for the Zaldelin Windows service, which the product's installer installs and which hosts
// the routing engine; neither is part of this repository. It serves the named pipe "zaldelin" with
// Core's ServiceProtocol, one JSON line in and one out: it keeps the session it is given, reports
// status with the engine state named on its command line, and makes its own self-signed root
// certificate, replacing it on WidenCertificate. It routes nothing.
//
//   dotnet run --project stubs/ServiceStandIn -- [--notice RouterUnreachable|SignInExpired] [--update-offered] [--routed N]
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Zaldelin.Core;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var notice = Arg("--notice") is { } kind ? new EngineNotice(Enum.Parse<EngineNoticeKind>(kind, ignoreCase: true)) : null;
var updateOffered = args.Contains("--update-offered");
var routed = int.Parse(Arg("--routed") ?? "0");
DeviceSession? session = null;
var (pem, sha256) = NewRoot();

Console.WriteLine($"Serving the pipe zaldelin; root certificate {sha256}. Ctrl+C stops.");
var next = Listen();
while (true)
{
    await next.WaitForConnectionAsync();
    // The next instance listens before this one is served and disposed, so no client finds the pipe gone.
    await using var pipe = next;
    next = Listen();
    try
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        var request = await reader.ReadLineAsync() is { } line ? ServiceProtocol.DeserializeRequest(line) : null;
        var response = Handle(request);
        Console.WriteLine($"{request?.GetType().Name ?? "unreadable request"}: {(response.Ok ? "ok" : response.Error)}");
        await writer.WriteAsync(ServiceProtocol.Serialize(response) + "\n");
    }
    catch (IOException)
    {
        // The app closed the pipe early; wait for the next one.
    }
}

static NamedPipeServerStream Listen() => new("zaldelin", PipeDirection.InOut, 2,
    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

ServiceResponse Handle(ServiceRequest? request)
{
    var ok = new ServiceResponse(true, null, null, null, null, null, null);
    switch (request)
    {
        case ServiceRequest.GetStatus:
            return ok with { Status = new EngineStatus(true, session is not null, routed, notice, updateOffered) };
        case ServiceRequest.SetSession set:
            session = set.Session;
            return ok;
        case ServiceRequest.ClearSession:
            session = null;
            return ok;
        case ServiceRequest.GetCaCertificate:
            return ok with { CertificatePem = pem, CertificateSha256 = sha256 };
        case ServiceRequest.WidenCertificate:
            (pem, sha256) = NewRoot();
            updateOffered = false;
            Console.WriteLine($"New root certificate {sha256}.");
            return ok with { CertificatePem = pem, CertificateSha256 = sha256 };
        default:
            return new ServiceResponse(false, "unreadable request", null, null, null, null, null);
    }
}

// A root CA whose subject names Zaldelin; the fingerprint is the SHA-256 of its DER, in upper-case hex.
static (string Pem, string Sha256) NewRoot()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN=Zaldelin Local Root (stand-in {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss})",
        key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(
        X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return (cert.ExportCertificatePem(), Convert.ToHexString(SHA256.HashData(cert.RawData)));
}
