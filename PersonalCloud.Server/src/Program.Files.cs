/*
 * Registers minimal-API routes for library files and a mobile bridge: ZIP downloads of chosen
 * files and folders, image and video edit requests, thumbnails, and device inventory, command and
 * file-transfer routes. Most handlers bind the PersonalCloud configuration section on each
 * request, falling back to a default options object, and turn service exceptions into HTTP
 * results, mostly KeyNotFoundException or FileNotFoundException to 404 and
 * InvalidOperationException to 400. The archive route gathers files into a list while summing
 * their sizes, enforces a file-count and a byte limit, writes the ZIP to a temporary file under
 * the storage root and deletes it once the response has completed. The private helpers at the end
 * do that route's path cleanup, size totals, entry naming and file removal.
 */
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

public partial class Program
{
    /// <summary>
    /// Adds every route below to app; the handlers get their services from dependency injection per
    /// request and capture no state between calls.
    /// </summary>
    private static void MapFiles(WebApplication app)
    {
        // The flow is: resolve the library, clean the requested paths, check the count, expand
        // folders into files while summing sizes, re-check count and total size, then stream
        // everything into a temporary ZIP that is sent back and removed afterwards.
        app.MapPost("/api/libraries/{libraryId}/files/archive", async (
            string libraryId,
            ArchiveFilesRequest? requestBody,
            IConfiguration configuration,
            StoragePathService storagePathService,
            SecurityEventLogService securityEvents,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            // Bound again on every request; a missing section yields a new default options object
            // rather than null.
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();

            // Ids match case-insensitively, and if several libraries share an id the first one in
            // configuration wins.
            var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
            if (library is null)
            {
                return Results.NotFound(new { error = "Library not found" });
            }

            // Blank entries are dropped both before and after normalization, since a path like "/"
            // or " \\ " only becomes empty once trimmed; duplicates are then removed ignoring
            // case, so "Photos/a.jpg" and "photos/A.JPG" count once.
            var requestedPaths = (requestBody?.Paths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeArchivePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Reached when the body is missing, has no paths, or every path was blank after
            // cleanup.
            if (requestedPaths.Length == 0)
            {
                return Results.BadRequest(new { error = "Arsivlenecek dosya bulunamadi." });
            }

            // The configured upload limit is clamped to 1..200: a setting of 0 gives 1, 50 stays
            // 50 and 500 becomes 200.
            var maxFilesPerArchive = Math.Min(Math.Max(options.MaxUploadFilesPerRequest, 1), 200);
            // This first check counts requested paths only, before any disk access; folders are
            // counted again after they are expanded.
            if (requestedPaths.Length > maxFilesPerArchive)
            {
                // The security log gets the client id header (empty string when absent) and the
                // remote IP, which may be null.
                securityEvents.Append(
                    options,
                    "warning",
                    "files.archive.too_many",
                    "Cok fazla dosya arsivi reddedildi",
                    $"{library.Id} kutuphanesinde tek arsivde {requestedPaths.Length} dosya istenildi.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());
                return Results.Json(new
                {
                    error = "Tek ZIP icin cok fazla dosya secildi. Daha kucuk parcalar halinde indir.",
                    limit = maxFilesPerArchive,
                    contained = requestedPaths.Length,
                }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            // The library root is the base against which every entry's relative path is computed.
            var libraryRoot = storagePathService.ResolveLibraryDirectory(options, library);
            var files = new List<ArchiveFileItem>();
            var skippedPaths = new List<string>();
            // Updated by AddArchiveFile through ref, so it reflects every file added so far across
            // all requested paths.
            long totalBytes = 0;
            foreach (var requestedPath in requestedPaths)
            {
                try
                {
                    // Each request path is resolved against the library by the storage service; if
                    // that resolution throws one of the caught exception types, the path is only
                    // skipped.
                    var target = storagePathService.ResolveLibraryDirectory(options, library, requestedPath);
                    // A plain file is added as one entry; a directory is expanded recursively
                    // below.
                    if (File.Exists(target))
                    {
                        AddArchiveFile(files, target, storagePathService.GetRelativePath(libraryRoot, target), ref totalBytes);
                        continue;
                    }

                    if (Directory.Exists(target))
                    {
                        // All files in all subfolders are listed lazily, and the loop stops as
                        // soon as the count passes the limit, so a folder of 5,000 files with a
                        // limit of 200 is read only up to file 201.
                        foreach (var filePath in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                        {
                            AddArchiveFile(files, filePath, storagePathService.GetRelativePath(libraryRoot, filePath), ref totalBytes);
                            if (files.Count > maxFilesPerArchive)
                            {
                                break;
                            }
                        }
                        continue;
                    }

                    // Paths that are neither an existing file nor a directory are recorded and
                    // skipped, not treated as an error.
                    skippedPaths.Add(requestedPath);
                }
                catch (OverflowException)
                {
                    return Results.Json(new { error = "Secili dosyalar tek ZIP icin cok buyuk." }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    skippedPaths.Add(requestedPath);
                }

                // Stops the outer loop too once a single file or a folder has pushed the count
                // over the limit.
                if (files.Count > maxFilesPerArchive)
                {
                    break;
                }
            }

            // Every path was missing or failed, so the 400 body lists the skipped paths for the
            // client.
            if (files.Count == 0)
            {
                return Results.BadRequest(new { error = "Arsivlenecek dosya bulunamadi.", skippedPaths });
            }

            // Because listing stops one file past the limit, contained here is at most limit + 1,
            // not the full number of files under the selected folders.
            if (files.Count > maxFilesPerArchive)
            {
                securityEvents.Append(
                    options,
                    "warning",
                    "files.archive.too_many",
                    "ZIP dosya adedi reddedildi",
                    $"{library.Id} kutuphanesinde klasor arsivi {files.Count} dosya ile limiti asti.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());
                return Results.Json(new
                {
                    error = "Secili klasorler tek ZIP icin cok fazla dosya iceriyor. Daha kucuk parcalar halinde indir.",
                    limit = maxFilesPerArchive,
                    contained = files.Count,
                }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            // 2147483648 bytes is 2 GiB, compared with the sum of uncompressed file lengths read
            // while listing.
            const long maxArchiveBytes = 2147483648;
            if (totalBytes > maxArchiveBytes)
            {
                securityEvents.Append(
                    options,
                    "warning",
                    "files.archive.too_large",
                    "ZIP boyutu reddedildi",
                    $"{library.Id} kutuphanesinde {files.Count} dosya tek ZIP boyut limitini asti.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());
                return Results.Json(new
                {
                    error = "Secili dosyalar tek ZIP icin cok buyuk. Daha kucuk parcalar halinde indir.",
                    totalBytes,
                    limit = maxArchiveBytes,
                }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            // Temporary archives live in a child folder of the storage root, created on demand.
            var tempRoot = storagePathService.ResolveChildPath(storagePathService.ResolveStorageRoot(options), ".phonetopc-archives");
            Directory.CreateDirectory(tempRoot);
            // A GUID in "N" format (32 hex digits, no hyphens) gives each request its own file
            // name, so concurrent downloads never share a file.
            var archivePath = Path.Combine(tempRoot, $"archive-{Guid.NewGuid():N}.zip");
            try
            {
                // The archive is disposed before the file stream, which writes the ZIP's central
                // directory; leaveOpen: false then closes the stream, so the file is complete
                // before it is returned.
                await using (var output = File.Create(archivePath))
                using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: false))
                {
                    // Names are compared ignoring case so that entries differing only in case are
                    // renamed rather than clashing on case-insensitive file systems when unpacked.
                    var usedEntryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files)
                    {
                        // Each name is sanitized first and then made unique, so two paths that
                        // sanitize to the same name still get distinct entries.
                        var entryName = UniqueArchiveEntryName(SafeArchiveEntryName(file.RelativePath), usedEntryNames);
                        // Fastest trades a larger archive for less CPU time while the request
                        // waits.
                        var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Fastest);
                        // These streams are disposed at the end of each iteration, which matters
                        // because a ZIP in Create mode allows only one open entry at a time.
                        await using var entryStream = entry.Open();
                        await using var input = File.OpenRead(file.FullPath);
                        // Cancellation stops the copy with an exception, and the catch below
                        // removes the partial archive.
                        await input.CopyToAsync(entryStream, cancellationToken);
                    }
                }

                // Logged once the ZIP is fully written, before the response is sent.
                securityEvents.Append(
                    options,
                    "info",
                    "files.archived",
                    "Dosyalar ZIP olarak indirildi",
                    $"{library.Id} kutuphanesinden {files.Count} dosya ZIP olarak hazirlandi.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());

                // Results.File streams from this path after the handler returns, so deletion is
                // deferred until the response has completed.
                httpContext.Response.OnCompleted(() =>
                {
                    TryDeleteFile(archivePath);
                    return Task.CompletedTask;
                });

                // The download name carries the library id and a UTC timestamp in
                // year-month-day-hour-minute-second form.
                var fileName = $"phonetopc-{library.Id}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip";
                return Results.File(archivePath, "application/zip", fileName);
            }
            catch
            {
                TryDeleteFile(archivePath);
                throw;
            }
        });

        // Forwards the edit to the image editing service and logs the source and the resulting
        // path.
        app.MapPost("/api/libraries/{libraryId}/images/edit", async (
            string libraryId,
            ImageEditRequest request,
            ImageEditingService imageEditing,
            IConfiguration configuration,
            SecurityEventLogService securityEvents,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Options are read only after a successful edit because they are needed solely for
                // the security log.
                var result = await imageEditing.EditAsync(libraryId, request, cancellationToken);
                var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
                securityEvents.Append(
                    options,
                    "info",
                    "image.edited",
                    "Fotoğraf düzenlendi",
                    $"{libraryId} kütüphanesinde {request.Path} dosyasından {result.RelativePath} oluşturuldu.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());
                return Results.Ok(result);
            }
            catch (FileNotFoundException ex)
            {
                // A missing source file becomes 404 carrying the service's message.
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                // Rejections raised by the editing service become 400 with its message.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Returns whatever capability description the video service reports, with no configuration
        // or library lookup.
        app.MapGet("/api/video-edits/capabilities", (VideoEditingService videoEditing) =>
        {
            return Results.Ok(videoEditing.GetCapabilities());
        });

        // Queues a video edit job rather than running it within the request.
        app.MapPost("/api/libraries/{libraryId}/videos/edit", async (
            string libraryId,
            VideoEditRequest request,
            VideoEditingService videoEditing,
            IConfiguration configuration,
            SecurityEventLogService securityEvents,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var summary = await videoEditing.CreateAsync(libraryId, request, cancellationToken);
                var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
                securityEvents.Append(
                    options,
                    "info",
                    "video.edit.queued",
                    "Video duzenleme siraya alindi",
                    $"{libraryId} kutuphanesinde {request.Path} dosyasi duzenleme sirasina alindi.",
                    httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                    httpContext.Connection.RemoteIpAddress?.ToString());
                // 202 Accepted points the client at the job status route below, which it can poll
                // by the returned id.
                return Results.Accepted($"/api/video-edits/{summary.Id}", summary);
            }
            catch (VideoEditorUnavailableException ex)
            {
                // When the video editor is unavailable, the client gets 503 instead of a 400,
                // signalling a server-side condition.
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (FileNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // A null summary from the service means no job with that id, answered with 404.
        app.MapGet("/api/video-edits/{id}", async (
            string id,
            VideoEditingService videoEditing,
            CancellationToken cancellationToken) =>
        {
            var summary = await videoEditing.GetAsync(id, cancellationToken);
            return summary is null
                ? Results.NotFound(new { error = "Video edit job not found." })
                : Results.Ok(summary);
        });

        // Same null-to-404 rule as the status route; otherwise the updated job summary is
        // returned.
        app.MapPost("/api/video-edits/{id}/cancel", async (
            string id,
            VideoEditingService videoEditing,
            CancellationToken cancellationToken) =>
        {
            var summary = await videoEditing.CancelAsync(id, cancellationToken);
            return summary is null
                ? Results.NotFound(new { error = "Video edit job not found." })
                : Results.Ok(summary);
        });

        // Serves a JPEG thumbnail for one library file, supporting conditional requests through a
        // weak ETag.
        app.MapGet("/api/libraries/{libraryId}/files/thumbnail", async (
            string libraryId,
            string path,
            int? width,
            int? quality,
            HttpContext httpContext,
            IConfiguration configuration,
            StoragePathService storagePathService,
            ThumbnailCacheService thumbnailCacheService,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
            if (library is null)
            {
                return Results.NotFound(new { error = "Library not found" });
            }

            try
            {
                // The path query value is resolved inside the library by the storage service
                // before existence is checked.
                var target = storagePathService.ResolveLibraryDirectory(options, library, path);
                if (!File.Exists(target))
                {
                    return Results.NotFound(new { error = "File not found" });
                }

                // Values are clamped instead of rejected: no width gives 320, 5000 gives 1600 and
                // 10 gives 48; quality 100 gives 90 and 5 gives 20.
                var requestedWidth = Math.Clamp(width ?? 320, 48, 1600);
                var requestedQuality = Math.Clamp(quality ?? 70, 20, 90);
                var fileInfo = new FileInfo(target);
                // The tag combines the file's last-write ticks, its length, the width and the
                // quality, all in hex, so changing the file or the requested size or quality
                // produces a new tag.
                var etag = $"W/\"{fileInfo.LastWriteTimeUtc.Ticks:x}-{fileInfo.Length:x}-{requestedWidth:x}-{requestedQuality:x}\"";
                // The header is compared as one exact string, so only a request carrying this
                // single tag unchanged gets 304.
                if (string.Equals(httpContext.Request.Headers.IfNoneMatch.ToString(), etag, StringComparison.Ordinal))
                {
                    httpContext.Response.Headers.ETag = etag;
                    // The tag is repeated on the 304 so the client keeps a current validator.
                    return Results.StatusCode(StatusCodes.Status304NotModified);
                }

                // Caching headers are set before the thumbnail is produced so that they go out
                // with the image bytes.
                ApplyCacheHint(httpContext);
                httpContext.Response.Headers.LastModified = fileInfo.LastWriteTimeUtc.ToString("R");
                httpContext.Response.Headers.ETag = etag;
                var bytes = await thumbnailCacheService.GetOrCreateAsync(options, target, requestedWidth, requestedQuality, cancellationToken);
                return Results.File(bytes, "image/jpeg");
            }
            catch (SixLabors.ImageSharp.UnknownImageFormatException)
            {
                return Results.BadRequest(new { error = "Thumbnail sadece desteklenen gorseller icin uretilebilir." });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapGet("/api/mobile-bridge/devices", async (
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            // Lists devices known to the bridge, using the current options.
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            var devices = await bridge.ListDevicesAsync(options, cancellationToken);
            return Results.Ok(devices);
        });

        // Browses one device's reported inventory, optionally filtered by path and query.
        app.MapGet("/api/mobile-bridge/devices/{deviceId}/inventory", async (
            string deviceId,
            string? path,
            string? query,
            int? limit,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            try
            {
                // Without a limit the bridge is asked for up to 1000 items; any given value is
                // passed on unchanged.
                var inventory = await bridge.GetInventoryAsync(
                    options,
                    deviceId,
                    path,
                    query,
                    limit ?? 1000,
                    cancellationToken);
                return Results.Ok(inventory);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Accepts an inventory report from a device and stores it through the bridge.
        app.MapPost("/api/mobile-bridge/inventory", async (
            MobileInventoryUpdate request,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            try
            {
                var inventory = await bridge.UpsertInventoryAsync(options, request, cancellationToken);
                // The reply is a small acknowledgement with the device id, last-seen time and item
                // count, not the stored items.
                return Results.Ok(new { inventory.DeviceId, inventory.LastSeenAtUtc, itemCount = inventory.Items.Count });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapGet("/api/mobile-bridge/devices/{deviceId}/commands", async (
            string deviceId,
            int? limit,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            // Without a limit the bridge is asked for up to 200 commands.
            var commands = await bridge.ListCommandsAsync(options, deviceId, limit ?? 200, cancellationToken);
            return Results.Ok(commands);
        });

        // Queues a file upload from the PC to a device as a bridge command.
        app.MapPost("/api/mobile-bridge/devices/{deviceId}/push", async (
            string deviceId,
            HttpRequest request,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            // Non-multipart requests are rejected before the body is read.
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "multipart/form-data bekleniyor." });
            }

            var form = await request.ReadFormAsync(cancellationToken);
            // Only the first uploaded file is used; any further files in the form are ignored.
            var file = form.Files.FirstOrDefault();
            if (file is null || file.Length <= 0)
            {
                return Results.BadRequest(new { error = "Telefona gonderilecek dosya gerekli." });
            }

            try
            {
                // The upload stream stays open until QueuePushAsync has finished with it and is
                // disposed when the handler exits.
                await using var content = file.OpenReadStream();
                var command = await bridge.QueuePushAsync(
                    options,
                    deviceId,
                    file.FileName,
                    file.ContentType,
                    file.Length,
                    content,
                    cancellationToken);
                return Results.Ok(command);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapPost("/api/mobile-bridge/claim", async (
            MobileClaimRequest request,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            try
            {
                // A device that sends no limit claims up to 3 pending commands per call.
                var commands = await bridge.ClaimAsync(options, request.DeviceId, request.Limit ?? 3, cancellationToken);
                return Results.Ok(commands);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapPost("/api/mobile-bridge/devices/{deviceId}/pull", async (
            string deviceId,
            MobilePullRequest request,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            try
            {
                // Queues a request for the device to send back the inventory item with the given
                // id.
                var command = await bridge.QueuePullAsync(options, deviceId, request.ItemId, cancellationToken);
                return Results.Ok(command);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Serves the pushed file for a command, either whole or in one explicit chunk.
        app.MapGet("/api/mobile-bridge/commands/{commandId}/content", async (
            string commandId,
            long? offset,
            int? length,
            IConfiguration configuration,
            MobileBridgeService bridge,
            CancellationToken cancellationToken) =>
        {
            var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
            try
            {
                // Offset and length must come together: a request with only offset=0 is answered
                // with 400, while neither one serves the whole file.
                if (offset.HasValue || length.HasValue)
                {
                    if (!offset.HasValue || !length.HasValue)
                    {
                        return Results.BadRequest(new { error = "Parcali indirme icin offset ve length birlikte gerekli." });
                    }

                    // A chunk is returned as raw bytes with a generic binary type, without a file
                    // name or range handling.
                    var chunk = await bridge.ReadPushChunkAsync(options, commandId, offset.Value, length.Value, cancellationToken);
                    return Results.File(chunk.Bytes, "application/octet-stream");
                }

                // incoming: false opens the pushed file (PC to phone); chunked reads go through
                // ReadPushChunkAsync.
                var content = await bridge.OpenCommandContentAsync(options, commandId, incoming: false, cancellationToken);
                // Range processing lets clients resume or split the whole-file download with
                // standard Range headers.
                return Results.File(content.Path, content.ContentType, content.FileName, enableRangeProcessing: true);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (FileNotFoundException ex)
            {
                return Results.NotFound(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }

    /// <summary>
    /// Trims whitespace, turns backslashes into slashes and strips slashes at both ends, so "
    /// \\photos\\trip\\ " becomes "photos/trip".
    /// </summary>
    private static string NormalizeArchivePath(string path) => path.Trim().Replace('\\', '/').Trim('/');

    // The total is summed in checked arithmetic, so an overflow reaches the caller's 413 handler.
    private static void AddArchiveFile(List<ArchiveFileItem> files, string fullPath, string relativePath, ref long totalBytes)
    {
        // The length is taken from the file as it is while listing, and the same value is stored
        // with the item.
        var length = new FileInfo(fullPath).Length;
        totalBytes = checked(totalBytes + length);
        files.Add(new ArchiveFileItem(relativePath, fullPath, length));
    }

    // Rooted, "." and ".." segments are dropped and characters unsafe in a file name become "_",
    // so no entry can unpack outside the target folder.
    private static string SafeArchiveEntryName(string relativePath)
    {
        // Combines the platform's invalid file-name characters with the characters that Windows
        // forbids, so the same characters are replaced on any host.
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"|?*").ToHashSet();
        var segments = relativePath
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => segment is not "." and not "..")
            .Select(segment => new string(segment.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()));
        var name = string.Join('/', segments);
        // For example "../trip/./a?b.jpg" becomes "trip/a_b.jpg", and a path made only of dots or
        // slashes becomes "file".
        return name.Length == 0 ? "file" : name;
    }

    /// <summary>
    /// Appends " (n)" before the extension until the name is unused, so a second "docs/a.txt"
    /// becomes "docs/a (1).txt" and a third "docs/a (2).txt"; with the case-insensitive set,
    /// "Docs/A.TXT" collides as well.
    /// </summary>
    private static string UniqueArchiveEntryName(string entryName, HashSet<string> usedEntryNames)
    {
        var candidate = entryName;
        var directory = Path.GetDirectoryName(entryName)?.Replace('\\', '/');
        var baseName = Path.GetFileNameWithoutExtension(entryName);
        var extension = Path.GetExtension(entryName);
        // Add both tests and records the candidate, so the name that is returned is already
        // reserved for later entries.
        for (var counter = 1; !usedEntryNames.Add(candidate); counter++)
        {
            var fileName = $"{baseName} ({counter}){extension}";
            candidate = string.IsNullOrEmpty(directory) ? fileName : directory + "/" + fileName;
        }

        return candidate;
    }

    /// <summary>
    /// Best-effort removal: IO and permission errors are swallowed so cleanup cannot replace a
    /// response or the original exception, while other exception types still propagate.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
