/*
 * Sets up the server's request security in two stages. ConfigureSecurity runs on the builder and
 * registers CORS, JSON options, the upload form limit, the singleton services and two per-IP
 * token-bucket rate-limit policies. MapSecurity runs on the built app and resolves those services,
 * so it has to be called after ConfigureSecurity. It installs middleware that runs in order:
 * response headers, request-body caps, the pairing network gate, then API key authentication with
 * cross-site, lockout, bearer-token and revoked-device checks, all ahead of CORS and the
 * controllers. The static helpers at the end sort request paths and methods for those steps.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using PersonalCloud.Server;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;

public partial class Program
{
/// <summary>
/// Runs before the app exists, so it binds PersonalCloud options once from configuration. The
/// storage directory and the multipart limit use that startup snapshot. The rate-limit policies
/// reread the live options on every request.
/// </summary>
static void ConfigureSecurity(WebApplicationBuilder builder)
{
// Falls back to default options when the PersonalCloud section is missing, so StorageRoot and
// MaxUploadSizeBytes always have a value to use below.
var initialOptions = builder.Configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
// Creates the storage root at startup; CreateDirectory leaves an existing directory as it is.
Directory.CreateDirectory(initialOptions.StorageRoot);

builder.Services.AddCors(options =>
{
    // Each request origin is checked by LocalCorsPolicy.IsAllowed, and once it passes, any header
    // and method is allowed. MapSecurity applies this policy by its name in UseCors.
    options.AddPolicy("local-device", policy =>
    {
        policy.AllowAnyHeader()
            .AllowAnyMethod()
            .SetIsOriginAllowed(LocalCorsPolicy.IsAllowed);
    });
});

builder.Services.AddControllers()
    .AddJsonOptions(options =>
    {
        // Enums are read and written as their names, output property names are camelCase, and
        // incoming JSON matches properties regardless of case.
        options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
        options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    });
builder.Services.Configure<FormOptions>(options =>
{
    // The closure captures the startup snapshot, so a later change to MaxUploadSizeBytes does not
    // reach this form limit until the process restarts.
    options.MultipartBodyLengthLimit = initialOptions.MaxUploadSizeBytes;
});
builder.Services.AddHttpContextAccessor();
// Each service is a singleton, so one instance serves every request and any state it keeps lasts
// for the life of the process.
builder.Services.AddSingleton<ApiAuthFailureTracker>();
builder.Services.AddSingleton<MobileBridgeService>();
builder.Services.AddSingleton<NetworkSecurityInfoService>();
builder.Services.AddSingleton<OfflineDownloadLinkService>();
builder.Services.AddSingleton<P2pTunnelRelayService>();
builder.Services.AddSingleton<P2pDeviceIdentityService>();
builder.Services.AddSingleton<P2pPairingTokenService>();
builder.Services.AddSingleton<P2pKeyExchangeService>();
builder.Services.AddSingleton<P2pRouteSealService>();
builder.Services.AddSingleton<P2pRouteSessionService>();
builder.Services.AddSingleton<P2pBrowserFileRequestTransportSecurityService>();
builder.Services.AddSingleton<PairingStateService>();
builder.Services.AddSingleton<PairingTokenService>();
// Pairs phones through POST /api/srtgf (Program.Media).
builder.Services.AddSingleton<PairingService>();
builder.Services.AddSingleton<SecurityEventLogService>();
builder.Services.AddSingleton<VirtualFolderMappingService>();
builder.Services.AddSingleton<TransferCenterService>();
builder.Services.AddSingleton<TransferReceiptService>();
// Interface registrations let consumers ask for IMediaEditService, IStorageService or
// IMediaProcessingService and receive the local implementations.
builder.Services.AddSingleton<IMediaEditService, MediaEditService>();
builder.Services.AddSingleton<IStorageService, LocalStorageService>();
builder.Services.AddSingleton<FileEmbeddingService>();
builder.Services.AddSingleton<FileTextExtractionService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<IMediaProcessingService, MediaProcessingService>();
builder.Services.AddSingleton<SmartMediaIndexService>();
builder.Services.AddSingleton<P2pBrowserFileRequestCoordinatorService>();
// The hosted service is started and stopped by the host along with the app.
builder.Services.AddHostedService<FileMetadataBackfillService>();
builder.Services.AddRateLimiter(options =>
{
    // Applies to both policies below: a rejected request gets 429, Retry-After of 10 seconds and a
    // JSON error body.
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = async (context, cancellationToken) =>
    {
        context.HttpContext.Response.Headers.RetryAfter = "10";
        await context.HttpContext.Response.WriteAsJsonAsync(new { error = "Too many requests. Please retry shortly." }, cancellationToken);
    };
    options.AddPolicy("api-write", context =>
    {
        // Options are read per request through the monitor, so turning EnableRateLimiting on or
        // off takes effect without a restart. Partitions are keyed by remote IP, the unlimited ones
        // apart, since a partition keeps the limiter it was first given.
        var cloudOptions = context.RequestServices.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue;
        if (!cloudOptions.EnableRateLimiting)
        {
            return RateLimitPartition.GetNoLimiter("unlimited:" + LocalPartitionKey(context));
        }

        // The bucket size and the per-minute refill both use ApiWriteRateLimitPerMinute, raised to
        // at least 30. A configured 10 gives 30 tokens per minute, and 120 gives 120. Up to 10
        // further requests wait in the queue, oldest first, before rejection starts.
        return RateLimitPartition.GetTokenBucketLimiter(LocalPartitionKey(context), _ => new TokenBucketRateLimiterOptions
        {
            TokenLimit = Math.Max(30, cloudOptions.ApiWriteRateLimitPerMinute),
            TokensPerPeriod = Math.Max(30, cloudOptions.ApiWriteRateLimitPerMinute),
            ReplenishmentPeriod = TimeSpan.FromMinutes(1),
            AutoReplenishment = true,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = 10
        });
    });
    // Built the same way as api-write, with a floor of 60 tokens and a queue of 4. A route uses it
    // only by naming it in RequireRateLimiting.
    options.AddPolicy("api-upload", context =>
    {
        var cloudOptions = context.RequestServices.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue;
        if (!cloudOptions.EnableRateLimiting)
        {
            return RateLimitPartition.GetNoLimiter("unlimited:" + LocalPartitionKey(context));
        }

        // For example, UploadRateLimitPerMinute of 0 or 45 yields 60 tokens per minute, and 200
        // yields 200.
        return RateLimitPartition.GetTokenBucketLimiter(LocalPartitionKey(context), _ => new TokenBucketRateLimiterOptions
        {
            TokenLimit = Math.Max(60, cloudOptions.UploadRateLimitPerMinute),
            TokensPerPeriod = Math.Max(60, cloudOptions.UploadRateLimitPerMinute),
            ReplenishmentPeriod = TimeSpan.FromMinutes(1),
            AutoReplenishment = true,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = 4
        });
    });
});

}

/// <summary>
/// The app.Use calls below run in the order they are registered and before CORS and the
/// controllers. A step that writes a response and returns stops the request there, so later checks
/// and controllers never see it.
/// </summary>
static void MapSecurity(WebApplication app)
{
var apiAuthFailures = app.Services.GetRequiredService<ApiAuthFailureTracker>();
var offlineDownloadLinks = app.Services.GetRequiredService<OfflineDownloadLinkService>();
var storage = app.Services.GetRequiredService<IStorageService>();
var pairingState = app.Services.GetRequiredService<PairingStateService>();
var pairingTokens = app.Services.GetRequiredService<PairingTokenService>();
var securityEvents = app.Services.GetRequiredService<SecurityEventLogService>();
// Reads the live StorageRoot, which may differ from the startup value, and makes sure that
// directory exists too.
Directory.CreateDirectory(app.Services.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue.StorageRoot);
// The callback runs once, after the server has started listening, when app.Urls holds the bound
// addresses.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var options = app.Services.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue;
    // When app.Urls is empty, the single fallback entry is built from Host and Port in options.
    var urls = string.Join(", ", app.Urls.DefaultIfEmpty($"http://{options.Host}:{options.Port}"));
    static string DisplayBind(string bindHost)
    {
        var value = string.IsNullOrWhiteSpace(bindHost) ? "127.0.0.1" : bindHost.Trim();
        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return "127.0.0.1";
        }

        return value.Contains(':', StringComparison.Ordinal) && !value.StartsWith('[') ? $"[{value}]" : value;
    }

    static string Accessible(string bindHost, string hostHeader)
    {
        var value = string.IsNullOrWhiteSpace(bindHost) ? "127.0.0.1" : bindHost.Trim();
        // Brackets are removed before comparing, so [::] counts as the wildcard :: and [::1]
        // parses as loopback.
        var normalized = value.Trim('[', ']');
        var wildcard = normalized is "0.0.0.0" or "::";
        var loopback = normalized.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                       IPAddress.TryParse(normalized, out var ip) && System.Net.IPAddress.IsLoopback(ip);
        if (!wildcard && !loopback)
        {
            return "dogrudan bind adresi ile";
        }

        var type = loopback ? "loopback" : "wildcard";
        var hosts = string.IsNullOrWhiteSpace(hostHeader)
            ? []
            : hostHeader.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var hasCustom = hosts.Any(item =>
        {
            var host = item.Trim('[', ']');
            return !host.Equals(normalized, StringComparison.OrdinalIgnoreCase) &&
                   !IPAddress.TryParse(host, out var parsed) &&
                   !host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
        });
        return hasCustom ? $"{type} bind adresi + host header allowlist ile" : $"{type} bind adresindan inen dogrudan requestlerle";
    }

    // Overwrites server-url.txt under the live storage root on each start with the URLs, bind
    // host, normalized access mode and reachability, one per line.
    File.WriteAllText(Path.Combine(options.StorageRoot, "server-url.txt"), urls + Environment.NewLine + "BindHost: " + DisplayBind(options.Host) + Environment.NewLine + "AccessMode: " + AdminAccessPolicy.Normalize(options.AccessMode) + Environment.NewLine + "AccessibleFrom: " + Accessible(options.Host, options.HostHeader) + Environment.NewLine);
    Console.WriteLine($"PhoneToPC server running at {urls}");
    Console.WriteLine("API key: " + options.ApiKey);
});

// Sets the security headers before calling next so they are present on every response, including
// those that later middleware writes and ends early. TryAdd keeps a value already present, and
// handlers further on can still replace these.
app.Use(async (context, next) =>
{
    context.Response.Headers.TryAdd("X-Content-Type-Options", "nosniff");
    context.Response.Headers.TryAdd("Referrer-Policy", "no-referrer");
    context.Response.Headers.TryAdd("X-Frame-Options", "DENY");
    context.Response.Headers.TryAdd("Cross-Origin-Resource-Policy", "same-origin");
    context.Response.Headers.TryAdd("Cross-Origin-Opener-Policy", "same-origin");
    context.Response.Headers.TryAdd("X-Permitted-Cross-Domain-Policies", "none");
    // Resources load only from this origin, except inline scripts and styles and blob: or data:
    // images. Plugins, other base URIs, off-site form targets and any framing of the page are
    // blocked.
    context.Response.Headers.TryAdd(
        "Content-Security-Policy",
        "default-src 'self'; " +
        "script-src 'self' 'unsafe-inline'; " +
        "style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' blob: data:; " +
        "connect-src 'self'; " +
        "object-src 'none'; " +
        "base-uri 'self'; " +
        "form-action 'self'; " +
        "frame-ancestors 'none'");
    context.Response.Headers.TryAdd(
        "Permissions-Policy",
        "camera=(), microphone=(), geolocation=(), payment=(), usb=(), serial=(), browsing-topics=()");
    // API and pairing responses get no-store headers so that keys, tickets and device data in them
    // are not kept by browsers or proxies.
    if (context.Request.Path.StartsWithSegments("/pair") || context.Request.Path.StartsWithSegments("/api"))
    {
        ApplyNoStoreHeaders(context);
    }

    await next();
});
// Caps request bodies. The mobile inventory upload gets its own 32 MB limit, other API writes get
// 1 MB, and the exempt uploads go straight on.
app.Use(async (context, next) =>
{
    if (HttpMethods.IsPost(context.Request.Method) &&
        context.Request.Path.Equals("/api/mobile-bridge/inventory", StringComparison.OrdinalIgnoreCase))
    {
        // Raises the server's body limit for this route only, and only while the feature is still
        // writable; it becomes read-only once reading of the body has started.
        var bodyFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodyFeature is { IsReadOnly: false })
        {
            bodyFeature.MaxRequestBodySize = 32 * 1024 * 1024;
        }

        // A declared Content-Length over 32 MB is refused at once with 413. A body without a
        // declared length is held by the feature limit set above, when it could be set.
        if (context.Request.ContentLength > 32 * 1024 * 1024)
        {
            context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            await context.Response.WriteAsJsonAsync(new { error = "Mobile inventory exceeds the 32 MB limit." });
            return;
        }

        await next();
        return;
    }

    // Non-write methods, multipart or batch upload part PUTs and the file bodies of the other routes
    // bypass the 1 MB cap. Those uploads are bounded by the form limit or their own chunk limit instead.
    if (!IsApiWriteRequest(context.Request) || IsUploadMultipartPut(context.Request) || IsFileBodyWrite(context.Request))
    {
        await next();
        return;
    }

    // Any other POST, PUT, DELETE or PATCH gets a 1 MB limit. A POST declaring 2,000,000 bytes is
    // answered 413 here and never reaches a controller.
    var bodySizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
    if (bodySizeFeature is { IsReadOnly: false })
    {
        bodySizeFeature.MaxRequestBodySize = 1024 * 1024;
    }

    if (context.Request.ContentLength > 1024 * 1024)
    {
        context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
        await context.Response.WriteAsJsonAsync(new { error = "Request body is too large for this API endpoint." });
        return;
    }

    await next();
});
app.Use(async (context, next) =>
{
    // Callers on this machine or the LAN are local (GET /api/relay/batch-offers reads it); a request
    // that the relay tunnel forwards over loopback is a remote one.
    context.Items["isLocal"] = IsLocalNetworkRequest(context.Request) && !context.Request.Headers.ContainsKey(RelayTunnelClient.TunnelHeader);

    // Only /api/pairing/qr and the relay pairing page are gated here. The other pairing endpoints go
    // through the API key middleware, which lets those in IsApiKeyExemptRoute past.
    if (!IsPairingRoute(context.Request))
    {
        await next();
        return;
    }

    // Options are rebuilt from IConfiguration on each pairing request, so this check uses the
    // configuration values current at that moment.
    var configuration = context.RequestServices.GetRequiredService<IConfiguration>();
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();

    // Public pairing must be switched on, or the request must come from localhost or a private
    // LAN; anything else gets a 403 JSON error.
    if (currentOptions.AllowPairingFromPublicNetworks || IsLocalNetworkRequest(context.Request))
    {
        await next();
        return;
    }

    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    await context.Response.WriteAsJsonAsync(new
    {
        error = "Pairing is only available from localhost or a private LAN by default."
    });
});

// Only /api paths are authenticated here; the admin page and other non-API paths pass through
// untouched.
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/api"))
    {
        await next();
        return;
    }

    // StartsWithSegments matches whole segments, so /api/health and everything under it, such as
    // /api/health/ping, stay open, while a path like /api/healthx does not.
    if (context.Request.Path.StartsWithSegments("/api/health"))
    {
        await next();
        return;
    }

    // Offline download file fetches skip the key so a shared link can be opened directly.
    if (IsOfflineDownloadPublicRoute(context.Request))
    {
        await next();
        return;
    }

    // Routes that authenticate their caller another way (pairing ticket or token, relay signature
    // or agent token) or must be reached before pairing (discovery, the pairing QR and status).
    if (IsApiKeyExemptRoute(context.Request))
    {
        await next();
        return;
    }

    var configuration = context.RequestServices.GetRequiredService<IConfiguration>();
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var apiAuthFailures = context.RequestServices.GetRequiredService<ApiAuthFailureTracker>();
    var securityEvents = context.RequestServices.GetRequiredService<SecurityEventLogService>();
    // This client key is used both for the lockout counters and as the remote address in the
    // logged security events.
    var clientKey = ApiAuthFailureTracker.BuildClientKey(context);

    // The cross-site check comes before the lockout and key checks. A cross-site write is refused
    // with 403 even when it carries a valid key, and it does not count toward the lockout.
    if (IsApiWriteRequest(context.Request) && IsCrossSiteApiWriteRequest(context.Request, out var crossSiteReason))
    {
        securityEvents.Append(
            currentOptions,
            "warning",
            "csrf.blocked",
            "Cross-site API yazma istegi engellendi",
            $"{context.Request.Method} {context.Request.Path} istegi engellendi. Neden: {crossSiteReason}.",
            context.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            clientKey);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error = "Cross-site API write blocked." });
        return;
    }

    // A locked-out client is refused with 429 before its key is read. Retry-After is the remaining
    // lockout rounded up to whole seconds, at least 1, so 12.3 seconds becomes 13.
    if (apiAuthFailures.IsLockedOut(clientKey, currentOptions, out var retryAfter))
    {
        securityEvents.Append(currentOptions, "warning", "auth.lockout", "API erisimi gecici kilitlendi", $"IP {clientKey} cok fazla hatali API key denemesi yapti.", null, clientKey);
        context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        context.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds)).ToString();
        await context.Response.WriteAsJsonAsync(new
        {
            error = "Too many unauthorized attempts. Try again later."
        });
        return;
    }

    var providedKey = context.Request.Headers["X-Api-Key"].ToString();
    var queryApiKey = context.Request.Query["apiKey"].ToString();

    // A key in the query string is refused while AllowApiKeyInQuery is off. It counts as an auth
    // failure only when no header key was sent, so a client sending both is refused without
    // raising its failure count.
    if (!string.IsNullOrWhiteSpace(queryApiKey) && !currentOptions.AllowApiKeyInQuery)
    {
        if (string.IsNullOrWhiteSpace(providedKey))
        {
            apiAuthFailures.RecordFailure(clientKey, currentOptions);
        }

        securityEvents.Append(
            currentOptions,
            "warning",
            "auth.query_key_blocked",
            "URL icindeki API anahtari reddedildi",
            $"{context.Request.Method} {context.Request.Path} API key query parametresiyle geldi. X-Api-Key header kullanilmali.",
            context.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            clientKey);
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "API key in URL is disabled. Use the X-Api-Key header." });
        return;
    }

    // When query keys are allowed, the header still wins; the query value is used only when the
    // header is empty.
    if (string.IsNullOrWhiteSpace(providedKey) && currentOptions.AllowApiKeyInQuery)
    {
        providedKey = queryApiKey;
    }

    // A phone paired through claim-token sends its bearer token in place of the key and acts as the
    // device that the token was issued to.
    var bearerDeviceId = context.RequestServices.GetRequiredService<PairingTokenService>().GetBearerDeviceId(context.Request);
    if (bearerDeviceId is not null)
    {
        // Overwrites any client id the caller sent, so the revoked-device check and the last-seen
        // record below see the token's device and not a claimed one.
        context.Request.Headers["X-PhoneToPC-Client-Id"] = bearerDeviceId;
    }
    else if (!ApiAuthFailureTracker.IsValidApiKey(currentOptions.ApiKey, providedKey))
    {
        apiAuthFailures.RecordFailure(clientKey, currentOptions);
        securityEvents.Append(currentOptions, "warning", "auth.failure", "Hatali API anahtari", $"{context.Request.Method} {context.Request.Path} icin gecersiz API key denendi.", null, clientKey);
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "Unauthorized" });
        return;
    }

    // This runs only after a valid key or token. The tracker clears state on success, not on rejected
    // requests.
    apiAuthFailures.RecordSuccess(clientKey);

    var pairingState = context.RequestServices.GetRequiredService<PairingStateService>();
    // Revocation is checked after authentication, so a revoked device that still holds a valid key
    // is refused with 403, and the matched device is returned in the body.
    if (pairingState.IsRevokedClient(context.Request, currentOptions, out var revokedDevice))
    {
        securityEvents.Append(currentOptions, "warning", "device.blocked", "Iptal edilmis cihaz engellendi", $"{revokedDevice?.DeviceName ?? "Bilinmeyen cihaz"} tekrar erismeye calisti.", revokedDevice?.DeviceId, clientKey);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error = "Device access revoked", device = revokedDevice });
        return;
    }

    // Only requests that pass every check above update the device's seen record.
    pairingState.RecordSeenFromRequest(context.Request, currentOptions);
    await next();
});

// CORS and the controllers come after the custom middleware, so controller actions only run for
// requests that passed the key checks. Every controller endpoint is also bound to the api-write
// rate-limit policy.
app.UseCors("local-device");
app.MapControllers().RequireRateLimiting("api-write");

// Open without a key, so clients can probe the server before they are paired.
app.MapGet("/api/health", () => Results.Ok(new
{
    app = "PersonalCloud.Server",
    status = "running",
    health = "/api/health",
    admin = "/"
}));

app.MapGet("/api/health/ping", () => Results.Ok(new
{
    status = "ok",
    utc = DateTimeOffset.UtcNow
}));

app.MapGet("/api/pairing/info", (HttpContext context, IConfiguration configuration) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var baseUrl = !string.IsNullOrWhiteSpace(currentOptions.PublicBaseUrl)
        ? currentOptions.PublicBaseUrl.TrimEnd('/')
        : $"{context.Request.Scheme}://{context.Request.Host.Value}".TrimEnd('/');

    return Results.Ok(new
    {
        service = "personalcloud-pairing",
        protocol = 2,
        baseUrl,
        deviceName = currentOptions.DeviceName,
        protectsApiKey = true
    });
});

// Exempt from the key check. A valid ticket is exchanged for the configured API key, and the
// calling device is registered as trusted.
app.MapPost("/api/pairing/claim", (
    PairingClaimRequest request,
    HttpContext context,
    IConfiguration configuration,
    PairingTokenService pairingTokens,
    PairingStateService pairingState,
    SecurityEventLogService securityEvents) =>
{
    // Input is checked before TryConsume, so a request missing the device name does not use up the
    // ticket.
    if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.DeviceName))
    {
        return Results.BadRequest(new { error = "Pairing token and device name are required." });
    }

    // A ticket works only once; an unknown, expired or already used ticket gets 400 here.
    if (!pairingTokens.TryConsume(request.Token))
    {
        return Results.BadRequest(new { error = "Pairing token is invalid, expired, or already used." });
    }

    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var device = pairingState.Register(
        currentOptions,
        request.DeviceId,
        request.DeviceName,
        request.Platform,
        context.Connection.RemoteIpAddress?.ToString());
    securityEvents.Append(currentOptions, "info", "device.paired", "Cihaz tek kullanimlik biletle eslesti", $"{device.DeviceName} ({device.Platform}) guvenilen cihaz olarak kaydedildi.", device.DeviceId, context.Connection.RemoteIpAddress?.ToString());

    // The baseUrl in the response is the value the client sent and is passed back unchanged.
    return Results.Ok(new
    {
        paired = true,
        baseUrl = request.BaseUrl,
        apiKey = currentOptions.ApiKey,
        device
    });
});

app.MapGet("/api/pairing/current", (PairingStateService pairingState, IConfiguration configuration) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var device = pairingState.GetCurrent(currentOptions);
    return Results.Ok(new { paired = device is not null, device });
});

// Not on the exempt list, so only a caller that already passed the key or bearer check can
// register a device directly, without a ticket.
app.MapPost("/api/pairing/register", (
    RegisterPairingRequest request,
    HttpContext context,
    IConfiguration configuration,
    PairingStateService pairingState,
    SecurityEventLogService securityEvents) =>
{
    if (string.IsNullOrWhiteSpace(request.DeviceName))
    {
        return Results.BadRequest(new { error = "Device name is required." });
    }

    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var device = pairingState.Register(
        currentOptions,
        request.DeviceId,
        request.DeviceName,
        request.Platform,
        context.Connection.RemoteIpAddress?.ToString());
    securityEvents.Append(currentOptions, "info", "device.paired", "Cihaz eslesti", $"{device.DeviceName} ({device.Platform}) guvenilen cihaz olarak kaydedildi.", device.DeviceId, context.Connection.RemoteIpAddress?.ToString());
    return Results.Ok(new { paired = true, device });
});

app.MapGet("/api/pairing/devices", (PairingStateService pairingState, IConfiguration configuration) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    return Results.Ok(pairingState.List(currentOptions));
});

// The new label is trimmed first and must then be 1 to 80 characters; an unknown device id gets
// 404.
app.MapPatch("/api/pairing/devices/{deviceId}", (
    string deviceId,
    RenamePairedDeviceRequest request,
    PairingStateService pairingState,
    IConfiguration configuration,
    SecurityEventLogService securityEvents) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var trimmed = request.DeviceName?.Trim();
    if (string.IsNullOrWhiteSpace(trimmed))
    {
        return Results.BadRequest(new { error = "Device name is required." });
    }
    if (trimmed.Length > 80)
    {
        return Results.BadRequest(new { error = "Device name is too long." });
    }

    if (!pairingState.Rename(currentOptions, deviceId, trimmed, out var device))
    {
        return Results.NotFound(new { error = "Device not found" });
    }

    securityEvents.Append(currentOptions, "info", "device.renamed", "Cihaz etiketi degistirildi", $"{deviceId} cihazi {device?.DisplayName ?? trimmed} etiketiyle adlandirildi.", deviceId, null);
    return Results.Ok(new { renamed = true, device });
});

// Uses the named handler RevokePairedDevice, which gets its parameters from the route and the
// service container.
app.MapPost("/api/pairing/devices/{deviceId}/revoke", RevokePairedDevice);

// Spares the caller's own device, whose id comes from X-PhoneToPC-Client-Id or the clientId value.
// With no id, every device is revoked. An event is logged only when at least one device was
// revoked.
app.MapPost("/api/pairing/devices/revoke-all", (
    HttpContext context,
    PairingStateService pairingState,
    IConfiguration configuration,
    SecurityEventLogService securityEvents) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var exceptDeviceId = HttpRequestClientId(context.Request, "X-PhoneToPC-Client-Id", "clientId");
    var result = pairingState.RevokeAll(currentOptions, exceptDeviceId);
    if (result.RevokedCount > 0)
    {
        securityEvents.Append(
            currentOptions,
            "warning",
            "device.revoke_all",
            "Guvenilen cihazlar topluca iptal edildi",
            string.IsNullOrWhiteSpace(exceptDeviceId)
                ? $"{result.RevokedCount} cihaz iptal edildi."
                : $"{result.RevokedCount} cihaz iptal edildi, mevcut cihaz korundu.",
            string.IsNullOrWhiteSpace(exceptDeviceId) ? null : exceptDeviceId,
            context.Connection.RemoteIpAddress?.ToString());
    }

    return Results.Ok(result);
});

// The limit is clamped to 1..100: null gives 30, 0 gives 1 and 500 gives 100. The severity filter
// runs after the limit is taken, so fewer items than the limit may come back.
app.MapGet("/api/security-events", (int? limit, string? severity, bool? includeRemoteAddress, SecurityEventLogService securityEvents, IConfiguration configuration) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var safeLimit = Math.Clamp(limit ?? 30, 1, 100);
    var items = securityEvents.List(currentOptions, safeLimit);
    if (!string.IsNullOrWhiteSpace(severity))
    {
        items = items.Where(item => string.Equals(item.Severity, severity.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    // Remote addresses stay hidden unless the caller asks for them with includeRemoteAddress=true.
    var showRemoteAddress = includeRemoteAddress ?? false;
    return Results.Ok(items.Select(item => SecurityEventView.From(item, showRemoteAddress)));
});

// Only three web panel lock events are accepted. The event type is trimmed and lowercased, so
// WEB.UNLOCK matches web.unlock; any other type gets 400.
app.MapPost("/api/security-events/client", (
    ClientSecurityEventRequest request,
    HttpContext context,
    IConfiguration configuration,
    SecurityEventLogService securityEvents) =>
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var eventType = request.EventType?.Trim().ToLowerInvariant();
    (string? Severity, string? Title, string? Message) entry = eventType switch
    {
        "web.lock.manual" => ("info", "Web paneli kilitlendi", "Panel kullanici tarafindan kilitlendi."),
        "web.lock.idle" => ("info", "Web paneli otomatik kilitlendi", "Panel hareketsizlik nedeniyle kilitlendi."),
        "web.unlock" => ("info", "Web paneli kilidi acildi", "Panel kilidi kullanici tarafindan acildi."),
        _ => (null, null, null),
    };

    if (entry.Severity is null || entry.Title is null || entry.Message is null)
    {
        return Results.BadRequest(new { error = "Unsupported client security event." });
    }

    // The client's own detail replaces the default message and is cut to 180 characters plus an
    // ellipsis, so a 200-character detail is stored as its first 180 characters followed by three
    // dots.
    var detail = string.IsNullOrWhiteSpace(request.Detail) ? entry.Message : request.Detail.Trim();
    if (detail.Length > 180)
    {
        detail = detail[..180] + "...";
    }

    securityEvents.Append(
        currentOptions,
        entry.Severity,
        eventType!,
        entry.Title,
        detail,
        null,
        context.Connection.RemoteIpAddress?.ToString());

    return Results.Ok(new { recorded = true });
});

// Checks the ticket with IsValid and does not call TryConsume, so the QR image can be fetched
// again until the ticket expires or is claimed.
app.MapGet("/api/pairing/qr", (string ticket, HttpContext context, IConfiguration configuration, PairingTokenService pairingTokens) =>
{
    if (!pairingTokens.IsValid(ticket, out var expiresAt))
    {
        return Results.BadRequest(new { error = "Pairing ticket is invalid or expired." });
    }

    return Results.Content(BuildPairingSvg(context, configuration, ticket, expiresAt), "image/svg+xml; charset=utf-8");
});

}

/// <summary>
/// Returns 404 when Revoke finds no matching device; otherwise it logs the revocation and returns
/// the device id.
/// </summary>
static IResult RevokePairedDevice(
    string deviceId,
    PairingStateService pairingState,
    IConfiguration configuration,
    SecurityEventLogService securityEvents)
{
    var currentOptions = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    if (!pairingState.Revoke(currentOptions, deviceId, out var device))
    {
        return Results.NotFound(new { error = "Device not found" });
    }

    securityEvents.Append(currentOptions, "warning", "device.revoked", "Cihaz erisimi iptal edildi", $"{device?.DeviceName ?? deviceId} artik local API kullanamaz.", deviceId, null);
    return Results.Ok(new { revoked = true, deviceId });
}

static bool IsLocalNetworkRequest(HttpRequest request)
{
    return LocalNetworkPolicy.IsLocalRequest(request);
}

/// <summary>
/// POST, PUT, DELETE and PATCH count as writes; GET, HEAD and OPTIONS skip the cross-site check and
/// the body caps.
/// </summary>
static bool IsApiWriteRequest(HttpRequest request)
{
    return HttpMethods.IsPost(request.Method) ||
           HttpMethods.IsPut(request.Method) ||
           HttpMethods.IsDelete(request.Method) ||
           HttpMethods.IsPatch(request.Method);
}

/// <summary>
/// True only for PUTs under /api/uploads or /api/mobile-bridge/uploads whose path contains /parts/
/// and that are either multipart or on a /batch path. For example, PUT /api/uploads/abc/parts/3
/// with multipart/form-data content matches.
/// </summary>
static bool IsUploadMultipartPut(HttpRequest request)
{
    return HttpMethods.IsPut(request.Method) &&
           (request.Path.StartsWithSegments("/api/uploads") || request.Path.StartsWithSegments("/api/mobile-bridge/uploads")) &&
           request.Path.HasValue &&
           request.Path.ToString().Contains("/parts/", StringComparison.OrdinalIgnoreCase) &&
           (request.Headers.ContentType.ToString().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) ||
            request.Path.ToString().Contains("/batch", StringComparison.OrdinalIgnoreCase));
}

// Multipart form uploads (vault items, pushes to the phone) and the raw pull and transfer chunks.
static bool IsFileBodyWrite(HttpRequest request)
{
    // Any multipart body counts, on any path, as do paths ending in /pull-chunk. Because && binds
    // tighter than ||, a transfers path needs both the /api/transfers/ prefix and the /chunks
    // suffix.
    var path = request.Path.Value ?? "";
    return request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true ||
           path.EndsWith("/pull-chunk", StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith("/api/transfers/", StringComparison.OrdinalIgnoreCase) && path.EndsWith("/chunks", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Only GET on a path that starts with /api/downloads/links/ and ends with /file is public; any
/// other method or path under links still needs a key.
/// </summary>
static bool IsOfflineDownloadPublicRoute(HttpRequest request)
{
    if (!HttpMethods.IsGet(request.Method))
    {
        return false;
    }

    var path = request.Path.Value ?? "";
    return path.StartsWith("/api/downloads/links/", StringComparison.OrdinalIgnoreCase) &&
           path.EndsWith("/file", StringComparison.OrdinalIgnoreCase);
}

static bool IsApiKeyExemptRoute(HttpRequest request)
{
    var path = request.Path;
    // Segment prefix matching exempts each listed route together with every sub-path below it.
    return path.StartsWithSegments("/api/srtgf") ||
           path.StartsWithSegments("/api/qnlyj") ||
           path.StartsWithSegments("/api/qr-cod") ||
           path.StartsWithSegments("/api/pairing/info") ||
           path.StartsWithSegments("/api/pairing/claim") ||
           path.StartsWithSegments("/api/pairing/claim-token") ||
           path.StartsWithSegments("/api/pairing/qr") ||
           path.StartsWithSegments("/api/pairing/status") ||
           path.StartsWithSegments("/api/relay/pairing-request") ||
           path.StartsWithSegments("/api/relay/batch-offers") ||
           path.StartsWithSegments("/api/system/relay-gateway-target") ||
           IsRelayPairingPageRoute(request);
}

static bool IsPairingRoute(HttpRequest request)
{
    return request.Path.StartsWithSegments("/api/pairing/qr", StringComparison.OrdinalIgnoreCase) ||
           IsRelayPairingPageRoute(request);
}

// The relay pairing page, its QR image and its provision call, which a browser on this machine or
// the LAN opens without a key.
static bool IsRelayPairingPageRoute(HttpRequest request)
{
    return request.Path.StartsWithSegments("/api/pairing/relay/manage", StringComparison.OrdinalIgnoreCase) ||
           request.Path.StartsWithSegments("/api/pairing/relay/qr.svg", StringComparison.OrdinalIgnoreCase) ||
           request.Path.StartsWithSegments("/api/pairing/relay/provision", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A request that is not a local admin request is always treated as cross-site. For a local admin
/// request, TrustedDeviceWriteGuard decides and supplies the reason, and reason stays empty when
/// nothing is rejected.
/// </summary>
static bool IsCrossSiteApiWriteRequest(HttpRequest request, out string reason)
{
    reason = "";
    if (!LocalNetworkPolicy.IsLocalAdminRequest(request))
    {
        reason = "Sadece local admin istekleri izinli";
        return true;
    }

    return TrustedDeviceWriteGuard.ShouldRejectWrite(request, out reason);
}

static string BuildPairingSvg(HttpContext context, IConfiguration configuration, string ticket, DateTimeOffset expiresAt)
{
    // The payload includes the ticket, so the code must be rendered fresh for each ticket.
    return PairingQrBuilder.CreateQrSvg(PairingQrBuilder.BuildLocalPairingPayload(context, configuration, ticket, expiresAt));
}

// The device id the client sends (X-PhoneToPC-Client-Id or clientId), else a new one tagged with
// the flow that created it.
static string GetCompanionDeviceId(HttpContext context, string source)
{
    // A blank id falls back to a generated one: source relay gives relay- followed by 32 hex
    // digits, since the N format has no dashes.
    var deviceId = PairingStateService.GetClientValue(context.Request, "X-PhoneToPC-Client-Id", "clientId").Trim();
    return deviceId.Length > 0 ? deviceId : $"{source}-{Guid.NewGuid():N}";
}

// Logs the failed claim and answers only after a pause, which slows down guessing tickets.
static IResult RecordPairingClaimFailureWithDelay(string reason, HttpContext context, SecurityEventLogService securityEvents)
{
    // Records the failed claim with its reason as metadata and the 400 status that the caller will
    // receive.
    securityEvents.Record(
        "pairing_token_claim_failed",
        outcome: "failure",
        status: StatusCodes.Status400BadRequest,
        targetType: "pairing",
        context: context,
        metadata: new { reason });
    // Blocks the request thread for one second before the 400 response is returned.
    Thread.Sleep(TimeSpan.FromSeconds(1));
    return Results.BadRequest(new { error = reason });
}

/// <summary>
/// Uses only the first two keys, the header name and then the query name, in that order.
/// </summary>
static string HttpRequestClientId(HttpRequest request, params string[] keys)
{
    return PairingStateService.GetClientValue(request, keys[0], keys[1]);
}

/// <summary>
/// Requests are grouped by remote IP, so every connection from one address shares a bucket. A
/// connection without an address gets its own bucket, keyed by its connection id.
/// </summary>
static string LocalPartitionKey(HttpContext context)
{
    return context.Connection.RemoteIpAddress is { } remoteIp
        ? remoteIp.ToString()
        : context.Connection.Id;
}

static void ApplyNoStoreHeaders(HttpContext context)
{
    context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0, must-revalidate";
    context.Response.Headers.Pragma = "no-cache";
    context.Response.Headers.Expires = "0";
}

/// <summary>
/// Adds APK and MSI types to the provider it is given and returns that same provider, so the call
/// can be chained where the provider is built.
/// </summary>
static FileExtensionContentTypeProvider AddDownloadableMimeTypes(FileExtensionContentTypeProvider provider)
{
    provider.Mappings[".apk"] = "application/vnd.android.package-archive";
    provider.Mappings[".msi"] = "application/x-msi";
    return provider;
}
}
