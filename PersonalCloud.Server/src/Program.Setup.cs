/*
 * Registers the server's services and maps its pairing, setup and health endpoints. ConfigureSetup
 * runs on the builder: it sets UTF-8 console encoding, raises upload limits, configures logging,
 * binds the "PersonalCloud" and "RemoteRelay" sections, and registers singletons that share one
 * absolute storage root. MapSetup runs on the built app and maps the routes. The two /pair pages
 * are gated by IsPrivateAccessAllowed and issue a fresh pairing ticket per request. The relay
 * endpoints build QR payloads from RemoteRelayOptions through PairingQrBuilder, and the JSON
 * routes report pairing and relay state. Handlers re-read configuration on every request, and
 * relay settings come from IOptionsMonitor.CurrentValue, so reloaded values apply without a
 * restart.
 */
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

public partial class Program
{
    /// <summary>
    /// Registers services and host settings on the builder. It must run before builder.Build(),
    /// because the service collection is read-only afterwards. Singletons that need the storage
    /// root get it through factory lambdas that capture the storageRoot computed below.
    /// </summary>
    static void ConfigureSetup(WebApplicationBuilder builder)
    {
        BootstrapLaunch.TryWriteBrowserLaunchFile();

        // Uses a UTF8Encoding with encoderShouldEmitUTF8Identifier false, so console output is not
        // prefixed with a byte-order mark. Input and output are both set so the console reads and
        // writes text in the same encoding.
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Console.InputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // Two separate caps limit uploads, and both are raised to 1024 * 1024 * 1024 =
        // 1,073,741,824 bytes (1 GiB). FormOptions limits the multipart form body, and Kestrel's
        // MaxRequestBodySize limits any request body. Raising only one of them leaves the lower
        // one in force.
        builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 1024L * 1024 * 1024);
        builder.Services.Configure<KestrelServerOptions>(o => { o.Limits.MaxRequestBodySize = 1024L * 1024 * 1024; });
        // SingleLine keeps each log entry on one console line. The timestamp format gives 24-hour
        // hours, minutes and seconds, followed by a space that separates it from the message.
        builder.Logging.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        });

        // Get returns null when the section is absent. In that case a default-constructed options
        // object is used, so the code below never sees a null options instance.
        var personalCloudOptions = builder.Configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
                                  ?? new PersonalCloudOptions();
        // RemoteRelayOptions goes through the options system rather than a one-time bind. This is
        // what lets the endpoints below read it through IOptionsMonitor and pick up configuration
        // reloads.
        builder.Services.Configure<RemoteRelayOptions>(builder.Configuration.GetSection("RemoteRelay"));
        // GetFullPath resolves a relative StorageRoot against the process's current working
        // directory once, at startup. Every service built with storageRoot therefore shares the
        // same absolute path, even if the working directory changes later.
        var storageRoot = Path.GetFullPath(personalCloudOptions.StorageRoot);

        // Registers the instance bound at startup. Services that inject PersonalCloudOptions see
        // these startup values, while the endpoints in MapSetup bind the section again on each
        // request.
        builder.Services.AddSingleton(personalCloudOptions);
        builder.Services.AddSingleton<PairingStateService>();
        builder.Services.AddSingleton<PairingTokenService>();
        builder.Services.AddSingleton<RelayAgentState>();
        // Registers IHttpClientFactory, which both the MediaScanner factory below and the relay
        // provision endpoint resolve.
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<VaultService>();
        // The concrete type is registered once, and the interface registration on the next line
        // forwards to it. Both therefore resolve the same singleton; registering the interface
        // with its own implementation type would create a second, separate instance.
        builder.Services.AddSingleton<PlaySessionStore>(sp => new PlaySessionStore(storageRoot));
        builder.Services.AddSingleton<IPlaySessionStore>(sp => sp.GetRequiredService<PlaySessionStore>());
        // Same forwarding pattern as PlaySessionStore. The scanner receives the shared absolute
        // storage root and the HTTP client factory.
        builder.Services.AddSingleton<MediaScanner>(sp => new MediaScanner(storageRoot, sp.GetRequiredService<IHttpClientFactory>()));
        builder.Services.AddSingleton<IMediaScanner>(sp => sp.GetRequiredService<MediaScanner>());
        builder.Services.AddSingleton<IMediaProcessor, MediaProcessor>();
        // The factory lambda runs only when StorageInspector is first resolved, after the
        // container is built. That is why LibraryOptionsValidator can be registered on a later
        // line and still be available here.
        builder.Services.AddSingleton<StorageInspector>(sp => new StorageInspector(
            storageRoot,
            sp.GetRequiredService<LibraryOptionsValidator>(),
            sp.GetRequiredService<VaultService>()));
        builder.Services.AddSingleton<LibraryOptionsValidator>();

    }

    /// <summary>
    /// Maps the pairing, setup, status and health routes on the built application. Route handlers
    /// take their dependencies as lambda parameters, which minimal APIs fill from DI, the
    /// HttpContext or the request body.
    /// </summary>
    static void MapSetup(WebApplication app)
    {

        // Returns the local pairing QR as an SVG image. The caller is checked first, so a rejected
        // request gets a 403 before any ticket is issued.
        app.MapGet("/pair", (HttpContext context, IConfiguration configuration, PairingTokenService pairingTokens) =>
        {
            if (!IsPrivateAccessAllowed(context.Request))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Every successful GET issues a new ticket. The token and its expiry go into the SVG,
            // so a reloaded image carries a different token.
            var ticket = pairingTokens.Issue();
            var svg = BuildPairingSvg(context, configuration, ticket.Token, ticket.ExpiresAtUtc);
            return Results.Content(svg, "image/svg+xml; charset=utf-8");
        });

        // Serves an HTML page for local pairing. The page's image points at /api/pairing/qr with a
        // freshly issued ticket, and its script polls /api/pairing/status every 2000 ms. Once
        // status reports paired with a device, the script shows the device details and sends the
        // browser to "/" 1600 ms later. The redirected flag ensures only one redirect timer is
        // ever scheduled.
        app.MapGet("/pair/relay", (HttpContext context, IConfiguration configuration, PairingTokenService pairingTokens) =>
        {
            if (!IsPrivateAccessAllowed(context.Request))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Binds the section again on each request, so PublicBaseUrl and DeviceName edits in
            // reloaded configuration show up on the next page load.
            var personalCloudOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            // A non-blank PublicBaseUrl wins, with any trailing slashes trimmed. Otherwise the URL
            // is rebuilt from the request's scheme and Host header, so it reflects the address the
            // browser actually used.
            var baseUrl = !string.IsNullOrWhiteSpace(personalCloudOptions.PublicBaseUrl)
                ? personalCloudOptions.PublicBaseUrl.TrimEnd('/')
                : $"{context.Request.Scheme}://{context.Request.Host.Value}".TrimEnd('/');
            // Both values are interpolated into HTML, so they are HTML-encoded first; characters
            // such as < or & in a device name cannot break the markup. A null DeviceName falls
            // back to a fixed name.
            var escapedBaseUrl = HtmlEncoder.Default.Encode(baseUrl);
            var escapedDeviceName = HtmlEncoder.Default.Encode(personalCloudOptions.DeviceName ?? "PersonalCloud");
            var ticket = pairingTokens.Issue();
            // EscapeDataString percent-encodes the token, so any reserved characters in it reach
            // /api/pairing/qr as one query value.
            var qrEndpoint = "/api/pairing/qr?ticket=" + Uri.EscapeDataString(ticket.Token);
            // With a $$ raw string, only doubled braces interpolate. The single braces in the CSS
            // rules and the JavaScript, including the backtick ${...} template, stay literal text.
            var html = $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>PersonalCloud Pairing</title>
  <style>
    :root {
      color-scheme: light;
      --bg1: #f4efe5;
      --bg2: #e8eef8;
      --ink: #1f2b3a;
      --muted: #5c6a7a;
      --card: rgba(255,255,255,0.88);
      --line: rgba(31,43,58,0.10);
      --accent: #1f6ed4;
    }
    * { box-sizing: border-box; }
    body {
      margin: 0;
      min-height: 100vh;
      font-family: "Segoe UI", system-ui, sans-serif;
      color: var(--ink);
      background: linear-gradient(135deg, var(--bg1), var(--bg2));
      display: grid;
      place-items: center;
      padding: 24px;
    }
    .card {
      width: min(100%, 760px);
      background: var(--card);
      border: 1px solid var(--line);
      border-radius: 28px;
      padding: 28px;
      box-shadow: 0 24px 80px rgba(31,43,58,0.14);
    }
    .eyebrow {
      margin: 0 0 10px;
      color: var(--accent);
      font-weight: 700;
      letter-spacing: .02em;
    }
    h1 {
      margin: 0 0 12px;
      font-size: clamp(28px, 4vw, 44px);
      line-height: 1.05;
    }
    p {
      margin: 0 0 18px;
      color: var(--muted);
      font-size: 18px;
      line-height: 1.5;
    }
    .layout {
      display: grid;
      gap: 24px;
      grid-template-columns: minmax(240px, 320px) 1fr;
      align-items: center;
    }
    .qr {
      background: white;
      border-radius: 24px;
      padding: 18px;
      display: grid;
      place-items: center;
      border: 1px solid var(--line);
    }
    .qr img {
      width: 100%;
      height: auto;
      display: block;
    }
    .qr svg {
      width: 100%;
      max-width: 284px;
      height: auto;
      display: block;
    }
    .info {
      display: grid;
      gap: 12px;
    }
    .item {
      background: rgba(255,255,255,0.7);
      border: 1px solid var(--line);
      border-radius: 20px;
      padding: 14px 16px;
    }
    .status {
      border-radius: 20px;
      padding: 14px 16px;
      border: 1px solid var(--line);
      background: rgba(255,255,255,0.78);
    }
    .status.ok {
      background: rgba(221, 247, 229, 0.95);
      border-color: rgba(39, 132, 71, 0.22);
    }
    .status-action {
      margin-top: 12px;
      display: none;
    }
    .status-action a {
      display: inline-flex;
      align-items: center;
      justify-content: center;
      padding: 12px 16px;
      border-radius: 14px;
      background: var(--accent);
      color: white;
      text-decoration: none;
      font-weight: 700;
    }
    .label {
      font-size: 12px;
      text-transform: uppercase;
      letter-spacing: .08em;
      color: var(--muted);
      margin-bottom: 6px;
    }
    code {
      font-family: Consolas, monospace;
      font-size: 15px;
      word-break: break-all;
    }
    ol {
      margin: 0;
      padding-left: 18px;
      color: var(--muted);
      line-height: 1.7;
    }
    @media (max-width: 720px) {
      .layout { grid-template-columns: 1fr; }
    }
  </style>
</head>
<body>
  <main class="card">
    <p class="eyebrow">PersonalCloud Pairing</p>
    <h1>Telefonundan QR kodu tara</h1>
    <p>Android uygulamayi ilk kez actiginda bu QR kodu okut. Kod iki dakika gecerlidir ve yalnizca bir kez kullanilabilir.</p>
    <section class="layout">
      <div class="qr">
        <img src="{{qrEndpoint}}" alt="PersonalCloud pairing QR code">
      </div>
      <div class="info">
        <div class="status" id="pair-status">
          <div class="label">Durum</div>
          <strong id="pair-title">Eslesme bekleniyor</strong>
          <p id="pair-copy" style="margin:8px 0 0;font-size:15px;">QR okutulduktan sonra bu sayfa otomatik guncellenecek.</p>
          <div class="status-action" id="pair-action">
            <a href="/">Dosyalari yonet</a>
          </div>
        </div>
        <div class="item">
          <div class="label">Cihaz</div>
          <code>{{escapedDeviceName}}</code>
        </div>
        <div class="item">
          <div class="label">Sunucu adresi</div>
          <code>{{escapedBaseUrl}}</code>
        </div>
        <div class="item">
          <div class="label">Kullanim</div>
          <ol>
            <li>Telefon ve bilgisayar ayni Wi-Fi aginda olsun.</li>
            <li>Android uygulamada QR tarama ekranini ac.</li>
            <li>Kodu okut ve otomatik baglan.</li>
          </ol>
        </div>
      </div>
    </section>
  </main>
  <script>
    const statusCard = document.getElementById('pair-status');
    const statusTitle = document.getElementById('pair-title');
    const statusCopy = document.getElementById('pair-copy');
    const statusAction = document.getElementById('pair-action');
    let redirected = false;

    async function refreshPairStatus() {
      try {
        const response = await fetch('/api/pairing/status', { cache: 'no-store' });
        const data = await response.json();
        if (data.paired && data.device) {
          statusCard.classList.add('ok');
          statusTitle.textContent = 'Cihaz eslesti';
          statusCopy.textContent = `${data.device.deviceName} (${data.device.platform}) ${new Date(data.device.pairedAtUtc).toLocaleString()} tarihinde baglandi.`;
          statusAction.style.display = 'block';
          if (!redirected) {
            redirected = true;
            setTimeout(() => { window.location.href = '/'; }, 1600);
          }
        } else {
          statusCard.classList.remove('ok');
          statusTitle.textContent = 'Eslesme bekleniyor';
          statusCopy.textContent = 'QR okutulduktan sonra bu sayfa otomatik guncellenecek.';
          statusAction.style.display = 'none';
        }
      } catch {
        statusCard.classList.remove('ok');
        statusTitle.textContent = 'Durum alinamadi';
        statusCopy.textContent = 'Sunucuya tekrar ulasildiginda sayfa kendini guncelleyecek.';
        statusAction.style.display = 'none';
      }
    }

    refreshPairStatus();
    setInterval(refreshPairStatus, 2000);
  </script>
</body>
</html>
""";

            // The explicit charset matches the page's meta tag, so browsers decode the page as
            // UTF-8.
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Returns the relay pairing payload as JSON text. PairingQrBuilder returns null when the
        // options lack what the payload needs; that case becomes a 400 with an error object
        // instead of an empty payload.
        app.MapGet("/api/pairing/relay/qr", (IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
        {
            var relayOptions = relayOptionsMonitor.CurrentValue;
            var payload = PairingQrBuilder.BuildRelayPairingPayload(relayOptions);
            if (payload is null)
            {
                return Results.BadRequest(new { error = "Relay QR icin relay url, kullanici, sifre ve device id ayarlanmis olmali." });
            }

            return Results.Content(payload, "application/json; charset=utf-8");
        });

        // Same payload check as the JSON route, but rendered as a QR code in SVG. The manage
        // page's image points here whenever the configured options already yield a payload.
        app.MapGet("/api/pairing/relay/qr.svg", (IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
        {
            var relayOptions = relayOptionsMonitor.CurrentValue;
            var payload = PairingQrBuilder.BuildRelayPairingPayload(relayOptions);
            if (payload is null)
            {
                return Results.BadRequest(new { error = "Relay QR icin relay url, kullanici, sifre ve device id ayarlanmis olmali." });
            }

            var svg = PairingQrBuilder.CreateQrSvg(payload);
            return Results.Content(svg, "image/svg+xml; charset=utf-8");
        });

        // Asks the relay to create or verify a user for this device, then returns the credentials
        // and a QR built from them. The relay must be enabled and have a URL, agent key and device
        // ID; otherwise the handler answers 400 without any outgoing call.
        app.MapPost("/api/pairing/relay/provision", async (RelayPairingProvisionRequest request, IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor, IHttpClientFactory httpClientFactory, CancellationToken cancellationToken) =>
        {
            var relayOptions = relayOptionsMonitor.CurrentValue;
            if (!relayOptions.Enabled ||
                string.IsNullOrWhiteSpace(relayOptions.RelayUrl) ||
                string.IsNullOrWhiteSpace(relayOptions.AgentKey) ||
                string.IsNullOrWhiteSpace(relayOptions.DeviceId))
            {
                return Results.BadRequest(new { error = "Relay ilk kurulum icin RemoteRelay RelayUrl, AgentKey ve DeviceId hazir olmali." });
            }

            var autoGenerate = request.AutoGenerate;
            // The page's script sends empty strings for username and password in auto-generate
            // mode. Those checks apply only when the caller supplies its own credentials.
            if (!autoGenerate && string.IsNullOrWhiteSpace(request.Username))
            {
                return Results.BadRequest(new { error = "Kendi kullanici adini dogrulamak icin kullanici adi gerekli. Bos birakmak istiyorsan 'Bana otomatik ata' butonunu kullan." });
            }

            if (!autoGenerate && string.IsNullOrWhiteSpace(request.Password))
            {
                return Results.BadRequest(new { error = "Kendi sifreni dogrulamak icin sifre gerekli. Bos birakmak istiyorsan 'Bana otomatik ata' butonunu kullan." });
            }

            // In auto-generate mode, username and password are sent as null. The username is
            // trimmed but the password is sent exactly as typed, so spaces around it are kept. The
            // device ID is always trimmed.
            var remoteRequest = new
            {
                username = autoGenerate ? null : request.Username?.Trim(),
                password = autoGenerate ? null : request.Password,
                deviceId = relayOptions.DeviceId.Trim()
            };

            // The client comes from IHttpClientFactory. Its BaseAddress and default header are set
            // on this instance only, so they do not leak into other clients the factory creates.
            using var client = httpClientFactory.CreateClient();
            // The base address always ends in a slash, so the relative "api/auth/provision" is
            // appended to it. For a RelayUrl ending in "/base", the request goes to
            // ".../base/api/auth/provision"; without the slash, "base" would be replaced.
            client.BaseAddress = new Uri(relayOptions.RelayUrl.TrimEnd('/') + "/");
            // The agent key travels as a header on this request only. It is not part of the JSON
            // body.
            client.DefaultRequestHeaders.Add("X-Agent-Key", relayOptions.AgentKey);

            // PostAsJsonAsync serializes the anonymous object with web JSON defaults. Its
            // lowercase property names are therefore sent as written.
            using var response = await client.PostAsJsonAsync("api/auth/provision", remoteRequest, cancellationToken);
            // The body is read before the status check, so a failed response can still supply the
            // relay's own error text.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Uses the relay's error message when TryReadRelayError finds one, otherwise a
                // message with the numeric status. The relay's status code is passed straight
                // through, so a 409 from the relay reaches the browser as a 409.
                var relayError = TryReadRelayError(responseBody) ?? $"Relay kullanici dogrulamasi basarisiz: HTTP {(int)response.StatusCode}.";
                return Results.Json(new { error = relayError }, statusCode: (int)response.StatusCode);
            }

            // Web defaults make property matching case-insensitive, so camelCase fields in the
            // relay's response bind to the RelayProvisionResult properties.
            var provision = System.Text.Json.JsonSerializer.Deserialize<RelayProvisionResult>(
                responseBody,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            // A missing body or a blank username or password counts as a failed provision. No QR
            // is built from partial credentials.
            if (provision is null || string.IsNullOrWhiteSpace(provision.Username) || string.IsNullOrWhiteSpace(provision.Password))
            {
                return Results.BadRequest(new { error = "Relay kullanici dogrulama cevabi eksik." });
            }

            // Builds a separate options instance carrying the relay's returned credentials and
            // copies the rest from the current options. The monitored configuration is left
            // unchanged, so the configured-QR routes keep reading the configured PairingUsername
            // and PairingPassword.
            var runtimeOptions = new RemoteRelayOptions
            {
                Enabled = relayOptions.Enabled,
                RelayUrl = relayOptions.RelayUrl,
                AgentKey = relayOptions.AgentKey,
                DeviceId = relayOptions.DeviceId,
                PairingUsername = provision.Username,
                PairingPassword = provision.Password,
                HeartbeatSeconds = relayOptions.HeartbeatSeconds
            };

            // The payload builder can still return null here, for example if the copied RelayUrl
            // or DeviceId does not satisfy it. That case is reported as its own 400.
            var payload = PairingQrBuilder.BuildRelayPairingPayload(runtimeOptions);
            if (payload is null)
            {
                return Results.BadRequest(new { error = "Relay pairing payload hazirlanamadi." });
            }

            // The manage page script inserts qrSvg straight into the page and copies username,
            // password, relayUrl and deviceId into its fields. It reads created to choose its
            // success message.
            return Results.Ok(new
            {
                relayUrl = relayOptions.RelayUrl,
                deviceId = relayOptions.DeviceId,
                username = provision.Username,
                password = provision.Password,
                created = provision.Created,
                generatedUsername = provision.GeneratedUsername,
                generatedPassword = provision.GeneratedPassword,
                deviceClaimed = provision.DeviceClaimed,
                qrPayload = payload,
                qrSvg = PairingQrBuilder.CreateQrSvg(payload)
            });
        });

        // Serves the relay management page with the configured relay values and a QR area. The
        // page's script can replace that area with a newly provisioned QR without reloading.
        app.MapGet("/api/pairing/relay/manage", (IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
        {
            var relayOptions = relayOptionsMonitor.CurrentValue;
            var payload = PairingQrBuilder.BuildRelayPairingPayload(relayOptions);
            // Each value is coalesced to an empty string and then HTML-encoded. Unset options
            // therefore render as blank code elements and never become markup.
            var escapedRelayUrl = HtmlEncoder.Default.Encode(relayOptions.RelayUrl ?? string.Empty);
            var escapedRelayUsername = HtmlEncoder.Default.Encode(relayOptions.PairingUsername ?? string.Empty);
            var escapedRelayPassword = HtmlEncoder.Default.Encode(relayOptions.PairingPassword ?? string.Empty);
            var escapedDeviceId = HtmlEncoder.Default.Encode(relayOptions.DeviceId ?? string.Empty);
            // These are plain raw strings, not interpolated ones, and they go into the page
            // unencoded through {{qrBlock}}. Both variants carry id="dynamicQr", which the script
            // depends on to swap in warnings or a new SVG.
            var qrBlock = payload is null
                ? """
<div id="dynamicQr" class="status warn">
  <div class="label">Durum</div>
  <strong>Relay QR hazir degil</strong>
  <p style="margin:8px 0 0;font-size:15px;">Asagidan kendi kullanici bilgini dogrula veya otomatik benzersiz bilgi olustur.</p>
</div>
"""
                : """
<div id="dynamicQr" class="qr">
  <img src="/api/pairing/relay/qr.svg" alt="PhoneToPC relay pairing QR code">
</div>
""";
            // The script repeats the server's checks before posting: in custom mode it requires a
            // trimmed username and a non-empty password. It disables both buttons while a request
            // is pending and re-enables them in finally, whatever the outcome. Error messages are
            // written with textContent, so relay error text is shown as text and not parsed as
            // HTML.
            var html = $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>PhoneToPC Relay Pairing</title>
  <style>
    :root {
      color-scheme: light;
      --bg1: #f4efe5;
      --bg2: #e8eef8;
      --ink: #1f2b3a;
      --muted: #5c6a7a;
      --card: rgba(255,255,255,0.88);
      --line: rgba(31,43,58,0.10);
      --accent: #1f6ed4;
      --warn: #8a5a00;
      --warnBg: rgba(255, 243, 214, 0.96);
      --ok: #1b6a38;
      --okBg: rgba(228, 247, 232, 0.96);
    }
    * { box-sizing: border-box; }
    body {
      margin: 0;
      min-height: 100vh;
      font-family: "Segoe UI", system-ui, sans-serif;
      color: var(--ink);
      background: linear-gradient(135deg, var(--bg1), var(--bg2));
      display: grid;
      place-items: center;
      padding: 24px;
    }
    .card {
      width: min(100%, 860px);
      background: var(--card);
      border: 1px solid var(--line);
      border-radius: 28px;
      padding: 28px;
      box-shadow: 0 24px 80px rgba(31,43,58,0.14);
    }
    .eyebrow {
      margin: 0 0 10px;
      color: var(--accent);
      font-weight: 700;
      letter-spacing: .02em;
    }
    h1 {
      margin: 0 0 12px;
      font-size: clamp(28px, 4vw, 44px);
      line-height: 1.05;
    }
    p {
      margin: 0 0 18px;
      color: var(--muted);
      font-size: 18px;
      line-height: 1.5;
    }
    .layout {
      display: grid;
      gap: 24px;
      grid-template-columns: minmax(240px, 320px) 1fr;
      align-items: center;
    }
    .qr {
      background: white;
      border-radius: 24px;
      padding: 18px;
      display: grid;
      place-items: center;
      border: 1px solid var(--line);
    }
    .qr img {
      width: 100%;
      height: auto;
      display: block;
    }
    .qr svg {
      width: 100%;
      max-width: 284px;
      height: auto;
      display: block;
    }
    .info {
      display: grid;
      gap: 12px;
    }
    .item, .status {
      background: rgba(255,255,255,0.7);
      border: 1px solid var(--line);
      border-radius: 20px;
      padding: 14px 16px;
    }
    .status.warn {
      background: var(--warnBg);
      border-color: rgba(138, 90, 0, 0.18);
    }
    .status.ok {
      background: var(--okBg);
      border-color: rgba(27, 106, 56, 0.18);
    }
    .label {
      font-size: 12px;
      text-transform: uppercase;
      letter-spacing: .08em;
      color: var(--muted);
      margin-bottom: 6px;
    }
    code {
      font-family: Consolas, monospace;
      font-size: 15px;
      word-break: break-all;
    }
    .quick-setup {
      display: grid;
      gap: 10px;
      margin-top: 6px;
    }
    .field {
      display: grid;
      gap: 6px;
    }
    input {
      width: 100%;
      border: 1px solid var(--line);
      border-radius: 14px;
      padding: 11px 12px;
      font: inherit;
      color: var(--ink);
      background: rgba(255,255,255,0.86);
    }
    .actions {
      display: grid;
      gap: 10px;
      grid-template-columns: 1fr 1fr;
    }
    button {
      border: 0;
      border-radius: 16px;
      padding: 12px 14px;
      font: inherit;
      font-weight: 700;
      color: white;
      background: var(--accent);
      cursor: pointer;
    }
    button.secondary {
      color: var(--ink);
      background: rgba(31,43,58,0.09);
    }
    button:disabled {
      cursor: wait;
      opacity: 0.68;
    }
    ol {
      margin: 0;
      padding-left: 18px;
      color: var(--muted);
      line-height: 1.7;
    }
    .hint {
      color: var(--warn);
      font-size: 14px;
      line-height: 1.55;
    }
    @media (max-width: 720px) {
      .layout { grid-template-columns: 1fr; }
    }
  </style>
</head>
<body>
  <main class="card">
    <p class="eyebrow">PhoneToPC Remote Pairing</p>
    <h1>Telefonda tek QR tarat</h1>
    <p>Bu QR, relay adresi, kullanici, sifre ve secili cihaz kimligini tek seferde Android uygulamasina aktarir.</p>
    <section class="layout">
      {{qrBlock}}
      <div class="info">
        <div class="item">
          <div class="label">Relay adresi</div>
          <code id="relayUrlValue">{{escapedRelayUrl}}</code>
        </div>
        <div class="item">
          <div class="label">Relay kullanici</div>
          <code id="relayUsernameValue">{{escapedRelayUsername}}</code>
        </div>
        <div class="item">
          <div class="label">Relay sifre</div>
          <code id="relayPasswordValue">{{escapedRelayPassword}}</code>
        </div>
        <div class="item">
          <div class="label">Cihaz ID</div>
          <code id="relayDeviceValue">{{escapedDeviceId}}</code>
        </div>
        <div class="item">
          <div class="label">1 dakikada ilk kurulum</div>
          <div class="quick-setup">
            <div class="field">
              <label for="setupUsername">Kullanici adi (istege bagli)</label>
              <input id="setupUsername" autocomplete="username" placeholder="ornek: deniz-phone">
            </div>
            <div class="field">
              <label for="setupPassword">Sifre (istege bagli, min 15 karakter)</label>
              <input id="setupPassword" autocomplete="new-password" type="password" placeholder="Bos birakirsan otomatik atanir">
            </div>
            <div class="actions">
              <button id="customProvisionButton" type="button">Dogrula ve QR hazirla</button>
              <button id="autoProvisionButton" class="secondary" type="button">Bana otomatik ata</button>
            </div>
            <p id="provisionStatus" class="hint">Wi-Fi veya mobil data icin ayni QR yeterli. Telefon uygulamasinda QR tara.</p>
          </div>
        </div>
        <div class="item">
          <div class="label">Kullanim</div>
          <ol>
            <li>PC tarafinda bu sayfayi ac.</li>
            <li>Telefonda Sync sekmesinde QR tara butonuna bas.</li>
            <li>Bu kodu okut, alanlar otomatik dolsun.</li>
          </ol>
          <p class="hint">Bu sayfa relay sifresini acik gosterir. Yalnizca kendi cihazlarinda acik birak.</p>
        </div>
      </div>
    </section>
  </main>
  <script>
    const dynamicQr = document.getElementById('dynamicQr');
    const statusText = document.getElementById('provisionStatus');
    const customButton = document.getElementById('customProvisionButton');
    const autoButton = document.getElementById('autoProvisionButton');
    const usernameInput = document.getElementById('setupUsername');
    const passwordInput = document.getElementById('setupPassword');
    const usernameValue = document.getElementById('relayUsernameValue');
    const passwordValue = document.getElementById('relayPasswordValue');
    const relayUrlValue = document.getElementById('relayUrlValue');
    const deviceValue = document.getElementById('relayDeviceValue');

    function showProvisionWarning(message) {
      dynamicQr.className = 'status warn';
      dynamicQr.innerHTML = '<div class="label">Durum</div><strong>Bilgi gerekli</strong><p style="margin:8px 0 0;font-size:15px;"></p>';
      dynamicQr.querySelector('p').textContent = message;
      statusText.textContent = message;
    }

    async function provision(autoGenerate) {
      if (!autoGenerate) {
        if (!usernameInput.value.trim()) {
          showProvisionWarning("Kendi kullanici adini dogrulamak icin kullanici adi gir veya 'Bana otomatik ata' butonunu kullan.");
          usernameInput.focus();
          return;
        }
        if (!passwordInput.value) {
          showProvisionWarning("Kendi sifreni dogrulamak icin sifre gir veya 'Bana otomatik ata' butonunu kullan.");
          passwordInput.focus();
          return;
        }
      }

      customButton.disabled = true;
      autoButton.disabled = true;
      statusText.textContent = autoGenerate
        ? 'Benzersiz relay kullanicisi olusturuluyor...'
        : 'Relay kullanici bilgileri dogrulaniyor...';

      try {
        const response = await fetch('/api/pairing/relay/provision', {
          method: 'POST',
          headers: { 'Content-Type': 'application/json' },
          body: JSON.stringify({
            autoGenerate,
            username: autoGenerate ? '' : usernameInput.value,
            password: autoGenerate ? '' : passwordInput.value
          })
        });
        const data = await response.json();
        if (!response.ok) {
          throw new Error(data.error || `HTTP ${response.status}`);
        }

        dynamicQr.className = 'qr';
        dynamicQr.innerHTML = data.qrSvg;
        usernameValue.textContent = data.username || '';
        passwordValue.textContent = data.password || '';
        relayUrlValue.textContent = data.relayUrl || '';
        deviceValue.textContent = data.deviceId || '';
        statusText.textContent = data.created
          ? 'Hazir. Bu QR dogrulanmis yeni relay kullanicisini telefona aktarir.'
          : 'Hazir. Bu kullanici relay tarafindan dogrulandi; QR taranabilir.';
      } catch (error) {
        dynamicQr.className = 'status warn';
        dynamicQr.innerHTML = '<div class="label">Durum</div><strong>QR hazirlanamadi</strong><p style="margin:8px 0 0;font-size:15px;"></p>';
        dynamicQr.querySelector('p').textContent = error.message || 'Bilinmeyen hata';
        statusText.textContent = error.message || 'Relay dogrulamasi basarisiz.';
      } finally {
        customButton.disabled = false;
        autoButton.disabled = false;
      }
    }

    customButton.addEventListener('click', () => provision(false));
    autoButton.addEventListener('click', () => provision(true));
  </script>
</body>
</html>
""";

            // Same charset as the other HTML responses.
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Reports local pairing and relay state as JSON. The /pair/relay page polls this route and
        // reads paired together with device.deviceName, device.platform and device.pairedAtUtc.
        // baseUrl is derived exactly as on that page: a trimmed PublicBaseUrl if set, otherwise
        // the request's scheme and host.
        app.MapGet("/api/pairing/status", (HttpContext context, IConfiguration configuration, PairingStateService pairingState, RelayAgentState relayState, IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
        {
            var personalCloudOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            var relayOptions = relayOptionsMonitor.CurrentValue;
            var baseUrl = !string.IsNullOrWhiteSpace(personalCloudOptions.PublicBaseUrl)
                ? personalCloudOptions.PublicBaseUrl.TrimEnd('/')
                : $"{context.Request.Scheme}://{context.Request.Host.Value}".TrimEnd('/');
            return Results.Ok(new
            {
                deviceName = personalCloudOptions.DeviceName,
                baseUrl,
                pairingPage = "/pair",
                relayManagePage = "/api/pairing/relay/manage",
                serverHome = "/",
                paired = pairingState.GetCurrent(personalCloudOptions) is not null,
                device = pairingState.GetCurrent(personalCloudOptions),
                devices = pairingState.List(personalCloudOptions),
                relayEnabled = relayOptions.Enabled,
                relayUrl = relayOptions.RelayUrl,
                relayDeviceId = relayOptions.DeviceId,
                relayQrReady = PairingQrBuilder.BuildRelayPairingPayload(relayOptions) is not null,
                relayAgent = relayState.Snapshot()
            });
        });

        // The setup wizard's data: /api/pairing/status under the names SetupPageBuilder's script reads.
        app.MapGet("/setup/status", (HttpContext context, IConfiguration configuration, PairingStateService pairingState, RelayAgentState relayState, IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
        {
            // Binds the section again and reads the current relay options per request, like
            // /api/pairing/status.
            var personalCloudOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            var relayOptions = relayOptionsMonitor.CurrentValue;
            // The current device is read once here, so localPaired and pairedDevice in the
            // response always describe the same lookup.
            var device = pairingState.GetCurrent(personalCloudOptions);
            return Results.Ok(new
            {
                deviceName = personalCloudOptions.DeviceName,
                localBaseUrl = ResolvePublicBaseUrl(context, configuration),
                relayDeviceId = relayOptions.DeviceId,
                localPaired = device is not null,
                pairedDevice = device,
                pairedDevices = pairingState.List(personalCloudOptions),
                relayEnabled = relayOptions.Enabled,
                relayPairingReady = PairingQrBuilder.BuildRelayPairingPayload(relayOptions) is not null,
                relayState = relayState.Snapshot()
            });
        });

        // The setup wizard revokes a device with DELETE and the X-Api-Key header.
        app.MapDelete("/api/pairing/devices/{deviceId}", RevokePairedDevice);

        // Serves the setup wizard page produced by SetupPageBuilder. The page's script reads
        // /setup/status and revokes devices through the DELETE route mapped above.
        app.MapGet("/remote/setup", () =>
        {
            var setupHtml = SetupPageBuilder.CreateSetupHtml();
            return Results.Content(setupHtml, "text/html; charset=utf-8");
        });

        // Reports a summary of configuration. Both sections are bound directly from IConfiguration
        // on each request, so this route reflects reloaded values without going through the
        // options monitor.
        app.MapGet("/health", (IConfiguration configuration) =>
        {
            var personalCloudOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            var relayOptions = configuration.GetSection("RemoteRelay").Get<RemoteRelayOptions>() ?? new RemoteRelayOptions();

            return Results.Ok(new
            {
                deviceName = personalCloudOptions.DeviceName,
                storageRoot = personalCloudOptions.StorageRoot,
                publicBaseUrl = personalCloudOptions.PublicBaseUrl,
                libraries = personalCloudOptions.Libraries.Count,
                relayEnabled = relayOptions.Enabled,
                relayUrl = relayOptions.RelayUrl
            });
        });

    }

    // Pairing pages answer the same callers as the pairing QR gate: this machine and the private
    // LAN, or anyone when AllowPairingFromPublicNetworks is on.
    static bool IsPrivateAccessAllowed(HttpRequest request)
    {
        // The options are bound from request services on every call. A change to
        // AllowPairingFromPublicNetworks in reloaded configuration therefore applies to the next
        // request. A missing section yields default options.
        var options = request.HttpContext.RequestServices.GetRequiredService<IConfiguration>()
            .GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        // With the flag on, the network check is skipped entirely. Otherwise the result is
        // whatever IsLocalNetworkRequest decides for this request.
        return options.AllowPairingFromPublicNetworks || IsLocalNetworkRequest(request);
    }
}
