/*
 * Checks the pairing flows over HTTP. One-time tickets are scraped from the /pair/relay page and
 * claimed for the API key, challenge tokens are claimed for a bearer token, and the
 * numbered-protocol route at /api/srtgf is exercised as well. Device registration, renaming and
 * revocation are covered too. Clients from CreateClient send no key and play the phone or browser,
 * while clients from CreateApiClient call the routes that need access. One test resolves
 * PairingTokenService from the factory's services to issue a ticket with no lifetime. All tests
 * share one server, so each uses its own device ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server.Tests;

public sealed class PairingTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// Shared with every test in the class, so devices paired or revoked by one test stay visible
    /// to the others.
    /// </summary>
    private readonly ServerFactory _factory;

    public PairingTests(ServerFactory factory) => _factory = factory;

    /// <summary>
    /// Reads the pairing page without a key and takes the ticket from its QR image link, up to the
    /// next quote or ampersand. The ticket is unescaped because the page holds it URL-encoded:
    /// ticket=ab%2Bc yields "ab+c". If no link matches, the empty group value is returned and any
    /// later claim fails.
    /// </summary>
    private async Task<string> TicketFromPairPageAsync(HttpClient client)
    {
        var html = await client.GetStringAsync("/pair/relay");
        return Uri.UnescapeDataString(Regex.Match(html, @"/api/pairing/qr\?ticket=([^""&]+)").Groups[1].Value);
    }

    [Fact]
    public async Task PairPagesServeTicketQrAndPairingInfoWithoutKey()
    {
        var client = _factory.CreateClient();

        // /pair answers directly with an SVG image rather than an HTML page.
        var pair = await client.GetAsync("/pair");
        Assert.Equal("image/svg+xml", pair.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<svg", await pair.Content.ReadAsStringAsync());

        var ticket = await TicketFromPairPageAsync(client);
        // Escaped again because the ticket goes back into a query string.
        var qr = await client.GetAsync("/api/pairing/qr?ticket=" + Uri.EscapeDataString(ticket));
        Assert.Equal(HttpStatusCode.OK, qr.StatusCode);
        Assert.Equal("image/svg+xml", qr.Content.Headers.ContentType?.MediaType);
        // An unknown ticket must give 400 instead of a QR image.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/pairing/qr?ticket=unknown")).StatusCode);

        var info = await client.GetFromJsonAsync<JsonElement>("/api/pairing/info");
        // The info route reports protocol 2.
        Assert.Equal(2, info.GetProperty("protocol").GetInt32());
    }

    [Fact]
    public async Task ClaimSpendsTicketOnceAndHandsOutApiKey()
    {
        var client = _factory.CreateClient();
        var ticket = await TicketFromPairPageAsync(client);
        // The same request object is sent twice, so the second claim differs only in coming after
        // the first.
        var request = new { token = ticket, baseUrl = "http://localhost", deviceName = "Pixel", platform = "Android", deviceId = "claim-phone" };

        var claimed = await client.PostAsJsonAsync("/api/pairing/claim", request);
        var body = await claimed.Content.ReadFromJsonAsync<JsonElement>();
        // The claim hands back the server's own API key, the one the factory configures.
        Assert.Equal(ServerFactory.ApiKey, body.GetProperty("apiKey").GetString());

        var again = await client.PostAsJsonAsync("/api/pairing/claim", request);
        // The ticket is spent by the first claim, so the repeat must give 400.
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        var status = await client.GetFromJsonAsync<JsonElement>("/api/pairing/status");
        // Pairing status, read without a key, now reports a paired device.
        Assert.True(status.GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task ExpiredTicketIsRefused()
    {
        // Issued with a zero lifetime, so the ticket has already expired by the time it is
        // claimed.
        var expired = _factory.Services.GetRequiredService<PairingTokenService>().Issue(TimeSpan.Zero);

        var claim = await _factory.CreateClient().PostAsJsonAsync("/api/pairing/claim",
            new { token = expired.Token, baseUrl = "", deviceName = "Late", platform = "Android", deviceId = "late-phone" });

        Assert.Equal(HttpStatusCode.BadRequest, claim.StatusCode);
    }

    [Fact]
    public async Task ChallengeTokenClaimsOnceForBearerToken()
    {
        var api = _factory.CreateApiClient();
        var challenge = await api.GetFromJsonAsync<JsonElement>("/api/pairing/current-challenge");
        var token = challenge.GetProperty("pairingToken").GetString();
        // The manual payload text must embed the same token as the QR.
        Assert.Contains(token!, challenge.GetProperty("pairingManualPayload").GetString());
        // The QR must arrive as base64 that decodes to at least one byte.
        Assert.NotEmpty(Convert.FromBase64String(challenge.GetProperty("pairingQrPngBase64").GetString()!));

        var qr = await api.GetFromJsonAsync<JsonElement>("/api/pairing/current-qr");
        // current-qr returns the same PNG, wrapped as a data URL.
        Assert.Equal("data:image/png;base64," + challenge.GetProperty("pairingQrPngBase64").GetString(), qr.GetProperty("pairingUrl").GetString());

        var client = _factory.CreateClient();
        // deviceId is empty; claim-token is a separate route from the ticket claim.
        var claim = new { token, baseUrl = "", deviceName = "Tablet", platform = "Android", deviceId = "" };
        var claimed = await client.PostAsJsonAsync("/api/pairing/claim-token", claim);
        Assert.False(string.IsNullOrEmpty((await claimed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("bearerToken").GetString()));
        // The token is single-use: the same body sent again must give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/pairing/claim-token", claim)).StatusCode);
    }

    [Fact]
    public async Task BearerTokenFromClaimTokenOpensTheApiAsItsDeviceUntilRevoked()
    {
        var api = _factory.CreateApiClient();
        var token = (await api.GetFromJsonAsync<JsonElement>("/api/pairing/current-challenge")).GetProperty("pairingToken").GetString();
        var phone = _factory.CreateClient();
        // The body's deviceId is empty, and the revoke below targets "bearer-phone", so the test
        // relies on this header naming the device the bearer token belongs to.
        phone.DefaultRequestHeaders.Add("X-PhoneToPC-Client-Id", "bearer-phone");
        var claimed = await phone.PostAsJsonAsync("/api/pairing/claim-token", new { token, baseUrl = "", deviceName = "Bearer phone", platform = "Android", deviceId = "" });
        var bearer = (await claimed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("bearerToken").GetString();

        var device = _factory.CreateClient();
        device.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearer);
        // The bearer token alone, with no API key, opens both the library route and the
        // device-scoped clipboard route.
        Assert.Equal(HttpStatusCode.OK, (await device.GetAsync("/api/libraries")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await device.GetAsync("/api/device/clipboard/latest")).StatusCode);

        var stranger = _factory.CreateClient();
        stranger.DefaultRequestHeaders.Add("Authorization", "Bearer not-a-token");
        // An unknown bearer gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/api/libraries")).StatusCode);

        await api.PostAsync("/api/pairing/devices/bearer-phone/revoke", null);
        // After revocation the same token gives 403, not 401: the token is recognised, but its
        // device is revoked. The revoke response above is not checked.
        Assert.Equal(HttpStatusCode.Forbidden, (await device.GetAsync("/api/libraries")).StatusCode);
    }

    [Fact]
    public async Task ProtocolPairingChecksProtocolAndTicket()
    {
        var client = _factory.CreateClient();
        var discovery = await client.GetFromJsonAsync<JsonElement>("/api/srtgf");
        // The protocol number is read from discovery instead of being hard-coded, so the wrong
        // value below is always one above it.
        var protocol = discovery.GetProperty("protocol").GetInt32();

        var ticket = await TicketFromPairPageAsync(client);
        var wrongProtocol = await client.PostAsJsonAsync("/api/srtgf", new { protocol = protocol + 1, token = ticket, deviceId = "srtgf-phone", deviceName = "Phone", platform = "Android" });
        // A mismatched protocol is refused with 400 even with a valid ticket, and the ticket is
        // not spent, because the next call reuses it.
        Assert.Equal(HttpStatusCode.BadRequest, wrongProtocol.StatusCode);

        var paired = await client.PostAsJsonAsync("/api/srtgf", new { protocol, token = ticket, deviceId = "srtgf-phone", deviceName = "Phone", platform = "Android" });
        // A successful protocol pairing returns the same API key as the ticket claim.
        Assert.Equal(ServerFactory.ApiKey, (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("apiKey").GetString());

        var png = await client.GetAsync("/api/qr-cod/hello");
        // qr-cod renders the path segment "hello" as a PNG image.
        Assert.Equal("image/png", png.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task DevicesAreListedRenamedAndRevoked()
    {
        var api = _factory.CreateApiClient();
        // Registers a device directly with the API client, without any ticket.
        var registered = await api.PostAsJsonAsync("/api/pairing/register", new { deviceName = "Desk phone", platform = "Android", deviceId = "desk-phone" });
        Assert.Equal(HttpStatusCode.OK, registered.StatusCode);

        // PATCH on the device and PUT on its name both rename it; only the PUT's answer is read
        // back.
        var patched = await api.PatchAsJsonAsync("/api/pairing/devices/desk-phone", new { deviceName = "Kitchen phone" });
        Assert.Equal(HttpStatusCode.OK, patched.StatusCode);
        var renamed = await api.PutAsJsonAsync("/api/pairing/devices/desk-phone/name", new { deviceName = "Hall phone" });
        Assert.Equal("Hall phone", (await renamed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("deviceName").GetString());
        var devices = await api.GetFromJsonAsync<JsonElement>("/api/pairing/devices");
        // The listing reports the latest name under displayName.
        Assert.Contains(devices.EnumerateArray(), device => device.GetProperty("displayName").GetString() == "Hall phone");

        // DELETE revokes the device; POST .../revoke on an unknown id must give 404.
        var revoked = await api.DeleteAsync("/api/pairing/devices/desk-phone");
        Assert.Equal(HttpStatusCode.OK, revoked.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsync("/api/pairing/devices/no-such-device/revoke", null)).StatusCode);

        // The setup status is read without a key, and the revoked device must still be listed,
        // with revokedAtUtc set instead of being removed.
        var setup = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/setup/status");
        Assert.Contains(setup.GetProperty("pairedDevices").EnumerateArray(),
            device => device.GetProperty("deviceId").GetString() == "desk-phone" && device.GetProperty("revokedAtUtc").ValueKind != JsonValueKind.Null);
        // Only the presence of relayState is checked, not its value.
        Assert.True(setup.TryGetProperty("relayState", out _));
        // The remote setup page must refer to the /setup/status route.
        Assert.Contains("/setup/status", await _factory.CreateClient().GetStringAsync("/remote/setup"));
    }

    [Fact]
    public async Task RevokeAllKeepsTheCallingDevice()
    {
        var api = _factory.CreateApiClient();
        await api.PostAsJsonAsync("/api/pairing/register", new { deviceName = "A", platform = "Android", deviceId = "keep-me" });
        await api.PostAsJsonAsync("/api/pairing/register", new { deviceName = "B", platform = "Android", deviceId = "drop-me" });

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/pairing/devices/revoke-all");
        // The header names the caller as keep-me, which revoke-all must spare.
        request.Headers.Add("X-PhoneToPC-Client-Id", "keep-me");
        var result = await (await api.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();

        // At least one device must be revoked, not exactly one, because devices paired by other
        // tests on the shared server may be revoked too.
        Assert.True(result.GetProperty("revokedCount").GetInt32() >= 1);
        var devices = await api.GetFromJsonAsync<JsonElement>("/api/pairing/devices");
        // The calling device remains listed with a null revokedAtUtc.
        Assert.Contains(devices.EnumerateArray(), d => d.GetProperty("deviceId").GetString() == "keep-me" && d.GetProperty("revokedAtUtc").ValueKind == JsonValueKind.Null);
    }
}
