/*
 * Runs the remote-relay tests against a separate relay process and a server listening through
 * Kestrel. RelayFixture launches RelayServer.dll with dotnet, polls it until it answers, then
 * builds and starts the relay-enabled server through WithRelay. Tests reach that server through
 * its factory clients and reach the relay through the shared Relay client. WithRelay also builds a
 * second server with a wrong agent key, used to watch a refused heartbeat. RelayTests pairs this
 * fixture with a plain ServerFactory that has no relay settings. It signs pairing requests with
 * fresh P-256 keys and decrypts relay payloads with an AES-GCM key hashed from AgentToken.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PersonalCloud.Server.Tests;

// Starts the stand-in relay (stubs/RelayServer) on a free loopback port and this server, on a real
// loopback listener so the agent's tunnel can reach its routes, with the relay enabled.
public sealed class RelayFixture : IAsyncLifetime
{
    /// <summary>
    /// Passed to the relay process as --agent-key and set as the server's agent key; it is also
    /// sent as X-Agent-Key when provisioning directly on the relay.
    /// </summary>
    public const string AgentKey = "relay-agent-key-0123456789";
    /// <summary>
    /// Overrides the server's API key, so that ApiClient's header matches.
    /// </summary>
    public const string ApiKey = "relay-tests-api-key-0123456789";
    /// <summary>
    /// Also the source of the AES key in RelayTests.Decrypt, so both sides must use the same value.
    /// </summary>
    public const string AgentToken = "relay-agent-token";
    /// <summary>
    /// The server's configured channel; Sign must use it for a pairing request to be accepted.
    /// </summary>
    public const string ChannelId = "channel-1";
    /// <summary>
    /// The owner's credentials serve as the server's pairing user and also as the login on the
    /// relay.
    /// </summary>
    public const string Owner = "owner";
    public const string OwnerPassword = "owner-password-1";

    /// <summary>
    /// Both relay-enabled servers are derived from this base factory, which is disposed after them.
    /// </summary>
    private readonly ServerFactory _base = new();
    /// <summary>
    /// Killed together with its child processes in DisposeAsync.
    /// </summary>
    private Process? _relay;

    /// <summary>
    /// Empty until InitializeAsync sets it; WithRelay reads it, so any server built before then
    /// would get an empty relay URL.
    /// </summary>
    public string RelayUrl { get; private set; } = "";
    public WebApplicationFactory<Program> Server { get; private set; } = null!;
    public HttpClient Relay { get; } = new();

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back before the listener is
    /// released at the end of the using scope.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Every server gets the same relay settings. The kestrel flag only picks the DeviceId:
    /// "test-pc" is the id the tunnel tests address on the relay, and "other-pc" keeps the second
    /// server separate.
    /// </summary>
    public WebApplicationFactory<Program> WithRelay(string agentKey, bool kestrel) =>
        _base.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("PersonalCloud:ApiKey", ApiKey);
            builder.UseSetting("RemoteRelay:Enabled", "true");
            builder.UseSetting("RemoteRelay:RelayUrl", RelayUrl);
            builder.UseSetting("RemoteRelay:AgentKey", agentKey);
            builder.UseSetting("RemoteRelay:DeviceId", kestrel ? "test-pc" : "other-pc");
            // A 1-second heartbeat lets status changes appear well within WaitForStatusAsync's
            // ten-second window.
            builder.UseSetting("RemoteRelay:HeartbeatSeconds", "1");
            builder.UseSetting("RemoteRelay:PairingUsername", Owner);
            builder.UseSetting("RemoteRelay:PairingPassword", OwnerPassword);
            builder.UseSetting("RemoteRelay:ChannelId", ChannelId);
            builder.UseSetting("RemoteRelay:AgentToken", AgentToken);
            builder.UseSetting("RemoteRelay:CustomDomain", "relay.test");
            // /relay/events is expected to redirect to this URL.
            builder.UseSetting("RemoteRelay:VersionedControlUrl", RelayUrl + "/v2/control");
            // The relay keeps the server's pairing answers, which the tests read back from
            // api/pairing/callback.
            builder.UseSetting("RemoteRelay:PairingCallbackUrl", RelayUrl + "/api/pairing/callback");
        });

    public async Task InitializeAsync()
    {
        var port = FreePort();
        RelayUrl = $"http://127.0.0.1:{port}";
        // RelayServer.dll is expected next to the test assemblies, which is where
        // AppContext.BaseDirectory points.
        _relay = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RelayServer.dll"), "--port", port.ToString(), "--agent-key", AgentKey },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // The trailing slash makes relative paths such as "api/devices" append to the base instead
        // of replacing its last segment.
        Relay.BaseAddress = new Uri(RelayUrl + "/");
        // Retries while the relay refuses connections: attempts 0 to 99 are caught and each waits
        // 100 ms. At attempt 100 the filter is false, so the HttpRequestException escapes and the
        // fixture fails. Any HTTP answer, even an error status, counts as ready.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await Relay.GetAsync("api/devices");
                break;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }

        // Built only once RelayUrl is known, since WithRelay reads it.
        Server = WithRelay(AgentKey, kestrel: true);
        // An explicit listener, so the program's fixed ports are not bound.
        var serverPort = FreePort();
        // UseKestrel and StartServer put the server on a real socket the relay tunnel can reach,
        // instead of the in-memory test server.
        Server.UseKestrel(options => options.ListenLocalhost(serverPort));
        Server.StartServer();
    }

    public HttpClient ApiClient(WebApplicationFactory<Program> factory)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        return client;
    }

    /// <summary>
    /// Polls /api/remote/status up to 100 times at 100 ms and passes only the "state" object to
    /// done. If done never returns true, the last state is returned anyway, so the caller's
    /// assertion reports what was seen.
    /// </summary>
    public async Task<JsonElement> WaitForStatusAsync(HttpClient client, Func<JsonElement, bool> done)
    {
        JsonElement status = default;
        for (var attempt = 0; attempt < 100; attempt++)
        {
            status = await client.GetFromJsonAsync<JsonElement>("/api/remote/status");
            if (done(status.GetProperty("state")))
            {
                break;
            }

            await Task.Delay(100);
        }

        return status.GetProperty("state");
    }

    /// <summary>
    /// Logs in to the relay as the owner and returns the access token that the relay's tunnel
    /// routes expect as a Bearer token. Each call performs a fresh login.
    /// </summary>
    public async Task<string> LoginAsync()
    {
        var login = await Relay.PostAsJsonAsync("api/auth/login", new { username = Owner, password = OwnerPassword });
        return (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// The servers are stopped first, before the relay process is killed.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await _base.DisposeAsync();
        _relay?.Kill(entireProcessTree: true);
        _relay?.Dispose();
        Relay.Dispose();
    }
}

/// <summary>
/// Uses two fixtures: the relay-enabled servers, and _disabled, a ServerFactory with no relay
/// settings.
/// </summary>
public sealed class RelayTests : IClassFixture<RelayFixture>, IClassFixture<ServerFactory>
{
    private readonly RelayFixture _relay;
    private readonly ServerFactory _disabled;

    public RelayTests(RelayFixture relay, ServerFactory disabled)
    {
        _relay = relay;
        _disabled = disabled;
    }

    /// <summary>
    /// Each call creates a new key and signs the newline-joined text: channel, device, "Phone",
    /// "1.0", timestamp, for example "channel-1\nviewer-1\nPhone\n1.0\n&lt;ms&gt;". The public key
    /// is sent as base64 SubjectPublicKeyInfo, so any field changed after signing no longer matches
    /// the signature.
    /// </summary>
    private static RelayPairingRequestBody Sign(string channelId, string deviceId, long? timestampMs = null)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A null timestamp means now; passing 1 gives a time 1 ms after the Unix epoch, which the
        // server must treat as stale.
        var timestamp = timestampMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var text = $"{channelId}\n{deviceId}\nPhone\n1.0\n{timestamp}";
        return new RelayPairingRequestBody(channelId, deviceId, "Phone", "1.0", timestamp,
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)),
            "proof-1");
    }

    /// <summary>
    /// PostAsJsonAsync uses the web serializer defaults, so these properties go out in camelCase,
    /// for example channelId and timestampMs.
    /// </summary>
    private sealed record RelayPairingRequestBody(string ChannelId, string DeviceId, string DeviceName, string AppVersion, long TimestampMs, string PublicKey, string Signature, string ProofToken);

    /// <summary>
    /// cipherText holds the encrypted bytes followed by a 16-byte GCM tag, so a 100-byte cipherText
    /// yields 84 plaintext bytes, with the tag being the last 16. The key is the SHA-256 hash of
    /// the UTF-8 agent token, giving 32 bytes for AES-256.
    /// </summary>
    private static JsonElement Decrypt(JsonElement encrypted)
    {
        var cipher = Convert.FromBase64String(encrypted.GetProperty("cipherText").GetString()!);
        var nonce = Convert.FromBase64String(encrypted.GetProperty("nonce").GetString()!);
        var plain = new byte[cipher.Length - 16];
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(RelayFixture.AgentToken)), 16);
        aes.Decrypt(nonce, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length), plain);
        // The decrypted bytes are parsed as UTF-8 JSON.
        return JsonSerializer.Deserialize<JsonElement>(plain);
    }

    [Fact]
    public async Task AgentConnectsAndTheRelayReachesThisServersRoutesThroughTheTunnel()
    {
        var client = _relay.ApiClient(_relay.Server);
        // The heartbeat runs every second, so the agent should report connected within the polling
        // window.
        var state = await _relay.WaitForStatusAsync(client, item => item.GetProperty("status").GetString() == "connected");
        Assert.Equal("connected", state.GetProperty("status").GetString());

        // Provisioning with the pairing user creates it on the relay and claims this device for it;
        // the manage page calls it from a browser on this PC, with no key.
        var provision = await _relay.Server.CreateClient().PostAsJsonAsync("/api/pairing/relay/provision",
            new { autoGenerate = false, username = RelayFixture.Owner, password = RelayFixture.OwnerPassword });
        var provisioned = await provision.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, provision.StatusCode);
        Assert.True(provisioned.GetProperty("deviceClaimed").GetBoolean());
        Assert.StartsWith("<svg", provisioned.GetProperty("qrSvg").GetString());

        // The relay forwards api/devices/test-pc/tunnel/<path> to <path> on the device whose
        // DeviceId is test-pc, so this reaches the server's /api/ping.
        using var relayed = new HttpRequestMessage(HttpMethod.Get, "api/devices/test-pc/tunnel/api/ping");
        // The Bearer token authenticates to the relay, and the X-Api-Key passes through the tunnel
        // to the server.
        relayed.Headers.Add("Authorization", "Bearer " + await _relay.LoginAsync());
        relayed.Headers.Add("X-Api-Key", RelayFixture.ApiKey);
        var ping = await _relay.Relay.SendAsync(relayed);
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
        Assert.Equal("PhoneToPC", (await ping.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("service").GetString());

        // A caller on this machine gets the LAN gateway; one through the relay tunnel the reverse gateway.
        using var relayedOffers = new HttpRequestMessage(HttpMethod.Get, "api/devices/test-pc/tunnel/api/relay/batch-offers");
        relayedOffers.Headers.Add("Authorization", "Bearer " + await _relay.LoginAsync());
        var remote = await (await _relay.Relay.SendAsync(relayedOffers)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("reverse-gateway", remote.GetProperty("gateway").GetProperty("mode").GetString());
        // The same route called locally with the key reports the LAN gateway.
        var local = await client.GetFromJsonAsync<JsonElement>("/api/relay/batch-offers");
        Assert.Equal("lan", local.GetProperty("gateway").GetProperty("mode").GetString());
    }

    [Fact]
    public async Task DashboardListsTheRelayDevicesAndCleansUpAnotherOne()
    {
        var client = _relay.ApiClient(_relay.Server);
        // Provisioned with the key this time; the response is not checked.
        await client.PostAsJsonAsync("/api/pairing/relay/provision",
            new { autoGenerate = false, username = RelayFixture.Owner, password = RelayFixture.OwnerPassword });
        // A second, old device of the same agent claimed by the same user.
        using var provision = new HttpRequestMessage(HttpMethod.Post, "api/auth/provision")
        {
            Content = JsonContent.Create(new { username = RelayFixture.Owner, password = RelayFixture.OwnerPassword, deviceId = "old-pc" })
        };
        // The agent key lets the test claim an extra device, old-pc, directly on the relay for the
        // same owner.
        provision.Headers.Add("X-Agent-Key", RelayFixture.AgentKey);
        Assert.Equal(HttpStatusCode.OK, (await _relay.Relay.SendAsync(provision)).StatusCode);

        var dashboard = await client.GetFromJsonAsync<JsonElement>("/api/admin/remote-relay");
        var devices = dashboard.GetProperty("devices").EnumerateArray().ToArray();
        // The server's own device is listed first and flagged as the current target.
        Assert.Equal("test-pc", devices[0].GetProperty("deviceId").GetString());
        Assert.True(devices[0].GetProperty("isCurrentTarget").GetBoolean());
        Assert.Contains(devices, item => item.GetProperty("deviceId").GetString() == "old-pc");

        var refused = await client.PostAsync("/api/admin/remote-relay/cleanup-device?deviceId=test-pc", null);
        // The current device cannot be cleaned up, which gives 400; old-pc can be removed and then
        // disappears from the dashboard.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var cleaned = await client.PostAsync("/api/admin/remote-relay/cleanup-device?deviceId=old-pc", null);
        Assert.Equal(HttpStatusCode.OK, cleaned.StatusCode);
        dashboard = await client.GetFromJsonAsync<JsonElement>("/api/admin/remote-relay");
        Assert.DoesNotContain(dashboard.GetProperty("devices").EnumerateArray(), item => item.GetProperty("deviceId").GetString() == "old-pc");
    }

    [Fact]
    public async Task RelayQrCarriesTheConfiguredRelayCredentials()
    {
        var client = _relay.ApiClient(_relay.Server);
        var browser = _relay.Server.CreateClient();

        // The payload JSON is read with the key, while the SVG and the manage page are read with
        // no key.
        var payload = await client.GetFromJsonAsync<JsonElement>("/api/pairing/relay/qr");
        var svg = await browser.GetStringAsync("/api/pairing/relay/qr.svg");
        var page = await browser.GetStringAsync("/api/pairing/relay/manage");

        // The payload carries the configured relay URL and pairing username.
        Assert.Equal(_relay.RelayUrl, payload.GetProperty("relayUrl").GetString());
        Assert.Equal(RelayFixture.Owner, payload.GetProperty("username").GetString());
        Assert.StartsWith("<svg", svg);
        // The manage page embeds the SVG QR as an image.
        Assert.Contains("<img src=\"/api/pairing/relay/qr.svg\"", page);
    }

    [Fact]
    public async Task SignedPairingRequestIsAnsweredAndABadSignatureRefused()
    {
        var client = _relay.Server.CreateClient();
        // Signed once. The forged request reuses this signature with a different DeviceName, so
        // only the signature check can reject it.
        var good = Sign(RelayFixture.ChannelId, "viewer-1");

        var forged = await client.PostAsJsonAsync("/api/relay/pairing-request", good with { DeviceName = "Other" });
        // Correctly signed but for channel-2, which differs from the configured channel-1.
        var wrongChannel = await client.PostAsJsonAsync("/api/relay/pairing-request", Sign("channel-2", "viewer-1"));
        // A timestamp of 1 ms after the epoch, which is refused as stale.
        var stale = await client.PostAsJsonAsync("/api/relay/pairing-request", Sign(RelayFixture.ChannelId, "viewer-1", 1));
        // The valid request is sent last, after the three refusals, so the refusals leave no
        // record the relay could hold for viewer-1.
        var accepted = await client.PostAsJsonAsync("/api/relay/pairing-request", good);

        Assert.Equal("invalid_signature", (await forged.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal("channel_mismatch", (await wrongChannel.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal("stale_request", (await stale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        // The server posted its response to the relay's pairing callback.
        var callback = await _relay.Relay.GetFromJsonAsync<JsonElement>("api/pairing/callback/viewer-1");
        Assert.True(callback.GetProperty("accepted").GetBoolean());
        // Its bearer token is the viewer's own and opens the API as that device.
        using var asViewer = new HttpRequestMessage(HttpMethod.Get, "/api/libraries");
        // The callback's bearer token is used against the server directly, not through the tunnel.
        asViewer.Headers.Authorization = new("Bearer", callback.GetProperty("bearerToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(asViewer)).StatusCode);
    }

    [Fact]
    public async Task RelayOffersAndTargetsAreEncryptedWithTheAgentToken()
    {
        var client = _relay.Server.CreateClient();

        // Both routes answer with encrypted envelopes. The offer's JSON uses PascalCase names such
        // as ChannelId, while the target uses camelCase targetUrl.
        var offer = Decrypt(await client.GetFromJsonAsync<JsonElement>("/relay/pairing-offer"));
        var target = Decrypt(await client.GetFromJsonAsync<JsonElement>("/api/system/relay-gateway-target"));
        // A signed POST for viewer-2 gets the reverse gateway, unlike the plain local GET in the
        // tunnel test, which gets the LAN gateway.
        var batch = await client.PostAsJsonAsync("/api/relay/batch-offers", Sign(RelayFixture.ChannelId, "viewer-2"));
        // A plain HttpClient with automatic redirects turned off, so the 302 and 307 answers can
        // be inspected as they are.
        var noRedirects = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = client.BaseAddress };
        var events = await noRedirects.GetAsync("/relay/events");
        var webSocket = await noRedirects.PostAsync("/relay/ws", null);

        Assert.Equal(RelayFixture.ChannelId, offer.GetProperty("ChannelId").GetString());
        Assert.False(string.IsNullOrEmpty(offer.GetProperty("PairingToken").GetString()));
        // The target is the custom domain on port 8443.
        Assert.Equal("https://relay.test:8443", target.GetProperty("targetUrl").GetString());
        var offers = await batch.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("reverse-gateway", offers.GetProperty("gateway").GetProperty("mode").GetString());
        Assert.Equal(_relay.RelayUrl, offers.GetProperty("gateway").GetProperty("baseUrl").GetString());
        // /relay/events answers 302 to the versioned control URL, and POST /relay/ws answers 307,
        // which keeps the POST method.
        Assert.Equal(HttpStatusCode.Redirect, events.StatusCode);
        Assert.Equal(_relay.RelayUrl + "/v2/control", events.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.TemporaryRedirect, webSocket.StatusCode);
    }

    [Fact]
    public async Task ARelayThatRefusesTheAgentKeyIsRecordedAsAHeartbeatError()
    {
        // A server that presents a wrong agent key and does not use Kestrel; it is disposed when
        // the test ends.
        using var factory = _relay.WithRelay("not-the-agent-key", kestrel: false);
        // Waits until the heartbeat reports an error rather than waiting for the overall status.
        var state = await _relay.WaitForStatusAsync(_relay.ApiClient(factory),
            item => item.GetProperty("heartbeat").GetProperty("status").GetString() == "error");

        Assert.Equal("error", state.GetProperty("heartbeat").GetProperty("status").GetString());
        // The recorded error must include the relay's 401 status code.
        Assert.Contains("401", state.GetProperty("heartbeat").GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task ADisabledRelayIsReportedAndItsRoutesAreClosed()
    {
        // The shared factory without relay settings.
        var client = _disabled.CreateApiClient();

        var status = await client.GetFromJsonAsync<JsonElement>("/api/remote/status");
        var dashboard = await client.GetFromJsonAsync<JsonElement>("/api/admin/remote-relay");
        var cleanup = await client.PostAsync("/api/admin/remote-relay/cleanup-device?deviceId=x", null);
        // Read with no key: the pairing offer route must answer 404 while the relay is off.
        var offer = await _disabled.CreateClient().GetAsync("/relay/pairing-offer");

        Assert.Equal("disabled", status.GetProperty("state").GetProperty("status").GetString());
        // The dashboard still answers, but carries this exact error text instead of any devices.
        Assert.Equal("Remote relay devre disi.", dashboard.GetProperty("error").GetString());
        // Cleanup is refused with 400 when the relay is off, whatever device id is given.
        Assert.Equal(HttpStatusCode.BadRequest, cleanup.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, offer.StatusCode);
    }
}
