// Stand-in for the Zaldelin web sign-in and API, a sign-in service that is not part of this
// repository. One small HTTP server on 127.0.0.1: the sign-in page that pairs a device, the
// transfer-token exchange, the token refresh, the wallet (its figures from the command line) and
// the dashboard page. It issues and checks its own tokens: a transfer token trades once, within ten
// minutes; a refresh credential must be one it issued; an access token must be its own and unexpired.
// Point the app at it with ZALDELIN_ORIGIN=http://127.0.0.1:<port>.
//
//   dotnet run --project stubs/WebStandIn -- [--port 5080] [--region eu] [--currency GBP]
//       [--limit 10000] [--spent 2500] [--saved 1200] [--token-minutes 15]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Zaldelin.Core;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
long? Minor(string name) => Arg(name) is { } value ? long.Parse(value) : null;

var port = int.Parse(Arg("--port") ?? "5080");
var region = Arg("--region") ?? "eu";
var tokenLife = TimeSpan.FromMinutes(double.Parse(Arg("--token-minutes") ?? "15"));
var month = new DateTimeOffset(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero);
var (limit, spent) = (Minor("--limit"), Minor("--spent"));
var wallet = new WalletSnapshot(Arg("--currency") ?? "GBP", limit, spent, limit - spent, month.AddMonths(1),
    Minor("--saved"), month, "monthly");

var transfers = new ConcurrentDictionary<string, (string Email, DateTimeOffset Issued)>();
var refreshCredentials = new ConcurrentDictionary<string, string>();
var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>();

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
object Grant(string? email = null)
{
    var token = NewToken();
    accessTokens[token] = DateTimeOffset.UtcNow + tokenLife;
    string? refresh = null;
    if (email is not null) refreshCredentials[refresh = NewToken()] = email;
    return new { email, refreshCredential = refresh, accessToken = token, expiresAt = accessTokens[token] };
}
IResult Refused(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);
IResult Page(string body, int status = 200) =>
    Results.Content($"<!doctype html><title>Zaldelin</title><body>{body}</body>", "text/html", statusCode: status);
string SignInForm(string state, string note = "") =>
    $"<h1>Sign in to Zaldelin</h1>{note}<form method=post action=/device/sign-in>"
    + $"<input type=hidden name=state value=\"{WebUtility.HtmlEncode(state)}\">"
    + "<label>Email <input name=email type=email></label> <button>Sign in</button></form>";

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/device/sign-in", (string? state) => Page(SignInForm(state ?? "")));
app.MapPost("/device/sign-in", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string email = form["email"].ToString().Trim(), state = form["state"].ToString();
    if (email.Length == 0) return Page(SignInForm(state, "<p>Enter your email to sign in.</p>"), 400);

    var token = NewToken();
    transfers[token] = (email, DateTimeOffset.UtcNow);
    return Results.Redirect($"zaldelin://signed-in?token={token}&region={Uri.EscapeDataString(region)}&state={Uri.EscapeDataString(state)}");
});
app.MapPost("/v1/device/exchange", (TransferRequest body) =>
    transfers.TryRemove(body.TransferToken, out var transfer) && DateTimeOffset.UtcNow - transfer.Issued < TimeSpan.FromMinutes(10)
        ? Results.Ok(Grant(transfer.Email))
        : Results.Json(new { error = "transfer token unknown, used or expired" }, statusCode: StatusCodes.Status410Gone));
app.MapPost("/v1/device/refresh", (RefreshRequest body) =>
    refreshCredentials.ContainsKey(body.RefreshCredential) ? Results.Ok(Grant()) : Refused("refresh credential unknown"));
app.MapGet("/v1/wallet", (HttpRequest request) =>
    request.Headers.Authorization.ToString() is ['B', 'e', 'a', 'r', 'e', 'r', ' ', .. var token]
    && accessTokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow
        ? Results.Ok(wallet)
        : Refused("access token unknown or expired"));
app.MapGet("/dashboard", () => Page("<h1>Zaldelin dashboard</h1><p>Stand-in: the real dashboard is not here.</p>"));

Console.WriteLine($"Zaldelin web and API stand-in on http://127.0.0.1:{port} (region {region}).");
app.Run();

record TransferRequest(string TransferToken);
record RefreshRequest(string RefreshCredential);
