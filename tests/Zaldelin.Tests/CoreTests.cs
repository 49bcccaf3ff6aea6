/*
 * Tests the Core layer on its own: the token provider and session store over a temporary file, the
 * pipe protocol's JSON lines, validation of API origins and regions, the device sign-in exchange,
 * and the wallet read. Each test that makes HTTP calls runs against a TestApi handler written for
 * it.
 */
using System.Net.Http;
using System.Text.Json;
using Zaldelin.Core;
using static Zaldelin.Core.ServiceRequest;

namespace Zaldelin.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Each call makes a new temporary directory, so stores never share a file.
    /// </summary>
    private static SessionStore TempStore() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("zaldelin-").FullName, "session.json"));

    [Fact]
    public async Task TokenIsReusedWhileValidThenRefreshedAndSaved()
    {
        using var api = new TestApi((_, body, _) => body?.GetProperty("refreshCredential").GetString() == "refresh-1"
            ? (200, new { accessToken = "access-2", expiresAt = DateTimeOffset.UtcNow.AddHours(1) })
            : (401, new { error = "refused" }));
        var store = TempStore();
        var tokens = new TokenProvider(store);
        store.Save(new DeviceSession("ada@example.com", "refresh-1", api.Origin.ToString(), "eu", "access-1",
            DateTimeOffset.UtcNow.AddHours(1)));

        Assert.Equal("access-1", await tokens.GetValidTokenAsync());
        // A token an hour from expiry is returned from the store without any API call.
        Assert.Empty(api.Hits);

        // Moving the expiry one second into the past forces a refresh, and the new token is
        // written back to the store.
        store.Save(store.Load()! with { TokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) });
        Assert.Equal("access-2", await tokens.GetValidTokenAsync());
        Assert.Equal("access-2", store.Load()!.Token);

        // With a credential the handler rejects and no cached token, the refresh's 401 surfaces as
        // an auth exception.
        store.Save(store.Load()! with { RefreshCredential = "revoked", Token = null });
        await Assert.ThrowsAsync<ZaldelinAuthException>(() => tokens.GetValidTokenAsync());
    }

    [Fact]
    public void SessionStoreLoadsNothingWhenMissingUnreadableOrCleared()
    {
        var store = TempStore();
        Assert.Null(store.Load());
        store.Save(new DeviceSession("ada@example.com", "refresh-1"));
        Assert.Equal("ada@example.com", store.Load()!.Email);
        store.Clear();
        Assert.Null(store.Load());

        var path = Path.Combine(Directory.CreateTempSubdirectory("zaldelin-").FullName, "session.json");
        // A file that lacks the refresh credential loads as null rather than as a partial session.
        File.WriteAllText(path, "{\"email\":\"ada@example.com\"}");
        Assert.Null(new SessionStore(path).Load());
    }

    [Fact]
    public void ServiceProtocolCarriesOneJsonLineEachWay()
    {
        var session = new DeviceSession("ada@example.com", "refresh-1", "https://api.eu.zaldelin.com", "eu");
        ServiceRequest[] requests =
            [new GetStatus(), new SetSession(session), new ClearSession(), new GetCaCertificate(), new WidenCertificate()];
        foreach (var request in requests)
        {
            var line = ServiceProtocol.Serialize(request);
            // Each message must fit on one line, because the pipe exchanges one line per message.
            Assert.DoesNotContain('\n', line);
            Assert.Equal(request, ServiceProtocol.DeserializeRequest(line));
        }

        var reply = new ServiceResponse(true, null,
            new EngineStatus(true, true, 21204, new EngineNotice(EngineNoticeKind.RouterUnreachable), true),
            "pem", "AB01", null, null);
        Assert.Equal(reply, ServiceProtocol.DeserializeResponse(ServiceProtocol.Serialize(reply)));

        // Non-JSON text, a response missing its required fields, and an unknown request type all
        // deserialize to null instead of throwing.
        Assert.Null(ServiceProtocol.DeserializeResponse("not json"));
        Assert.Null(ServiceProtocol.DeserializeResponse("{\"ok\":true}"));
        Assert.Null(ServiceProtocol.DeserializeRequest("{\"type\":\"shutdown\"}"));
    }

    [Theory]
    [InlineData("https://api.eu.zaldelin.com/", "https://api.eu.zaldelin.com")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("http://localhost:5080/", "http://localhost:5080")]
    [InlineData("http://api.eu.zaldelin.com", null)]
    [InlineData("https://ada:pw@api.eu.zaldelin.com", null)]
    [InlineData("https://api.eu.zaldelin.com/v1", null)]
    [InlineData("https://api.eu.zaldelin.com/?region=eu", null)]
    [InlineData("https://api.eu.zaldelin.com/#top", null)]
    [InlineData("api.eu.zaldelin.com", null)]
    [InlineData(null, null)]
    public void OnlyABareHttpsOrLoopbackOriginIsAnApiBase(string? value, string? origin)
    {
        var valid = ApiBases.TryValidate(value, out var uri, out var error);
        Assert.Equal(origin is not null, valid);
        // GetLeftPart(Authority) drops the trailing slash, so both spellings compare equal to the
        // expected origin.
        Assert.Equal(origin, uri?.GetLeftPart(UriPartial.Authority));
        // An error message is returned exactly when validation fails.
        Assert.Equal(valid, error is null);
    }

    [Fact]
    public void OnlyServedRegionsHaveAnApiOrigin()
    {
        Assert.True(ApiBases.IsValidRegion("eu"));
        // Region names are case-sensitive, and only lower case is valid.
        Assert.False(ApiBases.IsValidRegion("EU"));
        Assert.False(ApiBases.IsValidRegion(null));
        // The origin built for a region itself passes TryValidate.
        Assert.True(ApiBases.TryValidate(ApiBases.FromRegion("us").ToString(), out _, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => ApiBases.FromRegion("mars"));
    }

    [Fact]
    public async Task SignInTradesItsTransferTokenOnceForASession()
    {
        var used = new HashSet<string>();
        using var api = new TestApi((route, body, _) =>
        {
            var token = body!.Value.GetProperty("transferToken").GetString()!;
            // The garbage token gets a 200 with a non-JSON body, which the client reports as an
            // auth exception instead of a sign-in refusal.
            if (token == "garbage") return (200, "<html>");
            // HashSet.Add returns false for a token it has already seen, so a transfer token
            // succeeds once and gets 410 after that.
            return route == "POST /v1/device/exchange" && used.Add(token)
                ? (200, new { email = "ada@example.com", refreshCredential = "refresh-1", accessToken = "access-1", expiresAt = DateTimeOffset.UtcNow.AddHours(1) })
                : (410, new { error = "transfer token used" });
        });
        var client = new DeviceAuthClient();
        var approval = new DeviceApproval("transfer-1", api.Origin, "eu");

        var session = await client.CompleteAsync(approval);
        Assert.Equal(("ada@example.com", "refresh-1", "access-1", "eu"),
            (session.Email, session.RefreshCredential, session.Token, session.Region));
        Assert.Equal(api.Origin, session.ApiBaseUri);

        var refused = await Assert.ThrowsAsync<ZaldelinSignInException>(() => client.CompleteAsync(approval));
        // A refusal carries the user-facing refused message, and ErrorCodes describes it as a
        // sign-in refusal.
        Assert.Equal(DeviceAuthClient.RefusedMessage, refused.UserMessage);
        Assert.Equal("sign-in refused", ErrorCodes.Describe(refused));
        await Assert.ThrowsAsync<ZaldelinAuthException>(() => client.CompleteAsync(approval with { TransferToken = "garbage" }));

        var state = DeviceAuthClient.MakeState();
        // Two states differ from each other, and each is already URL-safe, so it goes into the
        // query unescaped.
        Assert.NotEqual(state, DeviceAuthClient.MakeState());
        Assert.Equal(Uri.EscapeDataString(state), state);
        Assert.Equal(new Uri(Endpoints.SignIn + "?state=" + state), DeviceAuthClient.SignInUrl(state));
    }

    [Fact]
    public async Task WalletIsReadWithTheBearerToken()
    {
        var wallet = new WalletSnapshot("GBP", LimitMinor: 10000, SpentMinor: 2500, Period: "monthly");
        using var api = new TestApi((route, _, auth) =>
            route == "GET /v1/wallet" && auth == "Bearer access-1" ? (200, wallet) : (401, new { error = "token" }));
        var session = new DeviceSession("ada@example.com", "refresh-1", api.Origin.ToString(), "eu");

        Assert.Equal(wallet, await new WalletClient().FetchAsync(session, "access-1"));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new WalletClient().FetchAsync(session, "stale"));
        // A stale token gets 401, which is thrown as HttpRequestException and described as
        // http:401.
        Assert.Equal("http:401", ErrorCodes.Describe(refused));
    }
}
