/*
 * Accepts a file upload as a resumable series of sequential chunks, then moves the finished file
 * into a library folder. A session is created with size, target folder and an optional whole-file
 * SHA-256. Each chunk is appended to a per-session part file at exactly the byte count already
 * received, and completion hashes the part file, moves it into place and records the outcome.
 * Session records live in an in-memory list mirrored to a JSON index file under the storage root.
 * One semaphore guards that list and the index, and a per-transfer semaphore serializes append,
 * complete and status changes for the same id. Status normally goes queued, uploading, verifying,
 * completed, with paused, canceled and failed beside that path.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

public sealed class TransferCenterService
{
    /// <summary>
    /// Chunk size used when the request names none: 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const int DefaultChunkSize = 8 * 1024 * 1024;
    /// <summary>
    /// Caps both the chunk size stored at creation and the size of any single appended body:
    /// 16,777,216 bytes.
    /// </summary>
    public const int MaximumChunkSize = 16 * 1024 * 1024;
    /// <summary>
    /// Guards _sessions, _loadedPath and the index file; it is held only around loading, lookup and
    /// saving, not while a chunk streams, so appends to different transfers copy bytes in parallel.
    /// </summary>
    private readonly SemaphoreSlim _indexGate = new(1, 1);
    /// <summary>
    /// One gate per transfer id, created on first use; keys match case-insensitively, like the
    /// session lookup in GetSessionAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults give camelCase property names in the index and case-insensitive matching when
    /// it is read back.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Entries are shared by reference: a caller mutates the object GetSessionAsync returned, then
    /// SaveAsync writes the whole list.
    /// </summary>
    private List<TransferSessionState> _sessions = [];
    /// <summary>
    /// Index path the list was loaded from or last saved to; options pointing at another storage
    /// root make EnsureLoadedAsync load again.
    /// </summary>
    private string? _loadedPath;
    private StoragePathService _storagePaths;
    private FileVersionService _versions;
    private ThumbnailWarmupQueue _thumbnailWarmupQueue;

    public TransferCenterService(
        StoragePathService storagePaths,
        FileVersionService versions,
        ThumbnailWarmupQueue thumbnailWarmupQueue)
    {
        _storagePaths = storagePaths;
        _versions = versions;
        _thumbnailWarmupQueue = thumbnailWarmupQueue;
    }

    public async Task<TransferSessionSummary> CreateAsync(
        PersonalCloudOptions options,
        CreateTransferRequest request,
        string? clientId,
        CancellationToken cancellationToken)
    {
        // Throws KeyNotFoundException when no configured library has this id, before any other
        // check.
        var library = ResolveLibrary(options, request.LibraryId);
        // GetFileName drops any directory part the client sent, so "a/b/photo.jpg" becomes
        // "photo.jpg"; a null name becomes empty and then fails the name check.
        var cleanedName = Path.GetFileName(request.FileName?.Trim() ?? string.Empty);
        if (!UploadFileHelper.IsSafeFileName(cleanedName) ||
            !UploadFileHelper.IsAllowedUpload(cleanedName, library, options))
        {
            throw new InvalidOperationException("Dosya adı veya türü bu kütüphane için güvenli değil.");
        }

        // Math.Max keeps the limit at 1 byte or more even when MaxUploadFileBytes is zero or
        // negative; a zero-byte file is refused in every case.
        if (request.TotalBytes <= 0 ||
            request.TotalBytes > Math.Max(options.MaxUploadFileBytes, 1L))
        {
            throw new InvalidOperationException(
                "Dosya boyutu izin verilen sınırların dışında.");
        }

        // A malformed hash throws here, before anything is stored.
        var expectedSha256 = NormalizeSha256(request.Sha256);
        var folder = NormalizeFolder(request.RelativePath);
        // The returned path is not used; the call only subjects the folder to
        // ResolveLibraryDirectory's handling at creation rather than first at completion.
        _storagePaths.ResolveLibraryDirectory(options, library, folder);
        // ChunkSize example: a requested 100 KiB becomes 262,144, 32 MiB becomes 16,777,216, and
        // no value gives 8,388,608.
        var state = new TransferSessionState
        {
            Id = Guid.NewGuid().ToString("N"),
            LibraryId = library.Id,
            RelativePath = folder,
            FileName = cleanedName,
            TotalBytes = request.TotalBytes,
            ChunkSize = Math.Clamp(request.ChunkSize ?? DefaultChunkSize, 256 * 1024, MaximumChunkSize),
            ExpectedSha256 = expectedSha256,
            Status = "queued",
            Overwrite = request.Overwrite,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            ClientId = string.IsNullOrWhiteSpace(clientId) ? null : clientId.Trim(),
        };
        // Adding and saving under the index gate keeps two concurrent creates from each writing a
        // list without the other's entry.
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            _sessions.Add(state);
            await SaveAsync(options, cancellationToken);
        }
        finally
        {
            _indexGate.Release();
        }

        return ToSummary(state);
    }

    /// <summary>
    /// Returns the most recently updated sessions first; limit is clamped to 1..500, so 0 yields
    /// one item and 1000 yields 500.
    /// </summary>
    public async Task<IReadOnlyList<TransferSessionSummary>> ListAsync(
        PersonalCloudOptions options,
        int limit,
        CancellationToken cancellationToken)
    {
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Marks sessions failed in memory only; the index file gets these changes at the next
            // save made by another call.
            ReconcileMissingParts(options);
            return _sessions
                .OrderByDescending(item => item.UpdatedAtUtc)
                .Take(Math.Clamp(limit, 1, 500))
                .Select(ToSummary)
                .ToArray();
        }
        finally
        {
            _indexGate.Release();
        }
    }

    /// <summary>
    /// Appends the request body to the part file. The offset must equal ReceivedBytes, and the body
    /// must be non-empty and no longer than the smallest of ChunkSize, 16 MiB and the bytes still
    /// missing. On success ReceivedBytes advances by the body length.
    /// </summary>
    public async Task<TransferSessionSummary> AppendChunkAsync(
        PersonalCloudOptions options,
        string transferId,
        long offset,
        string? expectedChunkSha256,
        Stream source,
        CancellationToken cancellationToken)
    {
        // The same gate serializes appends, completion and status changes for this id, so two
        // chunks never race for one offset.
        var sessionGate = _sessionGates.GetOrAdd(transferId, _ => new SemaphoreSlim(1, 1));
        await sessionGate.WaitAsync(cancellationToken);
        try
        {
            // Takes the index gate inside the session gate; every method here nests the two in
            // this order.
            var session = await GetSessionAsync(options, transferId, cancellationToken);
            if (session.Status == "paused")
            {
                throw new InvalidOperationException(
                    "Aktarım duraklatıldı.");
            }

            if (session.Status is "completed" or "canceled")
            {
                throw new InvalidOperationException(
                    "Tamamlanmış veya iptal edilmiş aktarıma parça eklenemez.");
            }

            // The exception carries ReceivedBytes so the client can resend from there; with
            // 8,388,608 bytes received, a chunk sent at offset 0 reports 8,388,608.
            if (offset != session.ReceivedBytes)
            {
                throw new TransferOffsetException(session.ReceivedBytes);
            }

            var remaining = session.TotalBytes - session.ReceivedBytes;
            // Once every byte has arrived, the current state is returned without reading the body.
            if (remaining <= 0)
            {
                return ToSummary(session);
            }

            // Example: TotalBytes 20 MiB, ReceivedBytes 16 MiB and ChunkSize 8 MiB give a maximum
            // of 4 MiB for this chunk.
            var maximum = Math.Min(Math.Min(session.ChunkSize, MaximumChunkSize), remaining);
            var partPath = PartPath(options, session.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
            var previousLength = session.ReceivedBytes;
            // A part file shorter than the recorded byte count (deleted by a cancel, or missing)
            // has lost data that no later chunk brings back.
            if (previousLength > 0 &&
                (!File.Exists(partPath) || new FileInfo(partPath).Length < previousLength))
            {
                throw new InvalidOperationException(
                    "Aktarımın geçici dosyası eksik veya bozuk.");
            }
            long written = 0;
            // A malformed chunk hash throws here, before the part file is opened.
            var normalizedChunkHash = NormalizeSha256(expectedChunkSha256);
            using var chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // OpenOrCreate keeps the bytes already accepted; FileShare.None keeps other opens of
            // the part file out while this chunk is written.
            await using var destination = new FileStream(
                partPath,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                useAsync: true);
            // Cuts off any bytes past ReceivedBytes left by an interrupted earlier write, so the
            // new chunk starts right after the last accepted byte.
            if (destination.Length != previousLength)
            {
                destination.SetLength(previousLength);
            }
            destination.Position = previousLength;
            var buffer = new byte[256 * 1024];
            try
            {
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read <= 0)
                    {
                        break;
                    }

                    // Checked before each write, so an oversized body is stopped at the buffer
                    // that crosses the limit.
                    if (written + read > maximum)
                    {
                        throw new InvalidOperationException(
                            $"Aktarım parçası {maximum} byte sınırını aşıyor.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The hash is fed exactly the bytes written, so it covers this chunk alone.
                    chunkHash.AppendData(buffer, 0, read);
                    written += read;
                }
                if (normalizedChunkHash is not null)
                {
                    var actualChunkHash = Convert.ToHexString(chunkHash.GetHashAndReset())
                        .ToLowerInvariant();
                    // Both sides are decoded to 32 bytes and compared in constant time.
                    if (!CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(normalizedChunkHash),
                        Convert.FromHexString(actualChunkHash)))
                    {
                        throw new InvalidDataException(
                            "Aktarım parçasının SHA-256 doğrulaması başarısız.");
                    }
                }
                await destination.FlushAsync(cancellationToken);
            }
            catch
            {
                // On any failure (oversize, hash mismatch, cancellation, I/O) the part file is cut
                // back to the accepted length, so the same offset can be sent again.
                destination.SetLength(previousLength);
                throw;
            }
            // An empty body reaches this point with nothing written, so it is refused without
            // touching the file.
            if (written <= 0)
            {
                throw new InvalidOperationException("Boş aktarım parçası kabul edilmedi.");
            }

            session.ReceivedBytes += written;
            // For example, a 20 MiB transfer turns verifying when ReceivedBytes reaches
            // 20,971,520; until then it is uploading.
            session.Status = session.ReceivedBytes == session.TotalBytes
                ? "verifying"
                : "uploading";
            session.Error = null;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
            // The session object in the shared list is already updated, so saving the list records
            // it.
            await PersistSessionAsync(options, cancellationToken);
            return ToSummary(session);
        }
        finally
        {
            sessionGate.Release();
        }
    }

    /// <summary>
    /// Completes a fully received transfer: checks the part file length, hashes it, compares
    /// against ExpectedSha256 if one was given, and moves the file into the library folder. It
    /// records the hash and saved path, and archives any replaced file first when Overwrite is set.
    /// </summary>
    public async Task<TransferSessionSummary> CompleteAsync(
        PersonalCloudOptions options,
        string transferId,
        CancellationToken cancellationToken)
    {
        var sessionGate = _sessionGates.GetOrAdd(transferId, _ => new SemaphoreSlim(1, 1));
        await sessionGate.WaitAsync(cancellationToken);
        try
        {
            var session = await GetSessionAsync(options, transferId, cancellationToken);
            // A repeated call returns the stored summary without touching any file.
            if (session.Status == "completed")
            {
                return ToSummary(session);
            }

            if (session.ReceivedBytes != session.TotalBytes)
            {
                throw new InvalidOperationException(
                    "Aktarım henüz tüm byte aralıklarını almadı.");
            }

            var partPath = PartPath(options, session.Id);
            // The part file must be exactly TotalBytes long; a shorter or longer file stops
            // completion before any hashing.
            if (!File.Exists(partPath) ||
                new FileInfo(partPath).Length != session.TotalBytes)
            {
                throw new InvalidOperationException(
                    "Aktarımın geçici dosyası eksik veya bozuk.");
            }

            // Saved before hashing, so an index loaded while the hash runs shows verifying, which
            // EnsureLoadedAsync turns into paused.
            session.Status = "verifying";
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await PersistSessionAsync(options, cancellationToken);
            string sha256;
            // FileShare.Read lets other readers open the file while it is hashed but keeps writers
            // out.
            await using (var hashStream = new FileStream(
                partPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                useAsync: true))
            {
                var hash = await SHA256.HashDataAsync(hashStream, cancellationToken);
                sha256 = Convert.ToHexString(hash).ToLowerInvariant();
            }
            // With no expected hash any content is accepted, and the computed value is still
            // recorded in ActualSha256.
            if (session.ExpectedSha256 is not null &&
                !CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(session.ExpectedSha256),
                    Convert.FromHexString(sha256)))
            {
                // The part file is left in place and the session is saved as failed before the
                // exception leaves.
                session.Status = "failed";
                session.Error = "SHA-256 doğrulaması başarısız.";
                session.UpdatedAtUtc = DateTimeOffset.UtcNow;
                await PersistSessionAsync(options, cancellationToken);
                throw new InvalidDataException(session.Error);
            }

            var library = ResolveLibrary(options, session.LibraryId);
            var destinationDirectory = _storagePaths.ResolveLibraryDirectory(
                options,
                library,
                session.RelativePath);
            Directory.CreateDirectory(destinationDirectory);
            // Without Overwrite a free name is chosen, such as "photo (1).jpg"; with Overwrite the
            // client's name is used as it is.
            var destinationPath = _storagePaths.ResolveChildPath(
                destinationDirectory,
                session.Overwrite
                    ? session.FileName
                    : BuildAvailableFileName(destinationDirectory, session.FileName));
            // The file about to be replaced is handed to the version service with its
            // library-relative path before the move.
            if (session.Overwrite && File.Exists(destinationPath))
            {
                var libraryRoot = _storagePaths.ResolveLibraryDirectory(options, library);
                await _versions.ArchiveExistingAsync(
                    options,
                    library,
                    _storagePaths.GetRelativePath(libraryRoot, destinationPath),
                    destinationPath,
                    "transfer_overwrite",
                    cancellationToken);
            }

            // The overwrite flag matches Overwrite; if it is false and a file took the chosen name
            // meanwhile, File.Move throws IOException and the session stays verifying.
            File.Move(partPath, destinationPath, session.Overwrite);
            // Image-like names are queued for thumbnail generation at their final path.
            if (UploadFileHelper.IsLikelyImageFile(session.FileName))
            {
                _thumbnailWarmupQueue.Queue(new ThumbnailWarmupItem(destinationPath));
            }
            var libraryDirectory = _storagePaths.ResolveLibraryDirectory(options, library);
            session.Status = "completed";
            session.ActualSha256 = sha256;
            // Relative to the library root, so it includes the folder and any " (n)" suffix picked
            // above.
            session.SavedRelativePath = _storagePaths.GetRelativePath(
                libraryDirectory,
                destinationPath);
            session.CompletedAtUtc = DateTimeOffset.UtcNow;
            session.UpdatedAtUtc = session.CompletedAtUtc.Value;
            session.Error = null;
            await PersistSessionAsync(options, cancellationToken);
            return ToSummary(session);
        }
        finally
        {
            sessionGate.Release();
        }
    }

    public Task<TransferSessionSummary> PauseAsync(
        PersonalCloudOptions options,
        string id,
        CancellationToken cancellationToken) =>
        ChangeStatusAsync(options, id, "paused", cancellationToken);

    /// <summary>
    /// Resuming sets queued rather than uploading; AppendChunkAsync accepts queued, and the next
    /// chunk makes it uploading again.
    /// </summary>
    public Task<TransferSessionSummary> ResumeAsync(
        PersonalCloudOptions options,
        string id,
        CancellationToken cancellationToken) =>
        ChangeStatusAsync(options, id, "queued", cancellationToken);

    /// <summary>
    /// Status changes first under the session gate; the part file is deleted afterwards, outside
    /// that gate, and an append on a canceled session is refused anyway.
    /// </summary>
    public async Task<TransferSessionSummary> CancelAsync(
        PersonalCloudOptions options,
        string id,
        CancellationToken cancellationToken)
    {
        var summary = await ChangeStatusAsync(options, id, "canceled", cancellationToken);
        var partPath = PartPath(options, id);
        if (File.Exists(partPath))
        {
            File.Delete(partPath);
        }
        return summary;
    }

    /// <summary>
    /// Any session not completed can be moved to the given status, including canceled or failed
    /// back to queued; ReceivedBytes is left unchanged.
    /// </summary>
    private async Task<TransferSessionSummary> ChangeStatusAsync(
        PersonalCloudOptions options,
        string id,
        string status,
        CancellationToken cancellationToken)
    {
        var sessionGate = _sessionGates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await sessionGate.WaitAsync(cancellationToken);
        try
        {
            var session = await GetSessionAsync(options, id, cancellationToken);
            if (session.Status == "completed")
            {
                throw new InvalidOperationException(
                    "Tamamlanmış aktarımın durumu değiştirilemez.");
            }
            session.Status = status;
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
            session.Error = null;
            await PersistSessionAsync(options, cancellationToken);
            return ToSummary(session);
        }
        finally
        {
            sessionGate.Release();
        }
    }

    private async Task<TransferSessionState> GetSessionAsync(
        PersonalCloudOptions options,
        string id,
        CancellationToken cancellationToken)
    {
        // Lookup is case-insensitive, matching the keys of _sessionGates; an unknown id throws
        // KeyNotFoundException.
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            return _sessions.FirstOrDefault(item =>
                string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Aktarım bulunamadı.");
        }
        finally
        {
            _indexGate.Release();
        }
    }

    /// <summary>
    /// Writes the whole shared list, so callers mutate the session first and call this afterwards.
    /// </summary>
    private async Task PersistSessionAsync(
        PersonalCloudOptions options,
        CancellationToken cancellationToken)
    {
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            await SaveAsync(options, cancellationToken);
        }
        finally
        {
            _indexGate.Release();
        }
    }

    /// <summary>
    /// Loads the index once per index path; callers hold the index gate.
    /// </summary>
    private async Task EnsureLoadedAsync(
        PersonalCloudOptions options,
        CancellationToken cancellationToken)
    {
        var path = IndexPath(options);
        // Same path: the in-memory list is taken as current and the file is not read again.
        if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Set before reading, so a missing or unreadable index is not retried on every call.
        _loadedPath = path;
        if (!File.Exists(path))
        {
            _sessions = [];
            return;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            _sessions = await JsonSerializer.DeserializeAsync<List<TransferSessionState>>(
                stream,
                _json,
                cancellationToken) ?? [];
        }
        catch (JsonException)
        {
            // An index that is not valid JSON is treated as an empty list.
            _sessions = [];
        }
        // Sessions that were uploading or verifying when the index was written come back paused,
        // with a message asking the user to pick the file and continue.
        foreach (var session in _sessions.Where(
            item => item.Status is "uploading" or "verifying"))
        {
            session.Status = "paused";
            session.Error = "Uygulama yeniden başladı; dosyayı seçip devam ettirin.";
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the index and then moves it over the index,
    /// so readers see either the old or the new content; the finally block removes the temporary
    /// file whenever the move did not happen.
    /// </summary>
    private async Task SaveAsync(
        PersonalCloudOptions options,
        CancellationToken cancellationToken)
    {
        var path = IndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    _sessions,
                    _json,
                    cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            File.Move(temporaryPath, path, overwrite: true);
            _loadedPath = path;
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Applies only to sessions that have received bytes, are not in a final state and have no part
    /// file; queued sessions with no bytes have no part file yet and are left alone.
    /// </summary>
    private void ReconcileMissingParts(PersonalCloudOptions options)
    {
        foreach (var session in _sessions.Where(item =>
            item.Status is not ("completed" or "canceled" or "failed") &&
            item.ReceivedBytes > 0 &&
            !File.Exists(PartPath(options, item.Id))))
        {
            session.Status = "failed";
            session.Error = "Aktarımın geçici dosyası bulunamadı.";
            session.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    private static SyncLibraryOptions ResolveLibrary(
        PersonalCloudOptions options,
        string libraryId) =>
        options.Libraries.FirstOrDefault(item =>
            string.Equals(item.Id, libraryId?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException("Kütüphane bulunamadı.");

    /// <summary>
    /// Backslashes become slashes and outer whitespace and slashes are trimmed, so " \Photos\Trips\
    /// " becomes "Photos/Trips"; "..", "../x" and "a/../b" are refused.
    /// </summary>
    private static string NormalizeFolder(string? value)
    {
        var folder = (value ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        if (folder == ".." || folder.StartsWith("../", StringComparison.Ordinal) ||
            folder.Contains("/../", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Aktarım hedef yolu güvenli değil.");
        }
        return folder;
    }

    /// <summary>
    /// Null or blank means no check and returns null; anything else must be 64 hex digits and comes
    /// back lower-cased so later hex comparisons match.
    /// </summary>
    private static string? NormalizeSha256(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException(
                "SHA-256 değeri 64 hexadecimal karakter olmalı.");
        }
        return normalized;
    }

    /// <summary>
    /// If "photo.jpg" exists as a file or a folder, tries "photo (1).jpg", then "photo (2).jpg" and
    /// so on until a name is free.
    /// </summary>
    internal static string BuildAvailableFileName(
        string destinationDirectory,
        string fileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var candidate = fileName;
        var counter = 1;
        while (File.Exists(Path.Combine(destinationDirectory, candidate)) ||
            Directory.Exists(Path.Combine(destinationDirectory, candidate)))
        {
            candidate = $"{baseName} ({counter++}){extension}";
        }
        return candidate;
    }

    /// <summary>
    /// A relative StorageRoot is resolved against the application's base directory, not the current
    /// working directory.
    /// </summary>
    private static string TransferRoot(PersonalCloudOptions options) =>
        Path.Combine(
            Path.GetFullPath(options.StorageRoot, AppContext.BaseDirectory),
            ".phonetopc",
            "transfers");
    private static string IndexPath(PersonalCloudOptions options) =>
        Path.Combine(TransferRoot(options), "index.json");
    /// <summary>
    /// Each session's bytes go to a part file named after its id in the incoming folder.
    /// </summary>
    private static string PartPath(PersonalCloudOptions options, string id) =>
        Path.Combine(TransferRoot(options), "incoming", id + ".part");

    private static TransferSessionSummary ToSummary(TransferSessionState state) => new(
        state.Id,
        state.LibraryId,
        state.RelativePath,
        state.FileName,
        state.TotalBytes,
        state.ReceivedBytes,
        state.ChunkSize,
        state.Status,
        state.Overwrite,
        state.ExpectedSha256,
        state.ActualSha256,
        state.SavedRelativePath,
        state.Error,
        state.CreatedAtUtc,
        state.UpdatedAtUtc,
        state.CompletedAtUtc,
        state.ClientId);

    /// <summary>
    /// Stored shape of a session in the index file; entries are mutated in place and saved as a
    /// whole list.
    /// </summary>
    private sealed class TransferSessionState
    {
        public string Id { get; set; } = string.Empty;
        public string LibraryId { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long TotalBytes { get; set; }
        public long ReceivedBytes { get; set; }
        public int ChunkSize { get; set; }
        public string Status { get; set; } = "queued";
        public bool Overwrite { get; set; }
        public string? ExpectedSha256 { get; set; }
        public string? ActualSha256 { get; set; }
        public string? SavedRelativePath { get; set; }
        public string? Error { get; set; }
        public DateTimeOffset CreatedAtUtc { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public DateTimeOffset? CompletedAtUtc { get; set; }
        public string? ClientId { get; set; }
    }
}

/// <summary>
/// Client input for CreateAsync; ChunkSize and Sha256 may be left out, and then the default size
/// applies and no whole-file check is made.
/// </summary>
public sealed record CreateTransferRequest(
    string LibraryId,
    string FileName,
    long TotalBytes,
    string RelativePath,
    int? ChunkSize,
    string? Sha256,
    bool Overwrite);

/// <summary>
/// Copy of a session's fields returned to callers, so they never hold the mutable stored object.
/// </summary>
public sealed record TransferSessionSummary(
    string Id,
    string LibraryId,
    string RelativePath,
    string FileName,
    long TotalBytes,
    long ReceivedBytes,
    int ChunkSize,
    string Status,
    bool Overwrite,
    string? ExpectedSha256,
    string? ActualSha256,
    string? SavedRelativePath,
    string? Error,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string? ClientId);

/// <summary>
/// A chunk arrived at another offset than the bytes already received; ExpectedOffset tells where to
/// resume.
/// </summary>
public sealed class TransferOffsetException(long expectedOffset)
    : InvalidOperationException($"Aktarım parçası beklenen ofsette değil. Beklenen ofset: {expectedOffset}.")
{
    /// <summary>
    /// Equals the session's ReceivedBytes when the chunk was refused.
    /// </summary>
    public long ExpectedOffset { get; } = expectedOffset;
}
