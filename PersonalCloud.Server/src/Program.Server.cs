/*
 * Sets up and maps the server side of the host. ConfigureServer runs on the WebApplicationBuilder
 * before the app is built: it sets logging, the content root, validated options, singleton and
 * hosted services, an upload rate-limit policy and Kestrel listeners, unless a --configure
 * argument sends it into a setup run that returns early. MapServer runs on the built
 * WebApplication: it creates the storage folders, adds static files, then maps status,
 * diagnostics, relay admin and library file endpoints. Most endpoints bind the PersonalCloud
 * section again on each request, resolve paths through StoragePathService and record changes in
 * SecurityEventLogService.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using PersonalCloud.Server;
using PersonalCloud.Server.Models;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

public partial class Program
{
/// <summary>
/// Returns null once every registration is done. The only non-null result comes from the
/// --configure branch, which returns the setup run's result before any options or services are
/// registered.
/// </summary>
static async Task<int?> ConfigureServer(WebApplicationBuilder builder, string[] args)
{

// Lets the host run under the Windows Service Control Manager with this service name. When the
// process is not started as a service, the call has no effect.
builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "PersonalCloud.Server";
});

// Clearing the default providers leaves the single-line console provider added below as the only
// output. Raising the framework categories to Warning drops their routine information logs.
builder.Logging.ClearProviders();
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.Logging.AddFilter("System", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Warning);
builder.Logging.AddSimpleConsole(options =>
{
    options.SingleLine = true;
    options.TimestampFormat = "HH:mm:ss ";
});

// The path and its file provider are replaced together, so reads through either one come from the
// same folder. Changing only the path would leave content-root file reads pointing at the old
// folder.
var contentRoot = ResolveContentRoot(builder.Environment.ContentRootPath);
builder.Environment.ContentRootPath = contentRoot;
builder.Environment.ContentRootFileProvider = new PhysicalFileProvider(contentRoot);

// When --configure is present, the setup run replaces normal startup. Its result is returned at
// once and nothing below is registered.
if (TryGetArgumentValue(args, "--configure", out var configureMode))
{
    return await RunCustomerCameraSetupAsync(args, configureMode);
}

// ValidateOnStart makes binding and validation errors fail when the host starts, not at the first
// read of the options.
builder.Services
    .AddOptions<PersonalCloudOptions>()
    .Bind(builder.Configuration.GetSection("PersonalCloud"))
    .ValidateOnStart();

// The relay section always passes when Enabled is false, whatever its other values. When Enabled
// is true, RemoteRelayBindingValidator must accept it, or startup fails with the message given
// here.
builder.Services
    .AddOptions<RemoteRelayOptions>()
    .Bind(builder.Configuration.GetSection(RemoteRelayOptions.SectionName))
    .Validate(static options =>
        !options.Enabled
        || RemoteRelayBindingValidator.IsValid(options),
        RemoteRelayOptions.SectionName + ".Enabled aktifse Relay Agent bilgilerindeki HTTPS, host ve gizli anahtar ayarlarini doldur.")
    .ValidateOnStart();

// Each service below is a singleton, so one instance and whatever state it holds is shared by all
// requests. Services added with AddHostedService are started and stopped with the host.
builder.Services.AddSingleton<IFileHasher, Sha256FileHasher>();
builder.Services.AddSingleton<FolderSizeService>();
builder.Services.AddSingleton<StoragePathService>();
builder.Services.AddSingleton<ThumbnailPdfProcessor>();
builder.Services.AddSingleton<ThumbnailCacheService>();
// Registering the system TimeProvider lets services that take a TimeProvider get the real clock
// from the container.
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<DeviceEventService>();
builder.Services.AddSingleton<AccessTokenService>();
builder.Services.AddSingleton<OfflineConflictService>();
builder.Services.AddSingleton<PairingStateService>();
builder.Services.AddSingleton<CameraCaptureService>();
builder.Services.AddSingleton<FavoriteFilesService>();
builder.Services.AddSingleton<SecurityEventLogService>();
builder.Services.AddSingleton<UploadPolicyService>();
builder.Services.AddSingleton<UploadFileRecordService>();
builder.Services.AddSingleton<TrashService>();
builder.Services.AddHostedService<TrashRetentionService>();
builder.Services.AddSingleton<ServerIdentityService>();
builder.Services.AddSingleton<RelayTunnelConnectionPool>();
builder.Services.AddSingleton<RelayHeartbeatClient>();
builder.Services.AddSingleton<RelayTunnelClient>();
builder.Services.AddSingleton<RelayAgentState>();
builder.Services.AddSingleton<RemoteRelayDashboardService>();
builder.Services.AddHttpClient();
builder.Services.AddHostedService<RelayAgentWorker>();
builder.Services.AddSingleton<WakeOnLanService>();
builder.Services.AddSingleton<RenleNor.Personel.Application.Interfaces.Services.ISecretProtector, PersonalCloud.Server.Services.Security.DpapiSecretProtector>();
builder.Services.AddSingleton<RenleNor.Personel.Application.Interfaces.Services.ISystemMonitorService, SystemMonitorService>();
builder.Services.AddHostedService<DriveSpaceMonitorService>();
// The rate limiter's default rejection status is 503, so it is set to 429 here. The "uploads"
// policy applies only to endpoints that name it. Each client key gets its own concurrency limiter:
// 4 requests run at once, up to 8 more wait and are released oldest first, and any further request
// is rejected. For example, 13 simultaneous uploads from one client give 4 running, 8 queued and 1
// rejected with 429.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddPolicy("uploads", httpContext => RateLimitPartition.GetConcurrencyLimiter(
        ApiAuthFailureTracker.BuildClientKey(httpContext),
        static _ => new ConcurrencyLimiterOptions
        {
            PermitLimit = 4,
            QueueLimit = 8,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        }));
});
builder.Services.AddMediaPipelineServices();
builder.WebHost.ConfigureKestrel(options =>
{
    // These Kestrel settings are read from configuration once, when Kestrel is configured. They
    // are not read per request like the options in MapServer.
    var configuredMaxBody = builder.Configuration.GetSection("PersonalCloud")
        .GetValue<long?>("MaxUploadRequestBytes");
    // Without MaxUploadRequestBytes, the body limit is 30,000 MiB: 30,000 × 1024 × 1024 =
    // 31,457,280,000 bytes. The L suffix keeps the product in long arithmetic, where as an int it
    // would overflow.
    long maxBodySize = configuredMaxBody.GetValueOrDefault(30_000L * 1024 * 1024);
    options.Limits.MaxRequestBodySize = maxBodySize;
    var setupPort = builder.Configuration.GetSection("PersonalCloud")
        .GetValue<int?>("SetupPort") ?? 0;
    // A SetupPort of 0, a negative value or no value adds no listener. A positive value listens on
    // plain HTTP on all interfaces.
    if (setupPort > 0)
        options.ListenAnyIP(setupPort);
    var tlsEnabled = builder.Configuration.GetSection("PersonalCloud")
        .GetValue<bool?>("TlsEnabled") ?? false;
    // TLS needs TlsEnabled and both TlsCertPath and TlsKeyPath. If either path is blank, no TLS
    // listener is added and no error is raised. TlsPort defaults to 9097.
    if (tlsEnabled)
    {
        var tlsPort = builder.Configuration.GetSection("PersonalCloud")
            .GetValue<int?>("TlsPort") ?? 9097;
        var certPath = builder.Configuration.GetSection("PersonalCloud")
            .GetValue<string>("TlsCertPath");
        var keyPath = builder.Configuration.GetSection("PersonalCloud")
            .GetValue<string>("TlsKeyPath");
        if (!string.IsNullOrWhiteSpace(certPath) && !string.IsNullOrWhiteSpace(keyPath))
        {
            options.ListenAnyIP(tlsPort, listenOptions =>
            {
                // Relative certificate paths are made absolute against the process working
                // directory, not against the content root set above.
                // The PEM pair is re-imported as PKCS#12: SslStream on Windows can't use the
                // ephemeral key that CreateFromPemFile gives.
                listenOptions.UseHttps(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
                    System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(
                        Path.GetFullPath(certPath),
                        Path.GetFullPath(keyPath)).Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12),
                    null));
            });
        }
    }
});
// When a ListenAnyIP call above has added an endpoint, Kestrel binds to those endpoints and
// ignores these URLs. They take effect only when neither SetupPort nor the full TLS setup is
// configured.
builder.WebHost.UseUrls("http://0.0.0.0:9090", "https://0.0.0.0:9091", "http://0.0.0.0:8444");

return null;
}

/// <summary>
/// Must run after the app is built, because it resolves services from app.Services. The storage
/// folders are created from the options value current at this moment.
/// </summary>
static void MapServer(WebApplication app)
{

var optionsMonitor = app.Services.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>();
// RelayLogger is a static on Program. It is assigned here, under category PersonalCloud.Relay,
// before any endpoint is mapped.
RelayLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("PersonalCloud.Relay");
var startupOptions = optionsMonitor.CurrentValue;
// CreateDirectory does nothing for a folder that already exists, so repeated startups are
// harmless. Each library folder is placed under StorageRoot through its RelativePath.
Directory.CreateDirectory(startupOptions.StorageRoot);
foreach (var library in startupOptions.Libraries)
{
    Directory.CreateDirectory(Path.Combine(startupOptions.StorageRoot, library.RelativePath));
}

// Middleware order matters here. Rate limiting (Program.cs) and the response headers and API key
// check (Program.Security, mapped first) run before static files, so static content is served only past
// that check.
app.UseResponseCompression();
// StaticFiles skips files whose extension the content type provider does not map, so the mappings
// from AddDownloadableMimeTypes decide which files can be served. Every static response is marked
// as not cacheable.
app.UseStaticFiles(new StaticFileOptions
{
    ContentTypeProvider = AddDownloadableMimeTypes(new FileExtensionContentTypeProvider()),
    OnPrepareResponse = context =>
    {
        context.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        context.Context.Response.Headers.Pragma = "no-cache";
        context.Context.Response.Headers.Expires = "0";
    }
});

// The section is bound again on each request, so reloaded configuration shows up here. If the
// section is missing, a default PersonalCloudOptions is reported.
app.MapGet("/api/ping", (IConfiguration configuration) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    // Security reports only whether an ApiKey is set, never the key itself. A library's
    // DeviceFolderStructureEnabled is reported true when either of its two folder flags is set.
    return Results.Ok(new
    {
        Service = "PhoneToPC",
        Version = BuildInfo.Version,
        Commit = BuildInfo.GitCommit,
        Branch = BuildInfo.GitBranch,
        BuiltAtUtc = BuildInfo.BuildDateUtc,
        Name = optionsValue.ServerName,
        DeviceName = optionsValue.DeviceName,
        UtcNow = DateTimeOffset.UtcNow,
        ReceiveRoot = optionsValue.StorageRoot,
        MaxUploadFilesPerRequest = optionsValue.MaxUploadFilesPerRequest,
        MaxUploadFileBytes = optionsValue.MaxUploadFileBytes,
        MaxUploadRequestBytes = optionsValue.MaxUploadRequestBytes,
        MinFreeDiskBytes = optionsValue.MinFreeDiskBytes,
        ChunkCleanupRetentionHours = optionsValue.ChunkCleanupRetentionHours,
        BlockedUploadExtensions = optionsValue.BlockedUploadExtensions,
        Libraries = optionsValue.Libraries.Select(item => new
        {
            item.Id,
            item.Name,
            item.Icon,
            item.RelativePath,
            DeviceFolderStructureEnabled = item.DeviceFolderStructureEnabled || item.DeviceSubfolderEnabled,
            ExtraAllowedUploadExtensions = item.ExtraAllowedUploadExtensions
        }),
        Platform = Environment.OSVersion.Platform.ToString(),
        DotNetVersion = Environment.Version.ToString(),
        NetworkSummary = BuildServerNetworkSummary(),
        MachineName = TryGetMachineName(),
        Security = new
        {
            AuthConfigured = !string.IsNullOrWhiteSpace(optionsValue.ApiKey),
            optionsValue.AllowApiKeyInQuery,
            optionsValue.InternalIpLocalFileAccessEnabled,
            optionsValue.AuthFailureLimit,
            optionsValue.AuthLockoutMinutes,
            optionsValue.ProtectedPathPatterns
        }
    });
});

app.MapGet("/api/remote/status", (
    RelayAgentState state,
    IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
{
    var relay = relayOptionsMonitor.CurrentValue;
    // A null key is treated as empty, so AgentKeyLength is 0.
    string agentKey = relay.AgentKey ?? string.Empty;
    string agentKeyPreview;
    // Keys longer than 12 characters show the first 6, then "...", then the last 6, so a
    // 20-character key gives 15 visible characters. Keys of 12 or fewer characters are returned as
    // they are. A blank key gives an empty preview, though its length is still reported.
    if (string.IsNullOrWhiteSpace(agentKey))
    {
        agentKeyPreview = string.Empty;
    }
    else if (agentKey.Length > 12)
    {
        agentKeyPreview = agentKey.Substring(0, 6) + "..." + agentKey.Substring(agentKey.Length - 6);
    }
    else
    {
        agentKeyPreview = agentKey;
    }

    return Results.Ok(new
    {
        State = state.Snapshot(),
        relay.Enabled,
        relay.RelayUrl,
        relay.DeviceId,
        AgentKeyLength = agentKey.Length,
        AgentKeyPreview = agentKeyPreview
    });
});

// Builds the diagnostics report from freshly bound options, the relay options and one relay
// snapshot. The same snapshot object feeds the recommendations, the overall status and the relay
// section.
app.MapGet("/api/settings", (
    IConfiguration configuration,
    StoragePathService storagePathService,
    ThumbnailCacheService thumbnailCacheService,
    TrashService trashService,
    PairingStateService pairingState,
    SecurityEventLogService securityEvents,
    RelayAgentState relayState,
    IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    var relay = relayOptionsMonitor.CurrentValue;
    var relaySnapshot = relayState.GetSnapshot();
    // Made into an array once, because it is both summed for the total and returned per library.
    var libraryStorage = optionsValue.Libraries
        .Select(library => BuildLibraryStorageSummary(
            library,
            optionsValue,
            storagePathService))
        .ToArray();
    var trashSummary = trashService.GetSummary(optionsValue);
    // Trash and thumbnail cache sizes are measured on disk on every request to this endpoint.
    var thumbnailUsage = GetDirectoryUsage(
        thumbnailCacheService.ResolveCacheRoot(optionsValue));
    var pairedDevices = pairingState.List(optionsValue);
    // Asks the log for 8 entries and keeps only timestamp, severity, type and title for the
    // report.
    var recentSecurityEvents = securityEvents.List(optionsValue, 8)
        .Select(item => new DiagnosticEventSummary(
            item.TimestampUtc,
            item.Severity,
            item.Type,
            item.Title))
        .ToArray();
    int apiKeyLength = optionsValue.ApiKey?.Length ?? 0;
    // The key counts as weak when it is missing, blank or shorter than 16 characters: a
    // 15-character key is weak, a 16-character one is not. The same flag drives the
    // recommendations, the overall status and the security section.
    bool weakAuthKey = string.IsNullOrWhiteSpace(optionsValue.ApiKey) || apiKeyLength < 16;
    var recommendations = PersonalCloud.Server.Program.BuildSupportBundleRecommendations(
        weakAuthKey,
        optionsValue.AllowApiKeyInQuery,
        relay,
        relaySnapshot,
        trashSummary,
        thumbnailUsage);
    var overallStatus = PersonalCloud.Server.Program.ClassifySupportBundleStatus(
        weakAuthKey,
        optionsValue.AllowApiKeyInQuery,
        relay,
        relaySnapshot,
        recentSecurityEvents);

    // Device name and relay device id go through MaskSecret, and only the host of RelayUrl is
    // included. Paired devices are split by RevokedAtUtc: null counts as active, any value as
    // revoked. The relay error flag is true if the overall, heartbeat or tunnel state holds a
    // LastError. Total storage adds library, trash and thumbnail bytes. Upload limits are clamped
    // so files per request and byte limits are at least 1 and the free-disk floor at least 0; a
    // configured 0 for MaxUploadFileBytes is reported as 1.
    return Results.Ok(new DiagnosticsReport(
        DateTimeOffset.UtcNow,
        overallStatus,
        new ServerDiagnostics(
            PersonalCloud.Server.Program.MaskSecret(optionsValue.DeviceName),
            ".NET " + Environment.Version,
            Environment.OSVersion.Platform.ToString(),
            optionsValue.Libraries.Count),
        new SecurityDiagnostics(
            !string.IsNullOrWhiteSpace(optionsValue.ApiKey),
            apiKeyLength,
            weakAuthKey,
            optionsValue.AllowApiKeyInQuery,
            optionsValue.AuthFailureLimit,
            optionsValue.AuthLockoutMinutes,
            pairedDevices.Count(device => device.RevokedAtUtc == null),
            pairedDevices.Count(device => device.RevokedAtUtc != null)),
        new RelayDiagnostics(
            relay.Enabled,
            PersonalCloud.Server.Program.ExtractHost(relay.RelayUrl),
            PersonalCloud.Server.Program.MaskSecret(relay.DeviceId),
            relay.HeartbeatSeconds,
            relaySnapshot.Status,
            relaySnapshot.Heartbeat.Status,
            relaySnapshot.Tunnel.Status,
            relaySnapshot.Heartbeat.LastSuccessUtc,
            relaySnapshot.Tunnel.LastConnectedUtc,
            relaySnapshot.Tunnel.LastDisconnectedUtc,
            relaySnapshot.LastError != null
                || relaySnapshot.Heartbeat.LastError != null
                || relaySnapshot.Tunnel.LastError != null),
        new StorageDiagnostics(
            libraryStorage.Sum(item => item.Bytes) + trashSummary.Bytes + thumbnailUsage.Bytes,
            libraryStorage,
            Math.Max(optionsValue.MaxUploadFilesPerRequest, 1),
            Math.Max(optionsValue.MaxUploadFileBytes, 1L),
            Math.Max(optionsValue.MaxUploadRequestBytes, 1L),
            Math.Max(optionsValue.MinFreeDiskBytes, 0L),
            NormalizeExtensions(optionsValue.BlockedUploadExtensions),
            true,
            "sha256_same_name_size",
            trashSummary.Bytes,
            trashSummary.Count,
            thumbnailUsage.Bytes,
            thumbnailUsage.FileCount),
        recentSecurityEvents,
        recommendations));
});

// The request's cancellation token is passed on, so the dashboard fetch receives the signal when
// the request is aborted.
app.MapGet("/api/admin/remote-relay", async (
    RemoteRelayDashboardService dashboardService,
    CancellationToken cancellationToken) =>
{
    RemoteRelayDashboardResult result =
        await dashboardService.GetDashboardAsync(cancellationToken);
    return Results.Ok(result);
});

// deviceId is not in the route template, so it binds from the query string, and a missing value is
// rejected with 400 by the framework. A failed cleanup returns the same result body with 400
// instead of 200.
app.MapPost("/api/admin/remote-relay/cleanup-device", async (
    string deviceId,
    RemoteRelayDashboardService dashboardService,
    CancellationToken cancellationToken) =>
{
    var result = await dashboardService.CleanupDeviceAsync(deviceId, cancellationToken);
    return result.Success
        ? Results.Ok(result)
        : Results.BadRequest(result);
});

// Returns only id, name and relative path for each library, without the upload settings that
// /api/ping reports.
app.MapGet("/api/libraries", (IConfiguration configuration) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    var libraries = optionsValue.Libraries.Select(library => new
    {
        library.Id,
        library.Name,
        library.RelativePath
    });
    return Results.Ok(libraries);
});

app.MapGet("/api/server/{libraryId}/list", (
    string libraryId,
    string? path,
    IConfiguration configuration,
    StoragePathService storagePathService,
    FavoriteFilesService favoriteFiles) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    // Library ids match case-insensitively, the same as in the other file endpoints below.
    var library = optionsValue.Libraries.FirstOrDefault(item =>
        string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { Error = "Library not found" });
    }

    try
    {
        // Two directories are resolved for different uses. Each item's Path is made relative to
        // the listed folder. The favorite lookup instead uses the path relative to the library
        // root, the form compared against favoritePaths.
        string libraryRoot = storagePathService.ResolveLibraryDirectory(optionsValue, library);
        string targetDir = storagePathService.ResolveLibraryDirectory(optionsValue, library, path);
        var favoritePaths = favoriteFiles.ListForLibrary(optionsValue, library.Id);
        // A folder that does not exist yields an empty list, not a 404.
        if (!Directory.Exists(targetDir)) return Results.Ok(Array.Empty<object>());

        // Select is deferred, so the attribute and info reads happen when ToArray runs, which is
        // still inside the try.
        var items = Directory.EnumerateFileSystemEntries(targetDir)
            .Select(entry =>
            {
                var attributes = File.GetAttributes(entry);
                bool isDir = attributes.HasFlag(FileAttributes.Directory);
                // Size is filled only for files; directories report null.
                var info = isDir ? (FileSystemInfo)new DirectoryInfo(entry) : new FileInfo(entry);
                return new FileSystemItemDto(
                    Path.GetFileName(entry),
                    storagePathService.GetRelativePath(targetDir, entry),
                    isDir,
                    (info as FileInfo)?.Length,
                    info.LastWriteTimeUtc,
                    favoritePaths.Contains(storagePathService.GetRelativePath(libraryRoot, entry)));
            });

        // Sort: Directories first, then alphabetically
        var sortedItems = items.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name).ToArray();
        
        return Results.Ok(sortedItems);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { Error = exception.Message });
    }
});

app.MapPost("/api/server/{libraryId}/favorite", (
    string libraryId,
    FavoriteFileRequest? requestBody,
    IConfiguration configuration,
    StoragePathService storagePathService,
    FavoriteFilesService favoriteFiles,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    var library = optionsValue.Libraries.FirstOrDefault(item =>
        string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { Error = "Library not found" });
    }

    // A missing body or path becomes an empty string after trimming and is rejected with 400
    // before any path is resolved.
    string requestedPath = (requestBody?.Path ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(requestedPath))
    {
        return Results.BadRequest(new { Error = "Favori icin dosya veya klasor secilemedi." });
    }

    try
    {
        string targetPath = storagePathService.ResolveLibraryDirectory(
            optionsValue,
            library,
            requestedPath);
        // Both files and folders can be marked, but the target must exist as one or the other.
        if (!File.Exists(targetPath) && !Directory.Exists(targetPath))
        {
            return Results.NotFound(new { Error = "Favoriye eklenecek oge bulunamadi." });
        }

        // Favorite defaults to true, so a body with only a path adds a favorite.
        bool favorite = requestBody?.Favorite ?? true;
        // The favorites store is given the trimmed request path, not the resolved absolute path.
        var entry = favoriteFiles.SetFavorite(
            optionsValue,
            library.Id,
            requestedPath,
            favorite);
        // The client id comes from the X-PhoneToPC-Client-Id header, which is an empty string when
        // absent. The remote IP is null when the connection has none.
        securityEvents.Append(
            optionsValue,
            "info",
            favorite ? "files.favorite.added" : "files.favorite.removed",
            favorite ? "Favori eklendi" : "Favori kaldirildi",
            $"{library.Id} kutuphanesinde {requestedPath} favori durumu {(favorite ? "eklendi" : "kaldirildi")}.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());

        // Path falls back to the requested path when SetFavorite returns null.
        return Results.Ok(new
        {
            Library = library.Id,
            Path = entry?.RelativePath ?? requestedPath,
            IsFavorited = favorite
        });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { Error = exception.Message });
    }
});

app.MapPost("/api/server/{libraryId}/folders", (
    string libraryId,
    CreateFolderRequest? requestBody,
    IConfiguration configuration,
    StoragePathService storagePathService,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    var library = optionsValue.Libraries.FirstOrDefault(item =>
        string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { Error = "Library not found" });
    }

    string requestedName = (requestBody?.Name ?? string.Empty).Trim();
    // The name is checked before any library path is resolved. A rejected name is logged as a
    // warning and returns 400.
    if (!UploadFileHelper.IsSafeFileName(requestedName))
    {
        securityEvents.Append(
            optionsValue,
            "warning",
            "folder.create.name_rejected",
            "Klasor adi reddedildi",
            library.Id + " kutuphanesinde guvenli olmayan klasor adi reddedildi.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());
        return Results.BadRequest(new
        {
            Error = "Klasor adi guvenli degil. Lutfen slash, nokta ile biten ad veya Windows ayrilmis adlari kullanma."
        });
    }

    try
    {
        string libraryRoot = storagePathService.ResolveLibraryDirectory(optionsValue, library);
        string parentDirectory = storagePathService.ResolveLibraryDirectory(
            optionsValue,
            library,
            requestBody?.ParentPath);
        // The parent must already exist; only the one new folder is created under it.
        if (!Directory.Exists(parentDirectory))
        {
            return Results.NotFound(new { Error = "Ust klasor bulunamadi." });
        }

        string targetPath = storagePathService.ResolveChildPath(parentDirectory, requestedName);
        // Directory.CreateDirectory succeeds silently on an existing folder, so these explicit
        // checks are what turn a duplicate into a 409. A file with the same name gets its own
        // message.
        if (File.Exists(targetPath))
        {
            return Results.Conflict(new { Error = "Ayni adda bir dosya zaten var." });
        }

        if (Directory.Exists(targetPath))
        {
            return Results.Conflict(new { Error = "Bu klasor zaten var." });
        }

        Directory.CreateDirectory(targetPath);
        // The response and the log entry use the new folder's path relative to the library root.
        string relativePath = storagePathService.GetRelativePath(libraryRoot, targetPath);
        securityEvents.Append(
            optionsValue,
            "info",
            "folder.created",
            "Klasor olusturuldu",
            library.Id + " kutuphanesinde " + relativePath + " klasoru olusturuldu.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());

        return Results.Ok(new
        {
            Success = true,
            Library = library.Id,
            Name = requestedName,
            Path = relativePath
        });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { Error = exception.Message });
    }
});

app.MapPost("/api/server/{libraryId}/rename", (
    string libraryId,
    RenameItemRequest? requestBody,
    IConfiguration configuration,
    StoragePathService storagePathService,
    FavoriteFilesService favoriteFiles,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var optionsValue = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
        ?? new PersonalCloudOptions();
    var library = optionsValue.Libraries.FirstOrDefault(item =>
        string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { Error = "Library not found" });
    }

    string requestedPath = (requestBody?.Path ?? string.Empty).Trim();
    string requestedName = (requestBody?.NewName ?? string.Empty).Trim();
    // Path is checked only for presence. The new name goes through the same safe-name check as
    // folder creation, with a warning logged on rejection.
    if (string.IsNullOrWhiteSpace(requestedPath))
    {
        return Results.BadRequest(new { Error = "Yeniden adlandirilacak oge secilemedi." });
    }

    if (!UploadFileHelper.IsSafeFileName(requestedName))
    {
        securityEvents.Append(
            optionsValue,
            "warning",
            "files.rename.name_rejected",
            "Yeniden adlandirma reddedildi",
            library.Id + " kutuphanesinde guvenli olmayan yeni ad reddedildi.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());
        return Results.BadRequest(new
        {
            Error = "Yeni ad guvenli degil. Slash, kontrol karakteri, nokta ile biten ad veya Windows ayrilmis adlari kullanma."
        });
    }

    try
    {
        string libraryRoot = storagePathService.ResolveLibraryDirectory(optionsValue, library);
        string sourcePath = storagePathService.ResolveLibraryDirectory(
            optionsValue,
            library,
            requestedPath);
        // These two checks decide whether the source is a file or a folder; if it is neither, the
        // response is 404.
        bool isFile = File.Exists(sourcePath);
        bool isDirectory = Directory.Exists(sourcePath);
        if (!isFile && !isDirectory)
        {
            return Results.NotFound(new { Error = "Yeniden adlandirilacak oge bulunamadi." });
        }

        // Only files must pass the library's upload rules under the new name, so a rename cannot
        // give a file a type an upload here would refuse. Folders skip this check. A rejection is
        // logged and returns 415.
        if (isFile && !UploadFileHelper.IsAllowedUpload(requestedName, library, optionsValue))
        {
            securityEvents.Append(
                optionsValue,
                "warning",
                "files.rename.type_rejected",
                "Yeniden adlandirma uzantisi reddedildi",
                $"{library.Id} kutuphanesinde {requestedPath} icin {Path.GetExtension(requestedName)} uzantisi kabul edilmedi.",
                httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                httpContext.Connection.RemoteIpAddress?.ToString());
            return Results.Json(
                new { Error = "Yeni dosya uzantisi bu kutuphane icin guvenli veya izinli degil." },
                statusCode: StatusCodes.Status415UnsupportedMediaType);
        }

        // A source with no parent, such as a drive root, gets 400.
        DirectoryInfo? parentInfo = Directory.GetParent(sourcePath);
        if (parentInfo is null)
        {
            return Results.BadRequest(new { Error = "Oge yeniden adlandirilamadi." });
        }

        string targetPath = storagePathService.ResolveChildPath(parentInfo.FullName, requestedName);
        // The comparison ignores case, so a case-only change such as "a.txt" to "A.txt" counts as
        // the same path. Nothing moves, and the reply is 200 with Success false.
        if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return Results.Ok(new
            {
                Success = false,
                Library = library.Id,
                OldPath = requestedPath,
                NewPath = storagePathService.GetRelativePath(libraryRoot, sourcePath),
                IsDirectory = isDirectory
            });
        }

        // An existing file or folder at the target returns 409 before anything is moved.
        if (File.Exists(targetPath) || Directory.Exists(targetPath))
        {
            return Results.Conflict(new { Error = "Bu ad zaten kullaniliyor." });
        }

        // The type found earlier picks the move call, since File.Move does not move folders.
        if (isDirectory)
        {
            Directory.Move(sourcePath, targetPath);
        }
        else
        {
            File.Move(sourcePath, targetPath);
        }

        // Favorites move from the old requested path to the new root-relative path only after the
        // move has succeeded. If the move throws, favorites and the event log stay unchanged.
        string newRelativePath = storagePathService.GetRelativePath(libraryRoot, targetPath);
        favoriteFiles.RenamePath(
            optionsValue,
            library.Id,
            requestedPath,
            newRelativePath);
        securityEvents.Append(
            optionsValue,
            "info",
            isDirectory ? "folder.renamed" : "files.renamed",
            isDirectory ? "Klasor yeniden adlandirildi" : "Dosya yeniden adlandirildi",
            $"{library.Id} kutuphanesinde {requestedPath} -> {newRelativePath}.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());

        return Results.Ok(new
        {
            Success = true,
            Library = library.Id,
            OldPath = requestedPath,
            NewPath = newRelativePath,
            NewName = requestedName,
            IsDirectory = isDirectory
        });
    }
    catch (IOException exception)
    {
        // IO failures during the move, such as a file held open by another process, come back as
        // 409 with the exception message.
        return Results.Conflict(new { Error = exception.Message });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { Error = exception.Message });
    }
});
}
}
