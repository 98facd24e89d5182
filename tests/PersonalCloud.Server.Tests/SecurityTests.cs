/*
 * Integration tests that drive the real server through in-memory test hosts and check its
 * protections: API-key checks, lockout after repeated wrong keys, device revocation, cross-site
 * and oversized writes, and limits on non-LAN senders. Tests that need a fixed sender build a
 * derived host with From, which adds a startup filter that overwrites every request's remote
 * address. Other tests use the shared class fixture, so the server state and storage root they
 * write persist across tests in this class. Derived hosts reuse the fixture's storage root, which
 * lets a test read the security event file the server wrote.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace PersonalCloud.Server.Tests;

public sealed class SecurityTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _factory;

    public SecurityTests(ServerFactory factory) => _factory = factory;

    // Every request of this client arrives from the given remote address.
    private WebApplicationFactory<Program> From(string remoteAddress, params (string Key, string Value)[] settings) =>
        _factory.WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }

            // Startup filters wrap the application's own pipeline setup, so this middleware runs
            // before any of the program's middleware and every address check sees the forced
            // address.
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new RemoteAddressFilter(IPAddress.Parse(remoteAddress))));
        });

    private sealed class RemoteAddressFilter(IPAddress address) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                context.Connection.RemoteIpAddress = address;
                return nextMiddleware();
            });
            // Calling next after registering the middleware keeps the rewrite ahead of the
            // program's pipeline; swapping the two would let the program's middleware see the
            // original address.
            next(app);
        };
    }

    [Fact]
    public async Task HealthAnswersWithoutKeyAndGuardedRoutesNeedTheKey()
    {
        var client = _factory.CreateClient();
        foreach (var path in new[] { "/api/health", "/api/health/ping", "/health" })
        {
            // All three health routes must answer 200 with no key at all.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(path)).StatusCode);
        }

        var health = await client.GetAsync("/api/health");
        Assert.Equal("nosniff", health.Headers.GetValues("X-Content-Type-Options").Single());
        // With ?. a missing Cache-Control header yields null, which makes Assert.Contains fail
        // rather than throw.
        Assert.Contains("no-store", health.Headers.CacheControl?.ToString());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/pairing/devices")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/pairing/devices");
        wrong.Headers.Add("X-Api-Key", "wrong-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);
        // The same route succeeds once the fixture's real key is sent.
        Assert.Equal(HttpStatusCode.OK, (await _factory.CreateApiClient().GetAsync("/api/pairing/devices")).StatusCode);
    }

    [Fact]
    public async Task QueryKeyIsRefusedUnlessAllowed()
    {
        // Sending the correct key in the query string is still refused by default, so only the
        // header counts.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await _factory.CreateClient().GetAsync("/api/pairing/devices?apiKey=" + ServerFactory.ApiKey)).StatusCode);

        using var allowing = _factory.WithWebHostBuilder(builder => builder.UseSetting("PersonalCloud:AllowApiKeyInQuery", "true"));
        Assert.Equal(HttpStatusCode.OK,
            (await allowing.CreateClient().GetAsync("/api/pairing/devices?apiKey=" + ServerFactory.ApiKey)).StatusCode);
    }

    [Fact]
    public async Task RepeatedWrongKeysLockTheClientOutOnRoleGuardedRoutesToo()
    {
        // With a limit of 2, the two wrong-key requests below use up the allowance for this forced
        // sender address.
        using var factory = From("192.168.7.20", ("PersonalCloud:AuthFailureLimit", "2"));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", "wrong-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/family")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/family")).StatusCode);

        // A new HttpClient with the correct key, coming from the same forced address, is answered
        // with 429 and a Retry-After header, so the lockout is not tied to the client object or
        // the key sent.
        var locked = factory.CreateClient();
        locked.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        var response = await locked.GetAsync("/api/family");
        Assert.Equal(HttpStatusCode.TooManyRequests, response.StatusCode);
        Assert.NotNull(response.Headers.RetryAfter);

        // The derived host writes under the fixture's storage root, so the failed attempts can be
        // checked in the event file there.
        var events = File.ReadAllText(Path.Combine(_factory.StorageRoot, ".phonetopc", "security-events.json"));
        Assert.Contains("GET /api/family icin gecersiz API key denendi.", events);
    }

    [Fact]
    public async Task RevokedDeviceIsRefusedAndLogged()
    {
        var api = _factory.CreateApiClient();
        await api.PostAsJsonAsync("/api/pairing/register", new { deviceName = "Lost phone", platform = "Android", deviceId = "lost-phone" });
        await api.PostAsync("/api/pairing/devices/lost-phone/revoke", null);

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/pairing/current");
        // The API key is valid, but the client-id header names the revoked device, which alone
        // turns the answer into 403.
        request.Headers.Add("X-PhoneToPC-Client-Id", "lost-phone");
        Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(request)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await api.PostAsJsonAsync("/api/security-events/client", new { eventType = "web.lock.manual", detail = "" })).StatusCode);
        // The client event endpoint takes web.lock.manual and rejects an unlisted event type with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsJsonAsync("/api/security-events/client", new { eventType = "other", detail = "" })).StatusCode);
        // The limit of 100 keeps earlier entries from tests sharing this fixture from pushing the
        // new events out of the result.
        var events = await api.GetFromJsonAsync<JsonElement>("/api/security-events?limit=100");
        var types = events.EnumerateArray().Select(item => item.GetProperty("type").GetString()).ToList();
        Assert.Contains("device.blocked", types);
        Assert.Contains("web.lock.manual", types);
    }

    [Fact]
    public async Task CrossSiteAndOversizedWritesAreBlocked()
    {
        var api = _factory.CreateApiClient();
        var crossSite = new HttpRequestMessage(HttpMethod.Post, "/api/pairing/register")
        {
            Content = JsonContent.Create(new { deviceName = "Evil", platform = "Android", deviceId = "evil" })
        };
        // A foreign Origin on a write is refused with 403 even though the request carries the
        // valid key.
        crossSite.Headers.Add("Origin", "https://evil.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(crossSite)).StatusCode);

        // The body is 1024 × 1024 + 1 = 1,048,577 bytes, one byte over 1 MiB, and is rejected with
        // 413 before it is read as JSON.
        var oversized = new StringContent(new string('x', 1024 * 1024 + 1), Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await api.PostAsync("/api/pairing/register", oversized)).StatusCode);
    }

    [Fact]
    public async Task PublicNetworkCannotPairOrWriteButLanCan()
    {
        // The sender address lies outside the private ranges, so the server treats it as a public
        // sender.
        using var publicSender = From("203.0.113.9");
        var client = publicSender.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/pair")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/pairing/qr?ticket=x")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/pairing/relay/manage")).StatusCode);
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        // Even with the valid key, revoke-all is refused for this sender, so the network check
        // applies on top of authentication.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/pairing/devices/revoke-all", null)).StatusCode);

        using var lanSender = From("192.168.1.40");
        var lan = lanSender.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await lan.GetAsync("/pair")).StatusCode);

        var localOrigin = new HttpRequestMessage(HttpMethod.Get, "/api/health");
        localOrigin.Headers.Add("Origin", "http://192.168.1.40:8080");
        // An Origin on the sender's own LAN host is echoed back in the CORS header.
        Assert.Equal("http://192.168.1.40:8080", (await lan.SendAsync(localOrigin)).Headers.GetValues("Access-Control-Allow-Origin").Single());
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/health");
        foreign.Headers.Add("Origin", "https://evil.example");
        // A foreign Origin gets no Access-Control-Allow-Origin header at all.
        Assert.False((await lan.SendAsync(foreign)).Headers.Contains("Access-Control-Allow-Origin"));
    }
}
