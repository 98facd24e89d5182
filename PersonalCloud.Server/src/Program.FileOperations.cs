/*
 * Handles multipart uploads, file moves, moves to trash and trash listing for the libraries named
 * in PersonalCloudOptions. Every handler reads the options from configuration on each call and
 * matches the library id case-insensitively. Paths are resolved through StoragePathService, and
 * results are recorded through SecurityEventLogService with the X-PhoneToPC-Client-Id header and
 * the remote IP. An upload passes its checks in a fixed order before any directory or file is
 * written. Move and delete handle each path on its own, collect the outcome per path, and update
 * favorites through FavoriteFilesService.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http.Features;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

public partial class Program
{
/// <summary>
/// Returns 413, 400, 404, 415 or 507 at the first failing check, in this order: request size, form
/// type, library, file count, names, types, per-file size, disk reserve. Only after all of these
/// pass does it create the directory and write files. The response lists which files were saved and
/// which were skipped as duplicates.
/// </summary>
static async Task<IResult> HandleMultipartUpload(
    string libraryId,
    HttpRequest request,
    IConfiguration configuration,
    StoragePathService storagePathService,
    ThumbnailWarmupQueue thumbnailWarmupQueue,
    FileVersionService fileVersions,
    SecurityEventLogService securityEvents,
    CancellationToken cancellationToken)
{
    var options = configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // Clamped to at least one byte, so a configured 0 or a negative value gives a limit of 1. With
    // that limit, a request whose Content-Length is 2 is rejected with 413.
    var maxUploadRequestBytes = Math.Max(options.MaxUploadRequestBytes, 1L);
    // The feature is read-only once the body has started being read. In that case the server's own
    // limit stays in force, and the limit set here does not apply.
    var maxRequestBodyFeature = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
    if (maxRequestBodyFeature is not null && !maxRequestBodyFeature.IsReadOnly)
    {
        maxRequestBodyFeature.MaxRequestBodySize = maxUploadRequestBytes;
    }

    // This runs only when a positive Content-Length header is present. A body without that header
    // reaches ReadFormAsync, and any limit error there is handled by the catch blocks at the end.
    if (request.ContentLength is > 0 && request.ContentLength.Value > maxUploadRequestBytes)
    {
        securityEvents.Append(
            options,
            severity: "warning",
            kind: "files.upload.request_too_large",
            title: "Upload request boyutu limiti asildi",
            message: $"{libraryId} kutuphanesine {request.ContentLength.Value} byte upload request'i gonderildi.",
            clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
        return Results.Json(new
        {
            error = "Yukleme parcasi server request limitini asiyor. Daha kucuk parcalar halinde yukle.",
            maxUploadRequestBytes,
            requestBytes = request.ContentLength.Value,
        }, statusCode: StatusCodes.Status413PayloadTooLarge);
    }

    // ReadFormAsync needs a form content type, so this check has to come before the form is read.
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { error = "multipart/form-data bekleniyor." });
    }

    // If more than one library has the same id in a different case, the first one in configuration
    // order wins.
    var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { error = "Library not found" });
    }

    try
    {
        // Reading the form may throw InvalidDataException for the multipart length limit, or
        // BadHttpRequestException with 413 for the body size set above. Both are turned into 413
        // responses below.
        var form = await request.ReadFormAsync(cancellationToken);
        var relativePath = form["path"].ToString();
        // A flag counts as set if either the form field or the query string parameter is true.
        // Neither one can switch off the other.
        var overwrite = IsTrueFormValue(form["overwrite"].ToString()) || IsTrueFormValue(request.Query["overwrite"].ToString());
        var skipIfSameSize = IsTrueFormValue(form["skipIfSameSize"].ToString()) || IsTrueFormValue(request.Query["skipIfSameSize"].ToString());
        // The destination is resolved before the file checks. Any InvalidOperationException thrown
        // inside this try becomes a 400 that carries the exception message.
        var destinationDirectory = storagePathService.ResolveLibraryDirectory(options, library, relativePath);
        // Both limits are clamped to at least 1, in the same way as the request limit.
        var maxUploadFilesPerRequest = Math.Max(options.MaxUploadFilesPerRequest, 1);
        var maxUploadFileBytes = Math.Max(options.MaxUploadFileBytes, 1L);
        // Zero-length parts are ignored everywhere. They are not counted here, not checked below,
        // and skipped by the write loop without being reported as saved or skipped.
        var fileCount = form.Files.Count(file => file.Length > 0);
        if (fileCount > maxUploadFilesPerRequest)
        {
            securityEvents.Append(
                options,
                severity: "warning",
                kind: "files.upload.too_many",
                title: "Cok fazla dosya reddedildi",
                message: $"{library.Id} kutuphanesine tek istekte {fileCount} dosya yuklenmek istendi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
            return Results.Json(new
            {
                error = "Tek seferde cok fazla dosya secildi. Daha kucuk parcalar halinde yukle.",
                maxUploadFilesPerRequest,
                fileCount,
            }, statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        // One bad name rejects the whole request. The response carries only the name part of each
        // rejected client name, not any directory prefix it was sent with.
        var invalidNameFiles = form.Files
            .Where(file => file.Length > 0 && !UploadFileHelper.IsSafeFileName(file.FileName))
            .Select(file => new
            {
                fileName = Path.GetFileName(file.FileName),
            })
            .Cast<object>()
            .ToList();
        if (invalidNameFiles.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "warning",
                kind: "files.upload.name_rejected",
                title: "Dosya adi reddedildi",
                message: $"{library.Id} kutuphanesinde {invalidNameFiles.Count} dosya adi kabul edilmedi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
            return Results.BadRequest(new
            {
                error = "Bir veya daha fazla dosya adi PC icin guvenli degil.",
                libraryId = library.Id,
                invalidFiles = invalidNameFiles,
            });
        }

        // Allowed types are decided per library by StoragePathService. The response reports each
        // rejected name together with its extension.
        var rejectedTypeFiles = form.Files
            .Where(file => file.Length > 0 && !storagePathService.IsAllowedUploadFile(library, file.FileName))
            .Select(file => new
            {
                fileName = Path.GetFileName(file.FileName),
                extension = Path.GetExtension(file.FileName),
            })
            .Cast<object>()
            .ToList();
        if (rejectedTypeFiles.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "warning",
                kind: "files.upload.type_rejected",
                title: "Dosya tipi reddedildi",
                message: $"{library.Id} kutuphanesinde {rejectedTypeFiles.Count} dosya tipi kabul edilmedi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
            return Results.Json(new
            {
                error = "Bir veya daha fazla dosya tipi bu kutuphane icin kabul edilmiyor.",
                libraryId = library.Id,
                rejectedFiles = rejectedTypeFiles,
            }, statusCode: StatusCodes.Status415UnsupportedMediaType);
        }

        // A file exactly at the limit is accepted. With maxUploadFileBytes 100, a file of 100
        // bytes passes and one of 101 bytes is listed here.
        var oversizedFiles = form.Files
            .Where(file => file.Length > 0 && file.Length > maxUploadFileBytes)
            .Select(file => new
            {
                fileName = Path.GetFileName(file.FileName),
                fileSize = file.Length,
                maxUploadFileBytes,
            })
            .Cast<object>()
            .ToList();
        if (oversizedFiles.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "warning",
                kind: "files.upload.rejected",
                title: "Dosya boyutu limiti asildi",
                message: $"{library.Id} kutuphanesinde {oversizedFiles.Count} dosya tek dosya limitini asti.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
            return Results.Json(new
            {
                error = "Bir veya daha fazla dosya tek dosya yukleme limitini asiyor.",
                maxUploadFileBytes,
                oversizedFiles,
            }, statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        // Counts every non-empty file, including any that the loop later skips as duplicates. The
        // estimate can therefore be higher than what is actually written.
        var netUploadBytes = form.Files
            .Where(file => file.Length > 0)
            .Sum(file => file.Length);
        // A negative reserve is treated as 0, and 0 turns the disk check off.
        var minFreeDiskBytes = Math.Max(options.MinFreeDiskBytes, 0L);
        var diskUsage = GetDiskUsage(storagePathService.ResolveStorageRoot(options));
        // The check is also skipped when the reported free space is 0 or less. For example, with
        // 1000 bytes free, a 300-byte upload and an 800-byte reserve, 700 < 800, so the request
        // gets 507.
        if (minFreeDiskBytes > 0 &&
            diskUsage.FreeBytes > 0 &&
            diskUsage.FreeBytes - netUploadBytes < minFreeDiskBytes)
        {
            securityEvents.Append(
                options,
                severity: "warning",
                kind: "files.upload.disk_low",
                title: "Disk alani korumasi",
                message: $"{library.Id} kutuphanesine upload PC disk rezervini asacagi icin reddedildi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
            return Results.Json(new
            {
                error = "PC diskinde guvenli bos alan rezervi kalmayacagi icin yukleme durduruldu.",
                netUploadBytes,
                diskFreeBytes = diskUsage.FreeBytes,
                minFreeDiskBytes,
            }, statusCode: StatusCodes.Status507InsufficientStorage);
        }

        // The destination folder is created only after every check has passed, so a rejected
        // request never creates folders.
        Directory.CreateDirectory(destinationDirectory);

        var savedFiles = new List<object>();
        var skippedFiles = new List<object>();
        long uploadedBytes = 0;
        // Files are written one after another in form order, and uploadedBytes adds up only the
        // files that were saved.
        foreach (var file in form.Files)
        {
            if (file.Length <= 0)
            {
                continue;
            }

            // Path.GetFileName drops any directory part of the client's name, so every file lands
            // directly in the destination folder.
            var safeFileName = Path.GetFileName(file.FileName);
            var sameNamePath = storagePathService.ResolveChildPath(destinationDirectory, safeFileName);
            // A duplicate is skipped only without overwrite and with skipIfSameSize set. The size
            // comparison comes first, so the full SHA-256 pass runs only when the file at the same
            // name has the same length.
            if (!overwrite &&
                skipIfSameSize &&
                File.Exists(sameNamePath) &&
                new FileInfo(sameNamePath).Length == file.Length &&
                AreFilesBitwiseEqual(sameNamePath, file))
            {
                // The skipped entry records why it was skipped, which check was used and the size,
                // so the client can tell it apart from a saved file.
                skippedFiles.Add(new
                {
                    fileName = safeFileName,
                    savedFileName = safeFileName,
                    overwrote = false,
                    reason = "same_content_existing",
                    comparison = "sha256",
                    size = file.Length,
                });
                continue;
            }

            // Without overwrite, BuildAvailableFileName picks a free name, so an existing file is
            // never replaced.
            var destinationPath = storagePathService.ResolveChildPath(
                destinationDirectory,
                overwrite ? safeFileName : TransferCenterService.BuildAvailableFileName(destinationDirectory, safeFileName));
            // Without overwrite the chosen name is free, so only the overwrite path can find an
            // existing file here. That file is archived with a path relative to the library root
            // before File.Create truncates it.
            if (overwrite && File.Exists(destinationPath))
            {
                var libraryRoot = storagePathService.ResolveLibraryDirectory(options, library);
                await fileVersions.ArchiveExistingAsync(
                    options,
                    library,
                    storagePathService.GetRelativePath(libraryRoot, destinationPath),
                    destinationPath,
                    "multipart_upload_overwrite",
                    cancellationToken);
            }

            // Each file's streams are closed before its thumbnail is queued, so the warm-up reads
            // the whole file.
            await using (var output = File.Create(destinationPath))
            await using (var input = file.OpenReadStream())
            {
                // The upload is copied into the new file with the request's cancellation token.
                // File.Create has already truncated any existing file at this path.
                await input.CopyToAsync(output, cancellationToken);
            }
            // The image check uses only the file name. Files that do not look like images get no
            // thumbnail warm-up.
            if (UploadFileHelper.IsLikelyImageFile(safeFileName))
            {
                thumbnailWarmupQueue.Queue(new ThumbnailWarmupItem(destinationPath));
            }

            // overwrote repeats the request flag, so it is true even when no file existed at that
            // name before. savedFileName can differ from fileName when a free name was picked.
            savedFiles.Add(new
            {
                fileName = safeFileName,
                savedFileName = Path.GetFileName(destinationPath),
                overwrote = overwrite,
                size = file.Length,
            });
            uploadedBytes += file.Length;
        }

        // The info event is written only when at least one file was saved, and the duplicate event
        // below only when at least one was skipped.
        if (savedFiles.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "info",
                kind: "files.uploaded",
                title: "Dosya yuklendi",
                message: $"{library.Id} kutuphanesine {savedFiles.Count} dosya yuklendi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
        }
        if (skippedFiles.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "info",
                kind: "files.upload.skipped_duplicate",
                title: "Duplicate upload atlandi",
                message: $"{library.Id} kutuphanesinde {skippedFiles.Count} dosya zaten ayni icerikte oldugu icin atlandi.",
                clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
        }

        // The file lists appear in form order. uploadedBytes includes only the saved files.
        return Results.Ok(new
        {
            uploaded = savedFiles.Count,
            skipped = skippedFiles.Count,
            uploadedBytes,
            files = savedFiles,
            skippedFiles,
        });
    }
    catch (InvalidOperationException exception)
    {
        // Resolution or validation errors that surface as InvalidOperationException come back as a
        // 400 carrying the exception's message text.
        return Results.BadRequest(new { error = exception.Message });
    }
    catch (InvalidDataException exception) when (exception.Message.Contains("Multipart body length limit", StringComparison.OrdinalIgnoreCase))
    {
        // The multipart limit error is recognised only by its message text. The library was found
        // before the try began, so library.Id is set here.
        securityEvents.Append(
            options,
            severity: "warning",
            kind: "files.upload.request_too_large",
            title: "Upload request boyutu limiti asildi",
            message: $"{library.Id} kutuphanesine multipart limitini asan upload request'i gonderildi.",
            clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
        return Results.Json(new
        {
            error = "Yukleme parcasi server request limitini asiyor. Daha kucuk parcalar halinde yukle.",
            maxUploadRequestBytes,
        }, statusCode: StatusCodes.Status413PayloadTooLarge);
    }
    catch (BadHttpRequestException exception) when (exception.StatusCode == StatusCodes.Status413PayloadTooLarge)
    {
        // This is the 413 from the body size limit set at the top of the method. It is logged
        // under the same event kind as the up-front Content-Length check.
        securityEvents.Append(
            options,
            severity: "warning",
            kind: "files.upload.request_too_large",
            title: "Upload request boyutu limiti asildi",
            message: $"{library.Id} kutuphanesine server limitini asan upload request'i gonderildi.",
            clientId: request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            remoteAddress: request.HttpContext.Connection.RemoteIpAddress?.ToString());
        return Results.Json(new
        {
            error = "Yukleme parcasi server request limitini asiyor. Daha kucuk parcalar halinde yukle.",
            maxUploadRequestBytes,
        }, statusCode: StatusCodes.Status413PayloadTooLarge);
    }
}

/// <summary>
/// Moves files, never directories, into one existing target folder of the same library. Each path
/// ends up in exactly one list: moved, unchanged, missing or skippedDirectories.
/// </summary>
static IResult HandleMoveFiles(
    string libraryId,
    MoveFilesRequest? requestBody,
    IConfiguration configuration,
    StoragePathService storagePathService,
    FavoriteFilesService favoriteFiles,
    SecurityEventLogService securityEvents,
    HttpContext httpContext)
{
    var options = configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { error = "Library not found" });
    }

    // Paths are trimmed, have backslashes turned into slashes, lose leading and trailing slashes,
    // drop empties and are deduplicated case-insensitively. For example, " \docs\a.txt/ " becomes
    // "docs/a.txt".
    var paths = (requestBody?.Paths ?? Array.Empty<string>())
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => path.Trim().Replace('\\', '/').Trim('/'))
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    if (paths.Length == 0)
    {
        return Results.BadRequest(new { error = "Tasinacak dosya bulunamadi." });
    }

    // The batch size reuses the upload file limit, held between 1 and 200. A configured 500 gives
    // 200, and 0 gives 1.
    var maxBatchItems = Math.Min(Math.Max(options.MaxUploadFilesPerRequest, 1), 200);
    if (paths.Length > maxBatchItems)
    {
        return Results.Json(new
        {
            error = "Tek seferde cok fazla dosya tasinmak istendi. Daha kucuk parcalar halinde tasi.",
            maxItems = maxBatchItems,
            itemCount = paths.Length,
        }, statusCode: StatusCodes.Status413PayloadTooLarge);
    }

    try
    {
        var libraryRoot = storagePathService.ResolveLibraryDirectory(options, library);
        var targetDirectory = storagePathService.ResolveLibraryDirectory(options, library, requestBody?.TargetPath);
        // A missing target folder fails the whole request before any file is touched.
        if (!Directory.Exists(targetDirectory))
        {
            return Results.NotFound(new { error = "Hedef klasor bulunamadi." });
        }

        var moved = new List<object>();
        var unchanged = new List<string>();
        var missing = new List<string>();
        var skippedDirectories = new List<string>();
        foreach (var relativePath in paths)
        {
            try
            {
                // Source files are resolved with the same directory resolver. A resolution failure
                // for one path is caught below and listed as missing.
                var sourcePath = storagePathService.ResolveLibraryDirectory(options, library, relativePath);
                // Directories named in the request are reported back and left where they are.
                if (Directory.Exists(sourcePath))
                {
                    skippedDirectories.Add(relativePath);
                    continue;
                }

                if (!File.Exists(sourcePath))
                {
                    missing.Add(relativePath);
                    continue;
                }

                var fileName = Path.GetFileName(sourcePath);
                var destinationPath = storagePathService.ResolveChildPath(targetDirectory, fileName);
                // The comparison ignores case, so a file that is already in the target folder is
                // reported as unchanged and not moved onto itself.
                if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    unchanged.Add(relativePath);
                    continue;
                }

                // If the destination name is taken by a file or a directory, a free name is picked
                // in the target folder instead, and the item is marked renamed.
                var finalDestinationPath = File.Exists(destinationPath) || Directory.Exists(destinationPath)
                    ? storagePathService.ResolveChildPath(targetDirectory, TransferCenterService.BuildAvailableFileName(targetDirectory, fileName))
                    : destinationPath;

                // An IOException here is not caught per path. It ends the loop with a 409, and the
                // moves that already finished stay in place.
                File.Move(sourcePath, finalDestinationPath);
                var movedRelativePath = storagePathService.GetRelativePath(libraryRoot, finalDestinationPath);
                // The favorite keeps pointing at the file because it is renamed from the old
                // relative path to the new one.
                favoriteFiles.RenamePath(options, library.Id, relativePath, movedRelativePath);
                moved.Add(new
                {
                    from = relativePath,
                    to = movedRelativePath,
                    renamed = !string.Equals(Path.GetFileName(finalDestinationPath), fileName, StringComparison.Ordinal),
                });
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught per path. The path is recorded as
                // missing, and the rest of the batch goes on.
                missing.Add(relativePath);
            }
        }

        if (moved.Count > 0)
        {
            securityEvents.Append(
                options,
                severity: "info",
                kind: "files.moved",
                title: "Dosyalar tasindi",
                message: $"{library.Id} kutuphanesinde {moved.Count} dosya {storagePathService.GetRelativePath(libraryRoot, targetDirectory)} klasorune tasindi.",
                clientId: httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
                remoteAddress: httpContext.Connection.RemoteIpAddress?.ToString());
        }

        return Results.Ok(new
        {
            moved = moved.Count,
            files = moved,
            unchanged,
            missing,
            skippedDirectories,
            targetPath = storagePathService.GetRelativePath(libraryRoot, targetDirectory),
        });
    }
    catch (IOException exception)
    {
        // IO failures anywhere in the batch are reported as a 409 carrying the exception message.
        return Results.Conflict(new { error = exception.Message });
    }
    catch (InvalidOperationException exception)
    {
        return Results.BadRequest(new { error = exception.Message });
    }
}

/// <summary>
/// Moves files to the trash through TrashService rather than deleting them. Unlike the move
/// handler, it does not normalise paths beyond dropping blanks and deduplicating them
/// case-insensitively.
/// </summary>
static async Task<IResult> HandleDeleteFiles(
    string libraryId,
    DeleteFilesRequest requestBody,
    IConfiguration configuration,
    StoragePathService storagePathService,
    TrashService trashService,
    FavoriteFilesService favoriteFiles,
    SecurityEventLogService securityEvents,
    HttpContext httpContext)
{
    var options = configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
    if (library is null)
    {
        return Results.NotFound(new { error = "Library not found" });
    }

    // A missing or empty list gives a 400. A list of only blank paths passes this check and
    // returns an empty result.
    if (requestBody.Paths is null || requestBody.Paths.Length == 0)
    {
        return Results.BadRequest(new { error = "Silinecek dosya bulunamadi." });
    }

    var deleted = new List<string>();
    var entries = new List<TrashEntry>();
    var missing = new List<string>();
    foreach (var relativePath in requestBody.Paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
    {
        try
        {
            // Only paths that resolve to an existing file are trashed. A directory path fails
            // File.Exists and is listed as missing.
            var filePath = storagePathService.ResolveLibraryDirectory(options, library, relativePath);
            if (!File.Exists(filePath))
            {
                missing.Add(relativePath);
                continue;
            }

            // The favorite is removed only after the trash move returned, so a failed move leaves
            // the favorite in place.
            var entry = trashService.MoveToTrash(options, library, relativePath, filePath);
            favoriteFiles.RemovePath(options, library.Id, relativePath);
            entries.Add(entry);
            deleted.Add(relativePath);
        }
        catch (InvalidOperationException)
        {
            // A resolution failure for one path puts it in the missing list and does not stop the
            // others.
            missing.Add(relativePath);
        }
    }

    if (deleted.Count > 0)
    {
        // Moving to trash is logged with warning severity, unlike moves and uploads, which are
        // logged as info.
        securityEvents.Append(
            options,
            severity: "warning",
            kind: "files.trashed",
            title: "Dosya geri donusum kutusuna tasindi",
            message: $"{library.Id} kutuphanesinden {deleted.Count} dosya geri donusum kutusuna tasindi.",
            clientId: httpContext.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            remoteAddress: httpContext.Connection.RemoteIpAddress?.ToString());
    }

    // entries holds the TrashEntry records returned by TrashService for the files moved in this
    // request.
    return Results.Ok(new { deleted = deleted.Count, paths = deleted, entries, missing });
}

/// <summary>
/// Lists recent trash entries and can filter them by library. The limit is taken from the query and
/// clamped.
/// </summary>
static IResult HandleTrashList(
    int? limit,
    string? libraryId,
    IConfiguration configuration,
    TrashService trashService)
{
    var options = configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
    // The limit defaults to 30 and is held between 1 and 100, so 0 gives 1 and 500 gives 100.
    var entries = trashService.List(options, Math.Clamp(limit ?? 30, 1, 100));
    // The library filter runs after the limit has been applied. If 10 of 30 listed entries belong
    // to other libraries, only 20 are returned.
    if (!string.IsNullOrWhiteSpace(libraryId))
    {
        entries = entries
            .Where(entry => string.Equals(entry.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    return Results.Ok(entries);
}

/// <summary>
/// The value is trimmed and lowercased, so " TRUE " and "On" count as true. Empty, "yes" and "0"
/// are false.
/// </summary>
static bool IsTrueFormValue(string value) => value.Trim().ToLowerInvariant() is "1" or "true" or "on";

/// <summary>
/// Compares the SHA-256 hashes of both complete streams rather than the raw bytes, and reads both
/// streams to the end. Both streams are disposed when the method returns.
/// </summary>
static bool AreFilesBitwiseEqual(string existingPath, IFormFile file)
{
    using var existing = File.OpenRead(existingPath);
    using var uploaded = file.OpenReadStream();
    return System.Security.Cryptography.SHA256.HashData(existing)
        .AsSpan()
        .SequenceEqual(System.Security.Cryptography.SHA256.HashData(uploaded));
}
}
