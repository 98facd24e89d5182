/*
 * Builds, configures and runs the server's web host. It registers option sections (some validated
 * at startup), singleton services, hosted background services, JSON resolvers and three named
 * rate-limit policies, then maps the HTTP routes before running the app. The order of steps
 * matters. ConfigureServer can end startup early with an exit code. The storage-root settings file
 * is added before the host is built. In the request pipeline, rate limiting comes first, then the
 * security mapping, then authentication and authorization, then the endpoints. The routes shown
 * cover pairing, encrypted relay offers and redirects, signed relay requests, static pages for the
 * embed and WebAuthn UIs, and APK and app-update downloads.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using PersonalCloud.Server.Models;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;
using PersonalCloud.Server.Endpoints;

var builder = WebApplication.CreateBuilder(args);
// ConfigureServer yields a nullable int. Any non-null value becomes the process exit code, and no
// further services, options or routes are set up.
if (await ConfigureServer(builder, args) is int configureExitCode)
{
    return configureExitCode;
}
ConfigureSecurity(builder);
ConfigureSetup(builder);
ConfigureMedia(builder);
// This file is optional and reloads on change, and its path is relative to the content root. The
// storage-root copy is added further down, after this one, so it overrides any keys that both
// files define.
builder.Configuration.AddJsonFile("user-settings.json", true, true);
// ValidateOnStart makes host startup fail if no listed extension survives normalization, instead
// of failing on first use of the options.
builder.Services.AddOptions<SyncLibraryOptions>()
    .Bind(builder.Configuration.GetSection(SyncLibraryOptions.SectionName))
    .Validate(opts => SyncLibraryOptions.NormalizeAllowedExtensions(opts.AllowedExtensions).Length > 0,
        "AllowedExtensions must contain at least one valid file extension.")
    .ValidateOnStart();
// Exposes the bound value directly so handlers can inject SyncLibraryOptions. IOptions computes
// its value once, so this instance does not follow later reloads. Handlers that need current
// values read IConfiguration or IOptionsMonitor instead.
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<SyncLibraryOptions>>().Value);
builder.Services.AddOptions<SecurityEventLogOptions>()
    .Bind(builder.Configuration.GetSection(SecurityEventLogOptions.SectionName));
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<SecurityEventLogOptions>>().Value);
// Both validators run at startup. The second one requires ViewerSessionIdleTimeoutSeconds to be at
// least 15, so the lower clamp below is only reached by values the second check then rejects.
builder.Services.AddOptions<RemoteRelayOptions>()
    .Bind(builder.Configuration.GetSection(RemoteRelayOptions.SectionName))
    .Validate(
        opts =>
        {
            // Command lifetime is the idle timeout minus 10 seconds, clamped to between 5 and 120.
            // With an idle timeout of 60: 50, so PollTimeoutSeconds must be under 50. With 300:
            // 290, capped to 120. With 12: 2, raised to 5.
            var maxCommandLifetimeSeconds = Math.Max(5, Math.Min(120, opts.ViewerSessionIdleTimeoutSeconds - 10));
            // The comparison is strict, so a poll timeout equal to the lifetime fails validation.
            return opts.PollTimeoutSeconds < maxCommandLifetimeSeconds;
        },
        "PollTimeoutSeconds must be at least 5 seconds below the allowed relay command lifetime: min(120s, ViewerSessionIdleTimeoutSeconds - 10s).")
    .Validate(
        opts => opts.ViewerSessionIdleTimeoutSeconds - 10 >= 5,
        "ViewerSessionIdleTimeoutSeconds must be at least 15 seconds. Relay viewer presence stays alive through the browser minute heartbeat.")
    .ValidateOnStart();
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<RemoteRelayOptions>>().Value);
builder.Services.AddSingleton<MediaMetadataService>();
builder.Services.AddOptions<ProductBoundaryOptions>()
    .Bind(builder.Configuration.GetSection(ProductBoundaryOptions.SectionName));
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<ProductBoundaryOptions>>().Value);
builder.Services.AddSingleton<PairingTokenService>();
builder.Services.AddSingleton<PairingStateService>();
builder.Services.AddSingleton<PersonalCloud.Server.Services.RelayAgentState>();
builder.Services.AddSingleton<TrashService>();
builder.Services.AddSingleton<ImageEditingService>();
builder.Services.AddSingleton<VideoEditingService>();
// The hosted service is resolved from the singleton registration above, so one instance serves
// both roles. AddHostedService<VideoEditingService>() alone would construct a separate instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<VideoEditingService>());
builder.Services.AddSingleton<VideoEditingSessionService>();
builder.Services.AddSingleton<ThumbnailWarmupQueue>();
builder.Services.AddSingleton<UserSettingsService>();
builder.Services.AddSingleton<MetadataPatchService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<OfflinePlaceResolver>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<PhotoHandoffService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<FavoriteFilesService>();
builder.Services.AddSingleton<MobileBridgeService>();
builder.Services.AddSingleton<PersonalCloud.Server.Services.RemoteRelayDashboardService>();
builder.Services.AddSingleton<PersonalCloud.Server.Services.DeviceCompanionService>();
builder.Services.AddSingleton<ThumbnailCacheService>();
builder.Services.AddSingleton<SecurityEventLogService>();
builder.Services.AddSingleton<ApiAuthFailureTracker>();
builder.Services.AddSingleton<PasskeyService>();
builder.Services.AddSingleton<RemoteAccessService>();
builder.Services.AddSingleton<PairingTokenService>();
builder.Services.AddSingleton<BackupJobService>();
builder.Services.AddSingleton<AndroidAppArtifactService>();
builder.Services.AddSingleton<AppUpdateService>();
builder.Services.AddSingleton<RestoreJobService>();
builder.Services.AddSingleton<AblyRelayService>();
builder.Services.AddSingleton<AblyRealtimeClientManager>();
builder.Services.AddSingleton<PasskeyCompanionService>();
builder.Services.AddSingleton<SharingService>();
builder.Services.AddSingleton<TransferCenterService>();
builder.Services.AddSingleton<FileVersionService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<DuplicatePhotoService>();
// Registers IHttpClientFactory, which the relay pairing-request route injects.
builder.Services.AddHttpClient();
builder.Services.AddOptions<VaultOptions>().BindConfiguration(VaultOptions.SectionName);
builder.Services.AddSingleton<StoragePathService>();
builder.Services.AddSingleton<VaultService>();

builder.Services.Configure<FormOptions>(o =>
{
    // That is 53,687,091,200 bytes. It bounds only multipart form reading; the server's own
    // request-body size limit is a separate setting.
    o.MultipartBodyLengthLimit = 1024L * 1024 * 1024 * 50; // 50GB limit for large media backups
    // These two lines lift the caps on single form value length and on multipart section header
    // length to the int maximum.
    o.ValueLengthLimit = int.MaxValue;
    o.MultipartHeadersLengthLimit = int.MaxValue;
});

builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o =>
{
    // Resolvers are tried in order. Types known to the source-generated context use it; anything
    // else falls back to reflection. That fallback includes the anonymous response objects the
    // handlers below return, which a generated context cannot describe.
    o.SerializerOptions.TypeInfoResolver = System.Text.Json.Serialization.Metadata.JsonTypeInfoResolver.Combine(
        PersonalCloud.Server.Json.AppJsonSerializerContext.Default, new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver());
});

builder.Services.AddRateLimiter(limiter =>
{
    // Every policy rejects with 429 plus a small JSON body, instead of an empty response.
    limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    limiter.OnRejected = async (context, _) =>
    {
        context.HttpContext.Response.ContentType = "application/json";
        // The body is written with CancellationToken.None, so the write does not depend on the
        // token handed to the callback.
        await context.HttpContext.Response.WriteAsync("{\"error\":\"Too many requests. Please retry later.\"}", CancellationToken.None);
    };

    // One fixed window per client IP: 420 requests per minute, with up to 5 more queued
    // oldest-first until the next window. Anything beyond that gets the 429 above. Requests with
    // no remote address all share the "unknown" partition.
    limiter.AddPolicy("AuthSensitive", httpContext =>
        RateLimitPartition.GetFixedWindowLimiter(
            partitionKey: httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            factory: _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 420,
                Window = TimeSpan.FromMinutes(1),
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 5
            }));

    // Very high cap for file streaming requests (e.g., thumbnails, video seeks) to prevent UI starvation but keep DoS bounded
    limiter.AddPolicy("StreamHigh", httpContext =>
        RateLimitPartition.GetFixedWindowLimiter(
            partitionKey: httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            factory: _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 30000,
                Window = TimeSpan.FromMinutes(1),
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 100
            }));

    // Unlike the two policies above, AddFixedWindowLimiter keeps a single window that every
    // request using "Fixed" shares: 60 per minute across all clients, with 10 queued.
    limiter.AddFixedWindowLimiter("Fixed", options =>
    {
        options.PermitLimit = 60;
        options.Window = TimeSpan.FromMinutes(1);
        options.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
        options.QueueLimit = 10;
    });
});

// These startup-only instances are built directly from configuration, apart from the DI
// singletons, so the storage root and vault are ready before Build. IConfiguration is taken from a
// temporary service provider.
var storageStartup = new StoragePathService(builder.Configuration);
var vaultStartup = new VaultService(
    storageStartup,
    builder.Services.BuildServiceProvider().GetRequiredService<IConfiguration>());
string userConfigPath = Path.Combine(storageStartup.StorageRoot, "user-settings.json");
// This file is added after the content-root one, so its values win. Like the first, it is optional
// and reloads on change.
builder.Configuration.AddJsonFile(userConfigPath, true, true);
// Runs before Build, so it finishes before any hosted service starts or any request arrives.
vaultStartup.Initialize();

// Hosted services start in registration order when the host runs, after the video editing service
// registered earlier.
builder.Services.AddHostedService<AppUpdateCleanupService>();
builder.Services.AddHostedService<PersonalCloud.Server.Services.VideoTranscodingCleanupService>();
builder.Services.AddHostedService<PersonalCloud.Server.Services.SubtitleCleanupService>();
builder.Services.AddHostedService<PersonalCloud.Server.Services.CompanionEventPushService>();

var app = builder.Build();
// First middleware added here, so a rejected request never reaches the API-key checks,
// authentication or any handler.
app.UseRateLimiter();
MapSecurity(app);
// After Program.Security's API-key middleware, so every wrong key is counted and logged before roles apply.
app.UseAuthentication();
app.UseAuthorization();
MapServer(app);
MapSetup(app);
MapMedia(app);
MapFiles(app);
// Command endpoints are mapped under a shared "/api" prefix group.
app.MapGroup("/api").MapCommandEndpoints();
app.MapPublicShareEndpoints();
// Library handlers (Program.SmartMediaAndTransfers, Program.FileOperations)
// Multipart upload parts go where Program.Security's body cap lets them through: PUT /api/uploads/.../parts/...
app.MapPut("/api/uploads/{libraryId}/parts/{partNumber}", HandleMultipartUpload);
app.MapPost("/api/server/{libraryId}/move", HandleMoveFiles);
app.MapPost("/api/server/{libraryId}/delete", HandleDeleteFiles);
app.MapGet("/api/eulk/trash", HandleTrashList);
app.MapGet("/api/libraries/{libraryId}/files/versions", ListFileVersionsAsync);
app.MapPost("/api/file-versions/{versionId}/restore", RestoreFileVersionAsync);
// Smart media handlers (Program.SmartMediaAndTransfers)
app.MapGet("/api/smart-media", GetSmartMediaSnapshotAsync);
app.MapGet("/api/smart-media/search", SearchSmartMediaAsync);
app.MapPost("/api/smart-media/scan", StartSmartMediaScan);
app.MapPut("/api/smart-media/people/{personId}/name", RenameSmartPersonAsync);
app.MapPut("/api/smart-media/place-label", SetSmartPlaceLabelAsync);
// Transfer handlers (Program.SmartMediaAndTransfers)
app.MapGet("/api/transfers", ListTransfersAsync);
app.MapPost("/api/transfers", CreateTransferAsync);
app.MapPost("/api/transfers/{transferId}/chunks", AppendTransferChunkAsync);
app.MapPost("/api/transfers/{transferId}/complete", CompleteTransferAsync);
app.MapPost("/api/transfers/{transferId}/pause", PauseTransferAsync);
app.MapPost("/api/transfers/{transferId}/resume", ResumeTransferAsync);
app.MapPost("/api/transfers/{transferId}/cancel", CancelTransferAsync);
// Shared item handler (Program.SmartMediaAndTransfers)
app.MapMethods("/s/{token}/{**itemId}", [HttpMethods.Get, HttpMethods.Post], OpenSharedItemAsync);
// Reads the whole artifact into memory before responding, with the byte array sized to the stream
// length. ReadExactlyAsync throws if the stream ends early. Because the bytes are copied first,
// disposing the stream when the handler returns does not affect the response.
app.MapGet("/api/android/app/latest.apk", async (
    AndroidAppArtifactService artifacts,
    IConfiguration config,
    HttpContext context,
    CancellationToken cancellationToken) =>
{
    var artifact = await artifacts.GetLatestAsync(cancellationToken);
    if (artifact is null) return Results.NotFound(new { error = "Android app artifact not found" });

    await using var fileStream = artifact.OpenReadStream();
    var fileBytes = new byte[fileStream.Length];
    await fileStream.ReadExactlyAsync(fileBytes, cancellationToken);

    context.Response.Headers.ContentDisposition = "attachment; filename=\"PersonalCloud.apk\"";
    context.Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";
    context.Response.Headers[HeaderNames.CacheControl] = "no-store";
    // Sends the artifact's SHA-256 in a custom header alongside the file.
    context.Response.Headers["X-PersonalCloud-Android-Sha256"] = artifact.Sha256;

    return Results.File(fileBytes, "application/vnd.android.package-archive");
})
.RequireRateLimiting("StreamHigh");

// Asks the update service first. Only when it reports nothing available does the route fall back
// to the locally stored APK.
app.MapGet("/api/app-update", async (
    AppUpdateService updates,
    AndroidAppArtifactService artifacts,
    IConfiguration config,
    CancellationToken cancellationToken) =>
{
    var info = await updates.GetForRequestAsync(TransferDeviceIdentity.FromConfiguration(config), cancellationToken);
    if (!info.IsAvailable)
    {
        var artifact = await artifacts.GetLatestAsync(cancellationToken);
        // Availability, download path, hash and size come from the local artifact when one exists.
        // The hash is passed in two positions, and the service's hash and size are kept as
        // fallbacks. Version, publish time, target device, package references and message carry
        // over from the service's answer. With no artifact, IsAvailable stays false and the
        // download path is null.
        info = new AppUpdateInfo(
            artifact is not null,
            info.Version,
            artifact is not null ? "/api/android/app/latest.apk" : null,
            artifact?.Sha256 ?? info.Sha256,
            artifact?.Sha256,
            artifact?.SizeBytes ?? info.SizeBytes,
            info.PublishedAt,
            info.TargetDeviceId,
            info.PackageReferences,
            info.Message);
    }

    return Results.Ok(info);
});

app.MapPost("/api/webauthn/companion-page", async (
    HttpContext context,
    Microsoft.Extensions.Configuration.IConfiguration config,
    PasskeyCompanionService companions,
    CancellationToken cancellationToken) =>
{
    // Only local requests may render the companion page; any other caller gets 403 before anything
    // is rendered.
    if (!IsRequestLocal(context))
        return Results.Json(new { error = "unauthorized" }, statusCode: StatusCodes.Status403Forbidden);

    var origin = ResolvePublicBaseUrl(context, config);
    var (html, expiresAt) = await companions.RenderRegistrationPageAsync(origin, cancellationToken);
    return Results.Ok(new
    {
        pageUrl = $"{origin}/companion/webauthn/current",
        expiresAt = expiresAt.ToUnixTimeMilliseconds(),
        htmlLength = html.Length,
        scope = (context.Request.Scheme == Uri.UriSchemeHttp && IPAddress.TryParse(context.Request.Host.Host, out var ip)
            ? ToNetwork(ip, ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 64 : 24)
            : (IPNetwork?)null) is { } scope ? $"{scope.BaseAddress}/{scope.PrefixLength}" : "local-secure-connection"
    });
})
.RequireRateLimiting("AuthSensitive");

// The root redirects to the embed UI without caching, so the redirect is re-evaluated on each
// visit.
app.MapGet("/", () => RedirectWithoutCache("/embed/"))
    .AllowAnonymous();

// Routing ignores a trailing slash, so "/embed" and "/embed/" are one route: the slash picks redirect or page.
app.MapGet("/embed/", (HttpRequest request) => request.Path.Value?.EndsWith('/') == true
        ? CachedStaticFile("wwwroot/embed/index.html", "text/html; charset=utf-8")
        : RedirectWithoutCache("/embed/"))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

// Any path below /embed/ goes to the embed resource helper; the index page itself is served by the
// route above.
app.MapGet("/embed/{*resourcePath}", (string resourcePath) => ServeEmbedStaticResource(resourcePath))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

app.MapGet("/webauthn", () => CachedStaticFile("wwwroot/webauthn/index.html", "text/html; charset=utf-8"))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

app.MapGet("/webauthn/{*resourcePath}", (string resourcePath) => ServeWebAuthnStaticResource(resourcePath))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

app.MapGet("/webauthn-admin", () => CachedStaticFile("wwwroot/webauthn-admin/index.html", "text/html; charset=utf-8"))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

app.MapGet("/webauthn-admin/{*resourcePath}", (string resourcePath) => ServeWebAuthnAdminStaticResource(resourcePath))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

// The companion page gets a locked-down CSP: only inline scripts and styles and same-origin
// images, no network connections, no framing and no form submission. It is also served with no
// caching, nosniff and no referrer.
app.MapGet("/companion/webauthn", () => NoCacheStaticFile(
        "wwwroot/companion-webauthn/index.html",
        "text/html; charset=utf-8",
        ("Content-Security-Policy", @"default-src 'none'; base-uri 'none'; object-src 'none'; img-src 'self'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'none'; frame-ancestors 'none'; form-action 'none'"),
        ("X-Content-Type-Options", "nosniff"),
        ("Referrer-Policy", "no-referrer")))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

app.MapGet("/companion/webauthn/{*resourcePath}", (string resourcePath) => ServeWebAuthnCompanionStaticResource(resourcePath))
    .AllowAnonymous()
    .RequireRateLimiting("StreamHigh");

// Hands out an encrypted pairing offer. It returns 404 when relay is disabled or has no channel.
// Each call adds a new pairing and embeds its token.
app.MapGet("/relay/pairing-offer", async (
    IConfiguration config,
    IOptionsMonitor<RemoteRelayOptions> relayOptions,
    PairingStateService pairings,
    CancellationToken cancellationToken) =>
{
    // Bound from IConfiguration on every call, so edits to the reloadable settings files take
    // effect without a restart.
    var settings = config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();
    var options = relayOptions.CurrentValue;
    if (!options.Enabled || string.IsNullOrWhiteSpace(options.ChannelId))
    {
        return Results.NotFound();
    }

    var pairing = await pairings.AddAsync(cancellationToken);
    // The server id fills both the id and name positions, defaulting to "personal-cloud". The last
    // field is an HTTPS address on port 8443 when a custom domain is set, and an empty string
    // otherwise.
    var offer = new RelayPairingOffer(
        options.ChannelId.Trim(),
        "Personal Cloud",
        settings.ServerId ?? "personal-cloud",
        settings.ServerId ?? "personal-cloud",
        pairing.Token,
        DateTimeOffset.UtcNow,
        string.IsNullOrWhiteSpace(options.CustomDomain) ? string.Empty : $"https://{options.CustomDomain}:8443");

    var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(offer));
    // The JSON offer is encrypted with the agent token. Only ciphertext and nonce leave the
    // server, so a reader needs that token to open the offer.
    var encrypted = RelayViewerCodec.EncryptRelayResponse(options.AgentToken, payload);
    return Results.Ok(new RelayPairingOfferResponse(encrypted.CipherText, encrypted.Nonce));
})
.AllowAnonymous()
.RequireRateLimiting("AuthSensitive");

// Records a security event, then redirects to the versioned relay control URL. It returns 400 when
// none is configured.
app.MapGet("/relay/events", (IOptionsMonitor<RemoteRelayOptions> relayOptions, ILogger<AblyRelayService> logger) =>
{
    SecurityEventLogService.RecordServer(
        "relay_events_requested", 
        new {}, 
        "Requests relay connection flow via redirect", 
        clientIp: "relay-system-route", 
        deviceId: "system", 
        userAgent: "System/Relay");

    var controlUrl = relayOptions.CurrentValue.VersionedControlUrl;
    return string.IsNullOrWhiteSpace(controlUrl)
        ? Results.BadRequest(new { error = "Relay control URL is not configured" })
        : Results.Redirect(controlUrl);
})
.AllowAnonymous()
.RequireRateLimiting("StreamHigh");

app.MapPost("/relay/ws", (IOptionsMonitor<RemoteRelayOptions> relayOptions) =>
{
    SecurityEventLogService.RecordServer(
        "relay_ws_opcode_requested", 
        new {}, 
        "Requests relay WebSocket opcode via redirect (307) to preserve upgrade headers", 
        clientIp: "relay-system-route", 
        deviceId: "system", 
        userAgent: "System/Relay");

    var controlUrl = relayOptions.CurrentValue.VersionedControlUrl;
    return string.IsNullOrWhiteSpace(controlUrl)
        ? Results.BadRequest(new { error = "Relay control URL is not configured" })
        : Results.Redirect(controlUrl, permanent: false, preserveMethod: true);
})
.AllowAnonymous()
.RequireRateLimiting("StreamHigh");

app.MapPost("/api/pairing/claim-token", (
    PairingClaimRequest request,
    HttpContext context,
    IConfiguration config,
    PersonalCloud.Server.Services.PairingTokenService tokenService,
    PairingStateService pairings,
    SecurityEventLogService securityEvents) =>
{
    var settings = config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();

    // Nothing is registered or issued unless TryConsume accepts the token. Failures go through the
    // delayed failure response helper.
    if (!tokenService.TryConsume(request.Token))
        return RecordPairingClaimFailureWithDelay("invalid_pairing_token", context, securityEvents);

    var normalizedDeviceId = GetCompanionDeviceId(context, "claim-token");
    // A blank or missing name falls back to the User-Agent header, which may itself be empty.
    var normalizedDeviceName = string.IsNullOrWhiteSpace(request.DeviceName)
        ? context.Request.Headers.UserAgent.ToString()
        : request.DeviceName.Trim();

    // Token lifetime comes from the current PairingTokenLifetime setting. The device is registered
    // with the caller's remote IP when one is known.
    var bearerToken = tokenService.CreateToken(normalizedDeviceId, settings.PairingTokenLifetime);
    var device = pairings.Register(
        config.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions(),
        normalizedDeviceId,
        normalizedDeviceName,
        request.Platform,
        context.Connection.RemoteIpAddress?.ToString());
    securityEvents.Record(
        "pairing_token_claimed",
        outcome: "success",
        status: StatusCodes.Status200OK,
        targetType: "device",
        targetId: device.DeviceId,
        context: context,
        metadata: new
        {
            deviceName = SecurityEventLogService.SanitizeDetail(device.DeviceName),
            tokenExpiresAt = tokenService.GetTokenExpiration(bearerToken)
        });

    return Results.Ok(new
    {
        bearerToken,
        tokenExpiresAt = tokenService.GetTokenExpiration(bearerToken)
    });
})
.RequireRateLimiting("AuthSensitive");

app.MapGet("/api/pairing/current-challenge", (
    HttpContext context,
    IConfiguration config,
    PairingStateService pairings) =>
{
    var settings = config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();
    // Reuses the current pairing or creates one with the configured lifetime. The QR-only route
    // below calls the same method, so both routes see the same token while it lasts.
    var pairing = pairings.CurrentOrCreate(settings.PairingTokenLifetime);
    var details = pairing.ToDetails(context.Request);

    return Results.Ok(new
    {
        pairingToken = details.Token,
        pairingExpiresAt = new DateTimeOffset(details.ExpiresAtUtc).ToUnixTimeMilliseconds(),
        pairingQrPngBase64 = details.QrCodePngBase64,
        pairingManualPayload = details.ManualPayload
    });
})
.RequireRateLimiting("AuthSensitive");

app.MapPut("/api/pairing/devices/{id}/name", (
    string id,
    RenamePairedDeviceRequest request,
    PairingStateService pairings,
    IConfiguration config,
    SecurityEventLogService securityEvents) =>
{
    // Whitespace-only names become empty after trimming and are rejected as missing, with 400.
    var normalizedName = request.DeviceName?.Trim();
    if (string.IsNullOrWhiteSpace(normalizedName))
    {
        return Results.BadRequest(new { error = "DeviceName is required" });
    }

    var options = config.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // Unknown ids and a successful call that still yields no device both return 404.
    if (!pairings.Rename(options, id, normalizedName, out var updated) || updated is null)
    {
        return Results.NotFound(new { error = "paired device not found" });
    }

    return Results.Ok(new
    {
        deviceId = updated.DeviceId,
        deviceName = updated.DisplayName,
        firstPairedAt = updated.PairedAtUtc.ToUniversalTime().ToString("O"),
        lastSeenAt = updated.LastSeenUtc.ToUniversalTime().ToString("O")
    });
}).RequireRateLimiting("AuthSensitive");

app.MapGet("/api/pairing/current-qr", (
    HttpContext context,
    IConfiguration config,
    PairingStateService pairings) =>
{
    var settings = config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();
    var details = pairings.CurrentOrCreate(settings.PairingTokenLifetime).ToDetails(context.Request);
    return Results.Json(new
    {
        pairingUrl = "data:image/png;base64," + details.QrCodePngBase64
    });
})
.RequireRateLimiting("AuthSensitive");

app.MapGet("/api/system/relay-gateway-target", (
    HttpContext context,
    IConfiguration config,
    IOptionsMonitor<RemoteRelayOptions> relayOptions) =>
{
    var options = relayOptions.CurrentValue;
    // All four relay settings must be present; otherwise the route answers 404 without revealing
    // which is missing.
    if (!options.Enabled || string.IsNullOrWhiteSpace(options.CustomDomain) || string.IsNullOrWhiteSpace(options.ChannelId) || string.IsNullOrWhiteSpace(options.AgentToken))
    {
        return Results.NotFound();
    }

    var settings = ResolveUploadPolicySettings(config);
    // The target address is the custom domain on port 8443. Like the pairing offer, it is
    // encrypted with the agent token before it is returned.
    var target = new { serverId = settings.ServerId ?? "personal-cloud", targetUrl = $"https://{options.CustomDomain}:8443" };
    var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(target));
    var encrypted = RelayViewerCodec.EncryptRelayResponse(options.AgentToken, payload);
    return Results.Ok(new { cipherText = encrypted.CipherText, nonce = encrypted.Nonce });
}).RequireRateLimiting("StreamHigh");

app.MapPost("/api/relay/pairing-request", async (
    RelayPairingRequest request,
    IConfiguration config,
    IOptionsMonitor<RemoteRelayOptions> relayOptions,
    IHttpClientFactory httpClientFactory,
    PersonalCloud.Server.Services.PairingTokenService tokenService,
    CancellationToken cancellationToken) =>
{
    var options = relayOptions.CurrentValue;
    if (!options.Enabled || string.IsNullOrWhiteSpace(options.ChannelId))
    {
        return Results.NotFound();
    }

    var settings = config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();

    // The signed payload is checked against the configured channel id. On failure the error code
    // is logged when a relay logger is set and returned with 401, and no token is created.
    if (!RelayPairingRequestVerifier.TryVerify(request, options.ChannelId, out var signedPayload, out var errorCode))
    {
        var logger = Program.RelayLogger;
        if (logger is not null)
        {
            logger.LogWarning("[relay] Pairing request signature verification failed: {ErrorCode}", errorCode);
        }
        return Results.Json(
            new { success = false, error = errorCode },
            statusCode: StatusCodes.Status401Unauthorized
        );
    }

    var relayLogger = Program.RelayLogger;
    if (relayLogger is not null)
    {
        relayLogger.LogInformation("[relay] Received pairing registration from viewer device {DeviceId} ({DeviceName})", signedPayload.DeviceId, signedPayload.DeviceName);
    }
    SecurityEventLogService.RecordServer(
        "pairing_registration_received",
        new
        {
            deviceId = signedPayload.DeviceId,
            deviceName = signedPayload.DeviceName,
            pairingId = "anonymous",
            appVersion = signedPayload.AppVersion,
            platform = "remote-viewer"
        },
        "Processed relayed mobile app pairing registration",
        clientIp: "relay-server",
        deviceId: signedPayload.DeviceId,
        deviceName: signedPayload.DeviceName);

    // This token has a fixed 30-minute lifetime, unlike the configurable lifetime used by the
    // local claim route. The queued completion command expires after the same span.
    var bearerToken = tokenService.CreateToken(signedPayload.DeviceId, TimeSpan.FromMinutes(30));

    // Queuing the completion command and the outbox entry comes before the callback. If either
    // throws, the route returns 500 without calling back and without returning the token.
    try
    {
        var basePath = AppPaths.GetPreferred(nameof(Endpoint)).OperationsLog.RootDirectory;
        QueuePairingCompletionCommand(
            options.ChannelId.Trim(),
            signedPayload.DeviceId,
            signedPayload.DeviceName,
            bearerToken,
            DateTimeOffset.UtcNow.AddMinutes(30));
        PersonalCloud.Server.Services.RemoteOutboxService.Enqueue(basePath, "pairing-response", bearerToken, request.ProofToken);
    }
    catch (Exception ex)
    {
        relayLogger?.LogWarning(ex, "[relay] Pairing completion for {DeviceId} could not be queued", signedPayload.DeviceId);
        return Results.Json(new { success = false, error = "pairing_completion_failed" }, statusCode: StatusCodes.Status500InternalServerError);
    }

    // The callback goes to the configured pairing callback URL with a fresh nonce and the issued
    // token. The route waits for it before replying.
    await SendPairingResponseAsync(
        options.PairingCallbackUrl,
        new RelayPairingResponse(
            CreateNonce(),
            signedPayload.DeviceId,
            signedPayload.DeviceName,
            true,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            settings.ServerId ?? "personal-cloud",
            bearerToken
        ),
        cancellationToken);

    return Results.Ok(new
    {
        success = true,
        deviceId = signedPayload.DeviceId,
        deviceName = signedPayload.DeviceName,
        serverId = settings.ServerId ?? "personal-cloud",
        bearerToken,
        batchOffersSupported = true
    });
});

app.MapGet("/api/relay/batch-offers", (
    IConfiguration config,
    HttpContext context,
    SyncLibraryOptions syncOptions,
    MobileBridgeService mobileBridge) =>
{
    // Proxies only when HttpContext.Items holds boolean true under "isLocal". Any other caller
    // gets a stub naming the reverse-gateway mode.
    if (context.Items.TryGetValue("isLocal", out var isLocalVal) && isLocalVal is true)
    {
        return RelayHttpProxy(config, context, syncOptions, mobileBridge);
    }
    return Results.Json(new
    {
        gateway = new { mode = "reverse-gateway" }
    });
});

app.MapPost("/api/relay/batch-offers", async (
    BatchOffersRequest request,
    IConfiguration config,
    IOptionsMonitor<RemoteRelayOptions> relayOptions,
    SyncLibraryOptions syncOptions,
    HttpContext context,
    MobileBridgeService mobileBridge,
    CancellationToken cancellationToken) =>
{
    var options = relayOptions.CurrentValue;
    if (!options.Enabled || string.IsNullOrWhiteSpace(options.ChannelId))
    {
        return Results.NotFound();
    }

    // Uses the same signature check as the pairing request, with the same 401 handling.
    if (!RelayPairingRequestVerifier.TryVerify(request, options.ChannelId, out var signedPayload, out var errorCode))
    {
        var logger = Program.RelayLogger;
        if (logger is not null)
        {
            logger.LogWarning("[relay] Batch offers signature verification failed: {ErrorCode}", errorCode);
        }
        return Results.Json(
            new { success = false, error = errorCode },
            statusCode: StatusCodes.Status401Unauthorized
        );
    }
    var relayLogger = Program.RelayLogger;
    if (relayLogger is not null)
    {
        relayLogger.LogInformation("[relay] Received pairing registration from viewer device {DeviceId} ({DeviceName})", signedPayload.DeviceId, signedPayload.DeviceName);
    }
    SecurityEventLogService.RecordServer(
        "batch_offers_received_from_relay",
        new
        {
            deviceId = signedPayload.DeviceId,
            deviceName = signedPayload.DeviceName,
            proofTokenLength = request.ProofToken?.Length ?? 0
        },
        "Processed signed remote batch offers request",
        clientIp: "relay-server",
        deviceId: signedPayload.DeviceId,
        deviceName: signedPayload.DeviceName);

    // The resolved gateway is replaced whenever the request's own URL parses as absolute. The
    // replacement takes the scheme, host and port of the relay control URL, or of the request when
    // the control URL does not parse; paths are dropped.
    var gateway = await ResolveGatewayAsync(context, syncOptions, TimeSpan.FromMinutes(30), cancellationToken);
    var requestBase = context.Request.GetEncodedUrl();
    if (Uri.TryCreate(requestBase, UriKind.Absolute, out var parsedBase))
    {
        var controlUrl = relayOptions.CurrentValue.VersionedControlUrl;
        var remoteBase = Uri.TryCreate(controlUrl, UriKind.Absolute, out var parsedControl) 
            ? parsedControl.GetLeftPart(UriPartial.Authority) 
            : parsedBase.GetLeftPart(UriPartial.Authority);
            
        gateway = new MobileGateway("reverse-gateway", remoteBase, "relay", null);
    }
    
    // Offers are created for this device's identity, using the configured backup token lifetime.
    var offers = await mobileBridge.CreateOffersAsync(gateway, TransferDeviceIdentity.FromConfiguration(config), syncOptions.BackupTokenLifetime, cancellationToken);
    return Results.Ok(offers);
}).RequireRateLimiting("StreamHigh");

// The tray-aware run method's result becomes the process exit code.
return await app.RunWithPairingTrayAsync(args);

// Returns the network that contains the address by clearing every bit past the prefix, byte by
// byte.
static IPNetwork ToNetwork(IPAddress address, int prefixLength)
{
    var bytes = address.GetAddressBytes();
    for (var i = 0; i < bytes.Length; i++)
    {
        // Bits kept in byte i are the prefix minus 8i, clamped to 0 through 8. For /24: 8, 8, 8,
        // then 0. For /20, the third byte keeps 4.
        var keptBits = Math.Clamp(prefixLength - i * 8, 0, 8);
        bytes[i] &= (byte)(0xFF << (8 - keptBits));
    }
    return new IPNetwork(new IPAddress(bytes), prefixLength);
}

public partial class Program
{
}
