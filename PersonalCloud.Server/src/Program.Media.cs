/*
 * Registers the server's media services and maps its HTTP endpoints. The endpoints cover protocol
 * discovery, pairing, QR images, streaming photos and library files, thumbnails and folder
 * previews, storage and upload-policy summaries, trash, the vault, duplicate scans and clearing
 * the thumbnail cache. ConfigureMedia must run on the builder before the app is built, and
 * MapMedia runs on the built app. Most handlers bind the "PersonalCloud" configuration section
 * again on each request instead of caching it. Path-resolution failures, which arrive as
 * InvalidOperationException, become 400 responses carrying the exception message. The static
 * helpers at the end do the file scanning, cache cleanup, extension normalization and disk
 * measurement behind those endpoints.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using PersonalCloud.Server;
using PersonalCloud.Server.Authentication;
using PersonalCloud.Server.Models;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;
using PersonalCloud.Server.Services.Faces;
using QRCoder;
using SixLabors.ImageSharp;

public partial class Program
{
/// <summary>
/// Sets request-size limits, registers services, adds a fixed-window rate-limit policy and adds a
/// default CORS policy. It reads configuration only to derive the upload size limit.
/// </summary>
static void ConfigureMedia(WebApplicationBuilder builder)
{
// Runs first so that relative storage paths in configuration resolve against the application's
// base directory before any option is read below.
PersonalCloudPaths.ConfigureRelativeTo(builder.Configuration, AppContext.BaseDirectory);
// One value feeds both Kestrel's raw body limit and the multipart form limit, so a request can't
// pass one limit and then fail the other.
var maxUploadRequestBytes = MaxUploadRequestBytes(builder.Configuration);

// A request body larger than this limit is rejected by the server before any endpoint code runs.
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = maxUploadRequestBytes;
});

// Replaces the framework's default multipart body length limit, so form uploads are capped at the
// same size as the raw request body.
builder.Services.Configure<FormOptions>(options =>
{
    options.MultipartBodyLengthLimit = maxUploadRequestBytes;
});
builder.Services.AddHttpContextAccessor();
builder.Services.AddPersonalCloudAuthentication(builder.Configuration);
// Singletons share one instance, and any state it holds, across every request. The handlers below
// receive these instances by parameter injection.
builder.Services.AddSingleton<PhotoThumbnailService>();
builder.Services.AddSingleton<AndroidClientService>();
builder.Services.AddSingleton<ThumbnailCacheService>();
builder.Services.AddHostedService<ThumbnailCacheMaintenanceService>();
builder.Services.AddSingleton<FolderSizeCacheService>();
builder.Services.AddSingleton<SecurityEventLogService>();
builder.Services.AddSingleton<DiagnosticsService>();
builder.Services.AddSingleton<TrashService>();
builder.Services.AddSingleton<VaultService>();
builder.Services.AddSingleton<DashboardService>();
builder.Services.AddSingleton<RemoteAccessService>();
builder.Services.AddSingleton<StoragePathService>();
// Registers the relay service as a typed HttpClient consumer, so it is created through the HTTP
// client factory rather than as a singleton.
builder.Services.AddHttpClient<TunnelRelayService>();
builder.Services.AddSingleton<DuplicatePhotoService>();
builder.Services.AddSingleton<SyncAlbumSelectionService>();
builder.Services.AddSingleton<BackupMetadataService>();
builder.Services.AddSingleton<FileListCacheService>();
builder.Services.AddSingleton<RuntimeConfigurationService>();
builder.Services.AddSingleton<ServiceHealthMonitor>();
builder.Services.AddPersonalCloudFaces();
// Rejected requests get 429 Too Many Requests. Only endpoints that opt into a named policy such as
// "login" are limited.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Allows 5 requests per fixed one-minute window for each use of this policy. A sixth request
    // in the same window is rejected.
    options.AddFixedWindowLimiter("login", limiterOptions =>
    {
        limiterOptions.PermitLimit = 5;
        limiterOptions.Window = TimeSpan.FromMinutes(1);
        limiterOptions.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
        // A queue limit of zero means excess requests are rejected at once instead of waiting for
        // the next window, so the queue order setting above never takes effect.
        limiterOptions.QueueLimit = 0;
    });
});
// The default policy accepts any origin, header and method. It applies wherever the CORS
// middleware uses the default policy.
builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy
    .AllowAnyOrigin()
    .AllowAnyHeader()
    .AllowAnyMethod()));

}

/// <summary>
/// Checks at startup that access tokens are available, then maps each endpoint. Handlers resolve
/// their services per request through parameter injection.
/// </summary>
static void MapMedia(WebApplication app)
{
// One provider instance is created here and shared by the handlers that use it. Other handlers
// create their own provider per request.
var contentTypeProvider = new FileExtensionContentTypeProvider();

// A missing section falls back to a default options object, so the token check below still runs
// against default values.
var securityConfiguration = app.Configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
var validAccessTokens = AccessTokenResolver.Resolve(securityConfiguration);
// Fails startup instead of serving requests when tokens are required but AccessTokenResolver found
// none. The exception stops MapMedia before any route is mapped.
if (securityConfiguration.RequireAccessToken && validAccessTokens.Count == 0)
{
    // The fallback name "access-token" is used only in the error message, to tell the operator
    // which path was searched.
    var tokenPath = string.IsNullOrWhiteSpace(securityConfiguration.AccessTokenPath)
        ? "access-token"
        : securityConfiguration.AccessTokenPath;
    throw new InvalidOperationException(
        $"PersonalCloud:RequireAccessToken is true but no access token was found in memory, env or {tokenPath}. "
        + "Set Dashboard access token from the Windows dashboard or provide one of those sources before starting the server.");
}

// Returns static protocol metadata (version, expected and minimum protocol, transport) that
// clients can read before pairing. It needs no configuration and no injected service.
app.MapGet("/api/srtgf", () =>
{
    var response = new ProtocolDiscoveryResponse(
        App: "PhoneToPC",
        Version: BuildInfo.Version,
        Protocol: PairingService.ExpectedProtocol,
        MinimumProtocol: PairingService.MinimumProtocol,
        Transport: PairingService.Transport,
        Encryption: "https");

    return Results.Ok(response);
});

// The catch-all route parameter takes the rest of the URL, slashes included, as the QR text.
app.MapGet("/api/qr-cod/{**code}", (string? code) =>
{
    if (string.IsNullOrWhiteSpace(code))
    {
        return Results.BadRequest("QR payload is required.");
    }

    var normalizedPayload = code.Trim();
    // A payload that already starts with the app's URI scheme is used as-is. Anything else is
    // percent-decoded first, so "a%20b" is encoded as "a b".
    var text = normalizedPayload.StartsWith("phonetopc://", StringComparison.OrdinalIgnoreCase)
        ? normalizedPayload
        : Uri.UnescapeDataString(normalizedPayload);
    // The length limit is checked after decoding, so it applies to the text that goes into the QR
    // code and not to the URL form.
    if (text.Length > 4_096)
    {
        return Results.BadRequest("QR payload is too long.");
    }

    using var generator = new QRCodeGenerator();
    // Error correction level Q lets roughly a quarter of the code's modules be damaged and still
    // read. This also makes the code denser for the same text.
    using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
#pragma warning disable CA1416
    using var qrCode = new PngByteQRCode(data);
    // GetGraphic's argument is pixels per module, so each QR module becomes an 8x8 pixel square in
    // the PNG.
    var bytes = qrCode.GetGraphic(8);
#pragma warning restore CA1416

    return Results.File(bytes, "image/png");
});

// Pairing re-reads options on each call, so PairingService always sees the current configuration.
app.MapPost("/api/srtgf", (PairRequest request, IConfiguration configuration, PairingService pairingService) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    PairResponse response;
    try
    {
        response = pairingService.Pair(options, request);
    }
    catch (PairingProtocolException exception)
    {
        // Only PairingProtocolException becomes a 400 response carrying its message. Any other
        // exception from Pair propagates out of the handler.
        return Results.BadRequest(new { error = exception.Message });
    }

    return Results.Ok(response);
});

app.MapGet("/api/qnlyj", () => Results.Ok(new { status = "ok" }));

// Streams the original file for a photo id found by FindPhotoAssetById's scan of sync libraries.
// It returns 404 for unknown ids, for missing files, and for vault or internal paths that are not
// vault items.
app.MapGet("/api/tasji/{id}", (
    string id,
    IConfiguration configuration,
    StoragePathService storagePathService,
    VaultService vault) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var storageRoot = storagePathService.ResolveStorageRoot(options);
        var (photo, filePath) = FindPhotoAssetById(options, storagePathService, id);
        if (photo is null)
        {
            return Results.NotFound();
        }

        // Stored paths may be absolute. An absolute path is made relative to the storage root so
        // the vault checks below always compare relative paths.
        var relativePath = Path.IsPathFullyQualified(photo.RelativeStoragePath)
            ? Path.GetRelativePath(Path.GetFullPath(storageRoot), Path.GetFullPath(photo.RelativeStoragePath))
            : photo.RelativeStoragePath;
        // A path under the vault or internal storage is served only when the vault service
        // classifies it as a vault item. Other paths skip the category check entirely.
        if ((VaultPathGuard.IsVaultRelativePath(relativePath) || VaultService.IsInternalStoragePath(relativePath))
            && vault.GetRelativePathCategory(options, relativePath) is not VaultPathCategory.VaultItem)
        {
            return Results.NotFound();
        }

        // The file can disappear between the scan and this point, so its existence is checked
        // again right before streaming.
        if (!File.Exists(filePath))
        {
            return Results.NotFound();
        }

        // Extensions the provider doesn't recognize are sent as application/octet-stream.
        var contentType = new FileExtensionContentTypeProvider().TryGetContentType(filePath, out var resolvedContentType)
            ? resolvedContentType
            : "application/octet-stream";

        // Range processing lets clients request partial content, for example to seek within a
        // video.
        return Results.File(filePath, contentType, enableRangeProcessing: true);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Serves a file from a named library through query parameters libraryId and path. The library id
// is matched case-insensitively.
app.MapGet("/api/asxvc", (
    string libraryId,
    string path,
    HttpContext httpContext,
    IConfiguration configuration,
    StoragePathService storagePathService) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { error = "Library not found" });
    }

    // Vault-prefixed paths are answered with the same 404 as a missing file, so this route doesn't
    // reveal whether vault content exists. The check runs before any path resolution.
    if (VaultPathGuard.TryStripVaultPrefix(path ?? string.Empty, out _))
    {
        return Results.NotFound(new { error = "File not found" });
    }

    try
    {
        // Path resolution failures, such as a path the service refuses to resolve, surface as
        // InvalidOperationException and are turned into a 400 below.
        var filePath = storagePathService.ResolveLibraryDirectory(options, library, path);
        if (!File.Exists(filePath))
        {
            return Results.NotFound(new { error = "File not found" });
        }

        var contentType = contentTypeProvider.TryGetContentType(filePath, out var resolvedContentType)
            ? resolvedContentType
            : "application/octet-stream";

        // Sets Cache-Control from the "v" query value. Only this file route applies the cache
        // hint.
        ApplyCacheHint(httpContext);
        return Results.File(filePath, contentType, enableRangeProcessing: true);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Builds a thumbnail for a normalized region without naming a library or path. The thumbnail
// service decides which image the region refers to.
app.MapGet("/api/waypv", (
    int x,
    int y,
    int width,
    int height,
    int maxWidth,
    int maxHeight,
    int quality,
    IConfiguration configuration,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // Width and height are clamped to at least 1, so a zero or negative size becomes 1 instead of
    // an empty region. For example, width -5 becomes 1. False from the service becomes 404.
    if (!thumbnails.TryCreateRegionThumbnail(
            options,
            new NormalizedRegion(x, y, Math.Max(width, 1), Math.Max(height, 1)),
            maxWidth,
            maxHeight,
            quality,
            out var metadata,
            out var bytes))
    {
        return Results.NotFound();
    }

    return Results.File(bytes, metadata.MimeType);
});

// Produces a thumbnail for a photo id. It uses the same full library scan as the original-file
// route, so the cost grows with the number of files before a match.
app.MapGet("/api/etjtm", (
    string id,
    int maxWidth,
    int maxHeight,
    int quality,
    IConfiguration configuration,
    StoragePathService storagePathService,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var (photo, filePath) = FindPhotoAssetById(options, storagePathService, id);
        // The conditions are evaluated left to right and stop at the first true one. A thumbnail
        // is generated only after the photo has been found and its path has passed both vault and
        // internal-storage checks.
        if (photo is null
            || VaultPathGuard.IsVaultRelativePath(photo.RelativeStoragePath)
            || VaultService.IsInternalStoragePath(photo.RelativeStoragePath)
            || !thumbnails.TryCreateThumbnail(options, photo, filePath, maxWidth, maxHeight, quality, out var metadata, out var bytes))
        {
            return Results.NotFound();
        }

        return Results.File(bytes, metadata.MimeType);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Returns a preview from the first sync library subfolder, in case-insensitive name order, that
// contains a previewable image the thumbnail service accepts. Images directly in a library root
// are not considered, because only subdirectories are enumerated.
app.MapGet("/api/rhsbg", (
    int maxWidth,
    int maxHeight,
    int quality,
    IConfiguration configuration,
    StoragePathService storagePathService,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();

    // Libraries whose directory can't be resolved or doesn't exist are skipped rather than failing
    // the whole request.
    foreach (var library in options.Libraries.Where(library => library.Sync))
    {
        string libraryDirectory;
        try
        {
            libraryDirectory = storagePathService.ResolveLibraryDirectory(options, library, null);
        }
        catch (InvalidOperationException)
        {
            continue;
        }

        if (!Directory.Exists(libraryDirectory))
        {
            continue;
        }

        // Sorting makes the chosen preview stable across calls no matter what order the file
        // system returns directories in.
        foreach (var folder in Directory.EnumerateDirectories(libraryDirectory).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var (absolutePath, _) = StoragePathService.FindFirstPreviewableImage(folder);
            if (absolutePath is null || !thumbnails.TryCreateFolderPreview(options, library, absolutePath, maxWidth, maxHeight, quality, out _, out _, out var bytes))
            {
                continue;
            }

            // The content type is fixed to WebP for folder previews. The metadata outputs from the
            // service are discarded.
            return Results.File(bytes, "image/webp");
        }
    }

    return Results.NotFound();
});

// Previews one specific folder. FolderPreviewPath.TryParse must yield a library and a relative
// folder, otherwise the request is rejected with 400.
app.MapGet("/api/rhsbg/{**path}", (
    string? path,
    int maxWidth,
    int maxHeight,
    int quality,
    IConfiguration configuration,
    StoragePathService storagePathService,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // Parsing happens before any file system access, so malformed paths never reach
    // ResolveLibraryDirectory.
    if (!FolderPreviewPath.TryParse(options, path, out var preview))
    {
        return Results.BadRequest(new { error = "Path must point to a specific folder." });
    }

    try
    {
        var folderPath = storagePathService.ResolveLibraryDirectory(options, preview.Library, preview.RelativeFolderPath);
        if (!Directory.Exists(folderPath))
        {
            return Results.NotFound();
        }

        var (absolutePath, _) = StoragePathService.FindFirstPreviewableImage(folderPath);
        if (absolutePath is null || !thumbnails.TryCreateFolderPreview(
                options,
                preview.Library,
                absolutePath,
                maxWidth,
                maxHeight,
                quality,
                out _,
                out _,
                out var bytes))
        {
            return Results.NotFound();
        }

        return Results.File(bytes, "image/webp");
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Serves a file by path from the first configured library, in configuration order and whatever its
// Sync flag. It sets no cache hint and enables no range processing.
app.MapGet("/api/asxvc/{**path}", (
    string? path,
    IConfiguration configuration,
    StoragePathService storagePathService) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    if (VaultPathGuard.TryStripVaultPrefix(path ?? string.Empty, out _))
    {
        return Results.NotFound();
    }

    // With no libraries configured this returns 400 instead of 404, which separates a
    // configuration problem from a missing file.
    var library = options.Libraries.FirstOrDefault();
    if (library is null)
    {
        return Results.BadRequest(new { error = "No sync library is configured" });
    }

    try
    {
        var filePath = storagePathService.ResolveLibraryDirectory(options, library, path);
        if (!File.Exists(filePath))
        {
            return Results.NotFound();
        }

        var contentType = new FileExtensionContentTypeProvider().TryGetContentType(filePath, out var resolvedContentType)
            ? resolvedContentType
            : "application/octet-stream";

        return Results.File(filePath, contentType);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Region thumbnail for a file inside a library. libraryId is optional and defaults to the first
// configured library, and path selects the file.
app.MapGet("/api/niclf", (
    int x,
    int y,
    int width,
    int height,
    int maxWidth,
    int maxHeight,
    int quality,
    string? libraryId,
    string? path,
    IConfiguration configuration,
    StoragePathService storagePathService,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // The first library is needed only to supply a default id. With an empty library list the
    // request stops here with 400.
    var library = options.Libraries.FirstOrDefault();
    if (library is null)
    {
        return Results.BadRequest(new { error = "No sync library is configured" });
    }

    if (VaultPathGuard.TryStripVaultPrefix(path ?? string.Empty, out _))
    {
        return Results.NotFound();
    }

    try
    {
        // A blank or missing libraryId falls back to the first library's id, so "?libraryId=" and
        // an absent parameter behave the same.
        var resolvedLibraryId = string.IsNullOrWhiteSpace(libraryId) ? library.Id : libraryId;
        // First throws InvalidOperationException when no library matches the id. The catch below
        // turns an unknown id into a 400 with that message.
        var resolvedLibrary = options.Libraries.First(candidate =>
            string.Equals(candidate.Id, resolvedLibraryId, StringComparison.OrdinalIgnoreCase));
        var filePath = storagePathService.ResolveLibraryDirectory(options, resolvedLibrary, path);
        if (!File.Exists(filePath))
        {
            return Results.NotFound();
        }

        if (!thumbnails.TryCreateLibraryRegionThumbnail(
                options,
                resolvedLibrary,
                filePath,
                new NormalizedRegion(x, y, Math.Max(width, 1), Math.Max(height, 1)),
                maxWidth,
                maxHeight,
                quality,
                out var metadata,
                out var bytes))
        {
            return Results.NotFound();
        }

        return Results.File(bytes, metadata.MimeType);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Full-image thumbnail for a library file identified by library id and path. An unknown library, a
// vault path or a missing file all give 404.
app.MapGet("/api/hehkq", (
    string libraryId,
    string path,
    int maxWidth,
    int maxHeight,
    int quality,
    IConfiguration configuration,
    StoragePathService storagePathService,
    PhotoThumbnailService thumbnails) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound();
    }

    if (VaultPathGuard.TryStripVaultPrefix(path ?? string.Empty, out _))
    {
        return Results.NotFound();
    }

    try
    {
        var filePath = storagePathService.ResolveLibraryDirectory(options, library, path);
        if (!File.Exists(filePath))
        {
            return Results.NotFound();
        }

        if (!thumbnails.TryCreateLibraryThumbnail(
                options,
                library,
                filePath,
                maxWidth,
                maxHeight,
                quality,
                out var metadata,
                out var bytes))
        {
            return Results.NotFound();
        }

        return Results.File(bytes, metadata.MimeType);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Storage summary whose total counts library bytes plus trash bytes. The thumbnail cache size is
// reported separately and is not included in the total.
app.MapGet("/api/eulk", (
    IConfiguration configuration,
    StoragePathService storagePathService,
    ThumbnailCacheService thumbnailCacheService,
    TrashService trashService) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var libraries = options.Libraries
            .Select(library => BuildLibraryStorageSummary(library, options, storagePathService))
            .ToArray();

        var trash = trashService.GetSummary(options);
        var cacheUsage = GetDirectoryUsage(thumbnailCacheService.ResolveCacheRoot(options));
        var disk = GetDiskUsage(storagePathService.ResolveStorageRoot(options));
        // The storage root is resolved a second time here. Upload limits are clamped so the
        // response never reports a zero or negative limit (MinFreeDiskBytes is clamped at 0
        // instead of 1).
        var response = new StorageSummary(
            StorageRoot: storagePathService.ResolveStorageRoot(options),
            TotalBytes: libraries.Sum(library => library.Bytes) + trash.Bytes,
            Libraries: libraries,
            DiskFreeBytes: disk.FreeBytes,
            DiskTotalBytes: disk.TotalBytes,
            MaxUploadFilesPerRequest: Math.Max(options.MaxUploadFilesPerRequest, 1),
            MaxUploadFileBytes: Math.Max(options.MaxUploadFileBytes, 1),
            MaxUploadRequestBytes: Math.Max(options.MaxUploadRequestBytes, 1),
            MinFreeDiskBytes: Math.Max(options.MinFreeDiskBytes, 0),
            BlockedUploadExtensions: NormalizeExtensions(options.BlockedUploadExtensions),
            SupportsDuplicateSkip: true,
            DuplicateSkipMode: "sha256_same_name_size",
            TrashBytes: trash.Bytes,
            TrashCount: trash.Count,
            TrashRetentionDays: Math.Max(options.TrashRetentionDays, 1),
            ThumbnailCacheBytes: cacheUsage.Bytes,
            ThumbnailCacheFileCount: cacheUsage.FileCount,
            GeneratedAtUtc: DateTimeOffset.UtcNow);

        return Results.Ok(response);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Same summary as the route above, except that TotalBytes also includes the thumbnail cache. For
// example, 10 GB of libraries plus 1 GB of trash plus 200 MB of cache gives a total of 11.2 GB.
app.MapGet("/api/azil", (
    IConfiguration configuration,
    StoragePathService storagePathService,
    ThumbnailCacheService thumbnailCacheService,
    TrashService trashService) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var libraries = options.Libraries
            .Select(library => BuildLibraryStorageSummary(library, options, storagePathService))
            .ToArray();

        var trash = trashService.GetSummary(options);
        var cacheRoot = thumbnailCacheService.ResolveCacheRoot(options);
        var cacheUsage = GetDirectoryUsage(cacheRoot);
        var disk = GetDiskUsage(storagePathService.ResolveStorageRoot(options));
        var response = new StorageSummary(
            StorageRoot: storagePathService.ResolveStorageRoot(options),
            TotalBytes: libraries.Sum(library => library.Bytes) + trash.Bytes + cacheUsage.Bytes,
            Libraries: libraries,
            DiskFreeBytes: disk.FreeBytes,
            DiskTotalBytes: disk.TotalBytes,
            MaxUploadFilesPerRequest: Math.Max(options.MaxUploadFilesPerRequest, 1),
            MaxUploadFileBytes: Math.Max(options.MaxUploadFileBytes, 1),
            MaxUploadRequestBytes: Math.Max(options.MaxUploadRequestBytes, 1),
            MinFreeDiskBytes: Math.Max(options.MinFreeDiskBytes, 0),
            BlockedUploadExtensions: NormalizeExtensions(options.BlockedUploadExtensions),
            SupportsDuplicateSkip: true,
            DuplicateSkipMode: "sha256_same_name_size",
            TrashBytes: trash.Bytes,
            TrashCount: trash.Count,
            TrashRetentionDays: Math.Max(options.TrashRetentionDays, 1),
            ThumbnailCacheBytes: cacheUsage.Bytes,
            ThumbnailCacheFileCount: cacheUsage.FileCount,
            GeneratedAtUtc: DateTimeOffset.UtcNow);

        return Results.Ok(response);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Upload policy for clients: per-library allowed extensions plus global limits. It reads only
// configuration and touches no files.
app.MapGet("/api/oasvc", (IConfiguration configuration) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // A library with a blank name is shown by its id, and its allowed extensions go through the
    // same normalization as the blocked list.
    var libraries = options.Libraries
        .Select(library => new UploadPolicyLibrarySummary(
            library.Id,
            string.IsNullOrWhiteSpace(library.Name) ? library.Id : library.Name,
            NormalizeExtensions(library.AllowedUploadExtensions)))
        .ToArray();

    var response = new UploadPolicySummary(
        Libraries: libraries,
        MaxUploadFilesPerRequest: Math.Max(options.MaxUploadFilesPerRequest, 1),
        MaxUploadFileBytes: Math.Max(options.MaxUploadFileBytes, 1),
        MaxUploadRequestBytes: Math.Max(options.MaxUploadRequestBytes, 1),
        BlockedUploadExtensions: NormalizeExtensions(options.BlockedUploadExtensions),
        SupportsDuplicateSkip: true,
        DuplicateSkipMode: "sha256_same_name_size",
        GeneratedAtUtc: DateTimeOffset.UtcNow);

    return Results.Ok(response);
});

// Permanently empties the trash and returns the service's result as-is.
app.MapDelete("/api/eulk/trash", (
    IConfiguration configuration,
    TrashService trashService,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var result = trashService.Empty(options);
    // A security event is written only when at least one file was deleted, so emptying an already
    // empty trash leaves no log entry.
    if (result.DeletedCount > 0)
    {
        securityEvents.Append(
            options,
            "warning",
            "trash.emptied",
            "Geri donusum kutusu bosaltildi",
            $"{result.DeletedCount} dosya kalici olarak silindi, {result.FreedBytes} byte bosaldi.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());
    }

    return Results.Ok(result);
});

// Restores one trash entry and logs it. A failure reported by the service as
// InvalidOperationException becomes a 400 with no log entry.
app.MapPost("/api/eulk/trash/{trashId}/restore", (
    string trashId,
    IConfiguration configuration,
    StoragePathService storagePathService,
    TrashService trashService,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var result = trashService.Restore(options, trashId, storagePathService);
        // The log message mentions the new path only when the restore had to rename the file to
        // avoid a conflict. The client id header and the remote IP are recorded, and the IP may be
        // null.
        securityEvents.Append(
            options,
            "info",
            "files.restored",
            "Dosya geri yuklendi",
            result.ConflictRenamed
                ? $"{result.Entry.OriginalRelativePath} geri donusum kutusundan {result.RestoredRelativePath} olarak geri yuklendi."
                : $"{result.Entry.OriginalRelativePath} geri donusum kutusundan geri yuklendi.",
            httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            httpContext.Connection.RemoteIpAddress?.ToString());
        return Results.Ok(new
        {
            restored = true,
            entry = result.Entry,
            restoredRelativePath = result.RestoredRelativePath,
            conflictRenamed = result.ConflictRenamed
        });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Vault status for the session token in the request header. A missing header yields an empty
// string, and the service decides what status that means.
app.MapGet("/api/asxvc/vault/status", async Task<IResult> (
    HttpContext context,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    var sessionToken = context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString();
    var status = await vault.GetStatusAsync(sessionToken, cancellationToken);
    return Results.Ok(status);
});

app.MapPost("/api/asxvc/vault/setup", async Task<IResult> (
    VaultSetupRequest request,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        var token = await vault.SetupAsync(request.Password, request.Recovery, cancellationToken);
        // Returns a session token right after setup. The 900-second expiry (15 minutes) is a
        // constant in this response, not a value read from the service.
        return Results.Ok(new { vaultSessionToken = token, expiresInSeconds = 900 });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// A null token from the service means the password was wrong and gives a JSON 401. Otherwise the
// session token and the same fixed 900-second expiry are returned.
app.MapPost("/api/asxvc/vault/unlock", async Task<IResult> (
    VaultUnlockRequest request,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    var token = await vault.UnlockWithPasswordAsync(request.Password, cancellationToken);
    return token is null
        ? Results.Json(new { error = "Vault password is incorrect." }, statusCode: StatusCodes.Status401Unauthorized)
        : Results.Ok(new { vaultSessionToken = token, expiresInSeconds = 900 });
});

app.MapPost("/api/asxvc/vault/recover", async Task<IResult> (
    VaultRecoveryRequest request,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    var token = await vault.UnlockWithRecoveryAsync(request.Answers, cancellationToken);
    return token is null
        ? Results.Json(new { error = "Security answers are incorrect." }, statusCode: StatusCodes.Status401Unauthorized)
        : Results.Ok(new { vaultSessionToken = token, expiresInSeconds = 900 });
});

// Ends the vault session named in the header and always returns 204, whether or not that session
// existed.
app.MapDelete("/api/asxvc/vault/session", (HttpContext context, VaultService vault) =>
{
    vault.Lock(context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString());
    return Results.NoContent();
});

// The vault service signals a missing or expired session by throwing UnauthorizedAccessException,
// which this route maps to a 401 with a "locked" message.
app.MapGet("/api/asxvc/vault/items", async Task<IResult> (
    HttpContext context,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        var items = await vault.ListAsync(context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString(), cancellationToken);
        return Results.Ok(items);
    }
    catch (UnauthorizedAccessException)
    {
        return Results.Json(new { error = "Vault is locked." }, statusCode: StatusCodes.Status401Unauthorized);
    }
});

// Adds an uploaded form file to the vault. A blank content type falls back to
// application/octet-stream. DisableAntiforgery lets this form-bound endpoint accept posts without
// an antiforgery token.
app.MapPost("/api/asxvc/vault/items", async Task<IResult> (
    HttpContext context,
    IFormFile file,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        await using var input = file.OpenReadStream();
        var item = await vault.AddAsync(
            context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString(),
            input,
            file.FileName,
            string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
            file.Length,
            cancellationToken);
        return Results.Ok(item);
    }
    catch (UnauthorizedAccessException)
    {
        return Results.Json(new { error = "Vault is locked." }, statusCode: StatusCodes.Status401Unauthorized);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
}).DisableAntiforgery();

// Streams a vault item directly to the response body instead of returning an IResult. The status
// code and headers are set on the context, and the item lookup runs first so a missing item gives
// 404 before any bytes are written.
app.MapGet("/api/asxvc/vault/items/{id}/content", async (
    string id,
    HttpContext context,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        var token = context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString();
        var item = await vault.GetItemAsync(token, id, cancellationToken);
        if (item is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = item.ContentType;
        // The filename* form carries a percent-encoded UTF-8 name, so non-ASCII item names survive
        // in the header. "attachment" asks the client to download rather than display the content.
        context.Response.Headers.ContentDisposition = $"attachment; filename*=UTF-8''{Uri.EscapeDataString(item.Name)}";
        // Headers have to be set before this call, because they can't be changed once the body
        // starts streaming.
        await vault.WriteContentAsync(token, id, context.Response.Body, cancellationToken);
    }
    catch (UnauthorizedAccessException)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
    catch (FileNotFoundException)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
});

// A false result from DeleteAsync means no such item and gives 404, while a locked session gives
// 401.
app.MapDelete("/api/asxvc/vault/items/{id}", async Task<IResult> (
    string id,
    HttpContext context,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        var deleted = await vault.DeleteAsync(context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString(), id, cancellationToken);
        return deleted ? Results.NoContent() : Results.NotFound();
    }
    catch (UnauthorizedAccessException)
    {
        return Results.Json(new { error = "Vault is locked." }, statusCode: StatusCodes.Status401Unauthorized);
    }
});

// Changes the vault password under an unlocked session. Password rules enforced by the service
// come back as InvalidOperationException and become a 400.
app.MapPut("/api/asxvc/vault/password", async Task<IResult> (
    VaultPasswordChangeRequest request,
    HttpContext context,
    VaultService vault,
    CancellationToken cancellationToken) =>
{
    try
    {
        await vault.ChangePasswordAsync(
            context.Request.Headers["X-PhoneToPC-Vault-Session"].ToString(),
            request.NewPassword,
            cancellationToken);
        return Results.NoContent();
    }
    catch (UnauthorizedAccessException)
    {
        return Results.Json(new { error = "Vault is locked." }, statusCode: StatusCodes.Status401Unauthorized);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

// Runs a duplicate scan on every call and returns the result. The request's cancellation token is
// passed on so an aborted request can stop the scan.
app.MapGet("/api/ioxvo", async Task<IResult> (
    DuplicatePhotoService duplicates,
    CancellationToken cancellationToken) =>
{
    var result = await duplicates.ScanAsync(cancellationToken);
    return Results.Ok(result);
});

// Clears the thumbnail cache through ClearThumbnailCache and logs an event only when files were
// actually removed.
app.MapDelete("/api/bodthumbnails", (
    IConfiguration configuration,
    ThumbnailCacheService thumbnailCacheService,
    SecurityEventLogService securityEvents,
    HttpContext httpContext) =>
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    try
    {
        var result = ClearThumbnailCache(thumbnailCacheService.ResolveCacheRoot(options));
        if (result.DeletedCount > 0)
        {
            securityEvents.Append(
                options,
                "info",
                "storage.thumbnail_cache_cleared",
                "Thumbnail cache temizlendi",
                $"{result.DeletedCount} cache dosyasi silindi, {result.FreedBytes} byte bosaldi.",
                httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                httpContext.Connection.RemoteIpAddress?.ToString());
        }

        return Results.Ok(result);
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
});

}

/// <summary>
/// Finds a photo by id by scanning every file in every sync library in order. For each file it
/// extracts metadata and builds a DashboardPhotoAsset, then compares its generated id
/// case-insensitively with the requested one. It returns the first match, or (null, empty string)
/// when nothing matches. Cost is linear in the number of files scanned.
/// </summary>
static (DashboardPhotoAsset? Photo, string FilePath) FindPhotoAssetById(
    PersonalCloudOptions options,
    StoragePathService storagePathService,
    string id)
{
    // Resolved outside any try, so a failure here propagates to the calling endpoint, which turns
    // it into a 400.
    var storageRoot = storagePathService.ResolveStorageRoot(options);
    foreach (var library in options.Libraries.Where(library => library.Sync))
    {
        string libraryDirectory;
        try
        {
            libraryDirectory = storagePathService.ResolveLibraryDirectory(options, library, null);
        }
        catch (InvalidOperationException)
        {
            continue;
        }

        if (!Directory.Exists(libraryDirectory))
        {
            continue;
        }

        // Enumeration and the per-file read check are both bounded by the storage root. Files the
        // guard rejects are skipped rather than aborting the scan.
        foreach (var filePath in FilesystemOperationGuard.EnumerateFilesSafely(storageRoot, libraryDirectory))
        {
            if (!FilesystemOperationGuard.CanSafelyOpenForReading(storageRoot, filePath))
            {
                continue;
            }

            // Metadata is extracted before the id comparison because the asset record needs it.
            // Files that fail with IO or access errors are skipped.
            FileMetadata metadata;
            try
            {
                metadata = PhotoMetadataExtractor.Extract(filePath);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // Produces a slash-separated path relative to the storage root. The library id is then
            // prefixed when the path doesn't already start with it.
            var relativePath = VaultPathGuard.ToRelativePath(storageRoot, filePath);
            // For example, a library with id "cam" and relative path "trip/a b.jpg" becomes
            // "cam/trip/a b.jpg". The ContentPath then drops that first segment and escapes the
            // rest, giving "/api/tasji/cam/trip/a%20b.jpg".
            if (!relativePath.StartsWith(library.Id + "/", StringComparison.OrdinalIgnoreCase))
            {
                relativePath = $"{library.Id}/{relativePath}";
            }

            var photo = new DashboardPhotoAsset(
                Id: BackupMetadataService.CreateFileId(filePath),
                LibraryId: library.Id,
                LibraryName: string.IsNullOrWhiteSpace(library.Name) ? library.Id : library.Name,
                FileName: Path.GetFileName(filePath),
                RelativeStoragePath: relativePath,
                ContentPath: $"/api/tasji/{library.Id}/{string.Join("/", relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(Uri.EscapeDataString))}",
                ThumbnailPath: null,
                MimeType: metadata.MimeType,
                SizeBytes: metadata.SizeBytes,
                CapturedAt: metadata.Taken,
                ModifiedAt: new FileInfo(filePath).LastWriteTimeUtc,
                Width: metadata.Width,
                Height: metadata.Height,
                IsFavorite: false,
                Tags: Array.Empty<string>(),
                Hash: null);

            // The id comes from CreateFileId on the absolute file path, so the same file yields
            // the same id on every scan as long as it stays where it is.
            if (string.Equals(photo.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return (photo, filePath);
            }
        }
    }

    // An empty FilePath goes with a null photo. Callers check the photo before using the path.
    return (null, string.Empty);
}

/// <summary>
/// Deletes every cache file it can, then removes the directories left empty. It returns the count
/// of files deleted and the bytes they freed. A missing cache root gives (0, 0).
/// </summary>
static StorageCleanupResult ClearThumbnailCache(string cacheRoot)
{
    if (!Directory.Exists(cacheRoot))
    {
        return new StorageCleanupResult(0, 0);
    }

    var deleted = 0;
    long freedBytes = 0;
    var root = new DirectoryInfo(cacheRoot);
    // Each file is bracketed by EnterOperation and ExitOperation, and the finally block releases
    // the token even when the delete throws.
    foreach (var file in FilesystemOperationGuard.EnumerateFiles(root))
    {
        var token = FilesystemOperationGuard.EnterOperation(file);
        try
        {
            // The length is read before the delete, and both counters change only after Delete
            // returns, so files that fail to delete are not counted as freed.
            var length = file.Length;
            file.Delete();
            freedBytes += length;
            deleted++;
        }
        catch (IOException)
        {
            // Canonical thumbnail cache is allowed to have transient locks.
        }
        catch (UnauthorizedAccessException)
        {
            // Keep scanning other cache files.
        }
        finally
        {
            FilesystemOperationGuard.ExitOperation(token);
        }
    }

    // Deeper paths are longer, so sorting by length descending removes child directories before
    // their parents. For example, cache/a/b is removed first, which leaves cache/a empty and
    // removable in the same pass.
    foreach (var directory in Directory.EnumerateDirectories(cacheRoot, "*", SearchOption.AllDirectories)
                 .OrderByDescending(path => path.Length))
    {
        try
        {
            // Only empty directories are removed; the non-recursive delete never removes contents.
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory, false);
            }
        }
        catch (IOException)
        {
            // A background reader may still own a thumbnail; the directory is cache-only.
        }
        catch (UnauthorizedAccessException)
        {
            // Keep scanning other cache directories.
        }
    }

    return new StorageCleanupResult(deleted, freedBytes);
}

/// <summary>
/// A request carrying a "v" fingerprint is cached for 31536000 seconds (one year) and marked
/// immutable. Without it the response is cached privately for 86400 seconds (one day).
/// </summary>
static void ApplyCacheHint(HttpContext context)
{
    var fingerprint = context.Request.Query["v"].ToString();
    context.Response.Headers.CacheControl = string.IsNullOrWhiteSpace(fingerprint)
        ? "private, max-age=86400"
        : "private, max-age=31536000, immutable";
}

/// <summary>
/// Normalizes each entry, drops invalid ones, and removes case-insensitive duplicates. The result
/// is sorted, so [".JPG", "png", "jpg"] becomes [".jpg", ".png"]. A null input gives an empty
/// array.
/// </summary>
static string[] NormalizeExtensions(IEnumerable<string>? extensions)
{
    return (extensions ?? Array.Empty<string>())
        .Select(NormalizeExtension)
        .Where(extension => extension != "unknown")
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(extension => extension, StringComparer.OrdinalIgnoreCase)
        .ToArray();
}

/// <summary>
/// Trims, lowercases and strips leading dots, then adds a single dot back. For example, " ..JPG "
/// becomes ".jpg".
/// </summary>
static string NormalizeExtension(string extension)
{
    var value = (extension ?? string.Empty).Trim().ToLowerInvariant().TrimStart('.');
    // Empty values, and values with any character that is not a letter or digit, become the
    // "unknown" marker that NormalizeExtensions filters out. For example, "tar.gz" fails because
    // of its inner dot.
    return value.Length == 0 || value.Any(ch => !char.IsLetterOrDigit(ch))
        ? "unknown"
        : "." + value;
}

/// <summary>
/// Sums file sizes and counts files under a directory, counting only files the guard allows
/// reading. A missing directory gives (0, 0).
/// </summary>
static DirectoryUsage GetDirectoryUsage(string directory)
{
    if (!Directory.Exists(directory))
    {
        return new DirectoryUsage(0, 0);
    }

    long bytes = 0;
    var fileCount = 0;
    var root = new DirectoryInfo(directory);
    foreach (var file in FilesystemOperationGuard.EnumerateFiles(root))
    {
        if (!FilesystemOperationGuard.CanSafelyOpenForReading(root, file))
        {
            continue;
        }

        bytes += file.Length;
        fileCount++;
    }

    return new DirectoryUsage(bytes, fileCount);
}

/// <summary>
/// Returns the larger of the per-request and per-file limits, so a single file at the per-file
/// maximum always fits. For example, a request limit of 100 MB and a file limit of 500 MB yields
/// 500 MB.
/// </summary>
static long MaxUploadRequestBytes(IConfiguration configuration)
{
    var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    return Math.Max(options.MaxUploadRequestBytes, options.MaxUploadFileBytes);
}

/// <summary>
/// Reports free and total space for the volume whose root the anchor path resolves to. A blank or
/// missing path, or one with no root, gives zeros.
/// </summary>
static DiskUsage GetDiskUsage(string anchorPath)
{
    if (string.IsNullOrWhiteSpace(anchorPath) || !Directory.Exists(anchorPath))
    {
        return new DiskUsage(0, 0);
    }

    // The path is made absolute first, so a relative anchor still yields the root of the volume it
    // actually resolves to.
    var rootPath = Path.GetPathRoot(Path.GetFullPath(anchorPath));
    if (string.IsNullOrWhiteSpace(rootPath))
    {
        return new DiskUsage(0, 0);
    }

    // AvailableFreeSpace is the space available to the current user, which can be less than the
    // volume's total free space.
    var driveInfo = new DriveInfo(rootPath);
    return new DiskUsage(driveInfo.AvailableFreeSpace, driveInfo.TotalSize);
}

}

/// <summary>
/// Request body carrying the relative paths of the files to archive.
/// </summary>
public sealed record ArchiveFilesRequest(string[] Paths);

/// <summary>
/// One file to archive: its storage-relative path, its absolute path on disk, and its size in
/// bytes.
/// </summary>
public sealed record ArchiveFileItem(
    string RelativePath,
    string FullPath,
    long Length);
