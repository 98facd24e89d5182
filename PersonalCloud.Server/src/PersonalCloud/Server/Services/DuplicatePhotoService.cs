/*
 * Finds photos with identical content across every configured library and reports them in groups,
 * largest reclaimable space first. A scan walks each library's files, keeps image extensions, and
 * hashes only files whose byte size is shared with another candidate. It reuses SHA-256 values
 * from a JSON cache under the storage root while size and last-write time are unchanged, then
 * prunes and saves that cache. Scans are serialized by a semaphore so that two runs never read and
 * rewrite the cache file at once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

public sealed class DuplicatePhotoService
{
    /// <summary>
    /// Extensions match ignoring case, so ".JPG" and ".jpg" are both accepted.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic", ".heif", ".tif", ".tiff"
    };

    private readonly IOptionsMonitor<PersonalCloudOptions> _optionsMonitor;
    private readonly StoragePathService _storagePaths;
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names in the cache file and case-insensitive matching
    /// when it is read back.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public DuplicatePhotoService(
        IOptionsMonitor<PersonalCloudOptions> optionsMonitor,
        StoragePathService storagePaths)
    {
        _optionsMonitor = optionsMonitor;
        _storagePaths = storagePaths;
    }

    public async Task<DuplicatePhotoScan> ScanAsync(CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try block, so Release runs only after a
        // successful acquire.
        await _scanGate.WaitAsync(cancellationToken);
        try
        {
            var options = _optionsMonitor.CurrentValue;
            var root = _storagePaths.ResolveStorageRoot(options);
            var cache = await LoadCacheAsync(root, cancellationToken);
            var candidates = new List<PhotoCandidate>();
            // Paths are compared ignoring case, so a file reachable from two configured libraries
            // is listed once, under the first library that reaches it.
            var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var library in options.Libraries)
            {
                var libraryPath = _storagePaths.ResolveLibraryDirectory(options, library);
                if (!Directory.Exists(libraryPath))
                {
                    continue;
                }

                foreach (var filePath in Directory.EnumerateFiles(
                             libraryPath,
                             "*",
                             SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var extension = Path.GetExtension(filePath);
                    if (!ImageExtensions.Contains(extension))
                    {
                        continue;
                    }

                    var fullPath = Path.GetFullPath(filePath);
                    if (!scannedPaths.Add(fullPath))
                    {
                        continue;
                    }

                    var info = new FileInfo(filePath);
                    // Empty files are dropped; otherwise every zero-byte file would share one hash
                    // and show up as a duplicate group.
                    if (info.Length <= 0)
                    {
                        continue;
                    }

                    candidates.Add(new PhotoCandidate(
                        library.Id,
                        _storagePaths.GetRelativePath(libraryPath, filePath),
                        filePath,
                        info.Name,
                        info.Length,
                        info.LastWriteTimeUtc));
                }
            }

            // Files of different sizes cannot match, so only sizes held by two or more files are
            // hashed; with sizes 10, 10 and 20, only the two 10-byte files are read.
            var sizeGroups = candidates
                .GroupBy(item => item.Size)
                .Where(group => group.Count() > 1)
                .ToArray();

            // Collects the key of every file hashed or looked up in this scan, so cache entries
            // for anything else can be pruned below.
            var activeCacheKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in sizeGroups.SelectMany(group => group))
            {
                var cacheKey = CacheKey(candidate);
                activeCacheKeys.Add(cacheKey);
                // A cache hit needs both size and last-write ticks to match, so an edited file is
                // read and hashed again.
                if (cache.Entries.TryGetValue(cacheKey, out var cached)
                    && cached.Size == candidate.Size
                    && cached.LastWriteUtcTicks == candidate.LastWriteUtc.Ticks)
                {
                    candidate.Sha256 = cached.Sha256;
                    continue;
                }

                await using var stream = new FileStream(
                    candidate.FullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1024 * 1024,
                    useAsync: true);
                var hash = await SHA256.HashDataAsync(stream, cancellationToken);
                // Lowercase hex of the 32-byte digest, 64 characters.
                candidate.Sha256 = Convert.ToHexString(hash).ToLowerInvariant();
                cache.Entries[cacheKey] = new DuplicateHashCacheEntry(
                    candidate.Size,
                    candidate.LastWriteUtc.Ticks,
                    candidate.Sha256);
            }

            // Keys are copied with ToArray first because removing from the dictionary while
            // enumerating it would throw. Files whose size is no longer shared are dropped too, so
            // they will be hashed again if a matching size appears later.
            foreach (var staleKey in cache.Entries.Keys.Where(key => !activeCacheKeys.Contains(key)).ToArray())
            {
                cache.Entries.Remove(staleKey);
            }

            // The cache is written only after every hash succeeds; a cancellation or read error
            // during hashing leaves the previous file in place.
            await SaveCacheAsync(root, cache, cancellationToken);

            // Ids are numbered in grouping order, before the sort by reclaimable bytes, so they
            // need not follow the returned order. Reclaimable bytes keep one copy: three copies of
            // a 2,000,000-byte photo give 4,000,000. Items within a group list the oldest write
            // time first.
            var groups = sizeGroups
                .SelectMany(group => group)
                .Where(item => !string.IsNullOrWhiteSpace(item.Sha256))
                .GroupBy(item => item.Sha256!, StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select((group, index) => new DuplicatePhotoGroup(
                    $"duplicate-{index + 1}",
                    group.Key,
                    group.First().Size,
                    group.Count(),
                    group.First().Size * (group.Count() - 1),
                    group
                        .OrderBy(item => item.LastWriteUtc)
                        .Select(item => new DuplicatePhotoItem(
                            item.LibraryId,
                            item.RelativePath,
                            item.Name,
                            item.Size,
                            new DateTimeOffset(item.LastWriteUtc, TimeSpan.Zero)))
                        .ToArray()))
                .OrderByDescending(group => group.ReclaimableBytes)
                .ToArray();

            // The scanned count includes every candidate image, not only those hashed; the
            // extra-copy count is the sum of each group's count minus one.
            return new DuplicatePhotoScan(
                DateTimeOffset.UtcNow,
                candidates.Count,
                groups.Length,
                groups.Sum(group => group.Count - 1),
                groups.Sum(group => group.ReclaimableBytes),
                groups);
        }
        finally
        {
            _scanGate.Release();
        }
    }

    /// <summary>
    /// A missing file, malformed JSON or a literal null all yield an empty cache, which forces
    /// rehashing; other I/O errors propagate to the caller.
    /// </summary>
    private async Task<DuplicateHashCache> LoadCacheAsync(string root, CancellationToken cancellationToken)
    {
        var path = CachePath(root);
        if (!File.Exists(path))
        {
            return new DuplicateHashCache();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var cache = await JsonSerializer.DeserializeAsync<DuplicateHashCache>(
                stream,
                _json,
                cancellationToken);
            return cache ?? new DuplicateHashCache();
        }
        catch (JsonException)
        {
            return new DuplicateHashCache();
        }
    }

    /// <summary>
    /// The JSON goes to a uniquely named temporary file that then replaces the real one, so a
    /// reader never sees a half-written cache.
    /// </summary>
    private async Task SaveCacheAsync(
        string root,
        DuplicateHashCache cache,
        CancellationToken cancellationToken)
    {
        var path = CachePath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, cache, _json, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Only reached with the temporary file still present when writing or moving failed; it
            // is removed so failed saves leave no stray files.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// The key pairs library id with the path relative to that library, so the same relative path
    /// in two libraries gets separate entries.
    /// </summary>
    private static string CacheKey(PhotoCandidate item) => $"{item.LibraryId}|{item.RelativePath}";

    private static string CachePath(string root) => Path.Combine(
        root,
        ".phonetopc",
        "duplicate-photo-cache.json");

    private sealed class PhotoCandidate
    {
        public PhotoCandidate(
            string libraryId,
            string relativePath,
            string fullPath,
            string name,
            long size,
            DateTime lastWriteUtc)
        {
            LibraryId = libraryId;
            RelativePath = relativePath;
            FullPath = fullPath;
            Name = name;
            Size = size;
            // Marking the time as UTC lets it be wrapped later in a DateTimeOffset with zero
            // offset, which would throw for a Local-kind value on a machine with a non-zero
            // offset.
            LastWriteUtc = DateTime.SpecifyKind(lastWriteUtc, DateTimeKind.Utc);
        }

        public string LibraryId { get; }

        public string RelativePath { get; }

        public string FullPath { get; }

        public string Name { get; }

        public long Size { get; }

        public DateTime LastWriteUtc { get; }

        /// <summary>
        /// Set during the hashing pass; stays null for files whose size was unique and which were
        /// therefore never hashed.
        /// </summary>
        public string? Sha256 { get; set; }
    }

    private sealed class DuplicateHashCache
    {
        /// <summary>
        /// A cache created in code compares keys ignoring case, matching the scanned-path and
        /// active-key sets.
        /// </summary>
        public Dictionary<string, DuplicateHashCacheEntry> Entries { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Size and last-write ticks are stored so a later scan can tell whether the file changed since
    /// it was hashed.
    /// </summary>
    private sealed record DuplicateHashCacheEntry(
        long Size,
        long LastWriteUtcTicks,
        string Sha256);
}

/// <summary>
/// The scan result returned to callers, with totals computed from the groups it holds.
/// </summary>
public sealed record DuplicatePhotoScan(
    DateTimeOffset ScannedAtUtc,
    int ScannedPhotoCount,
    int GroupCount,
    int ExtraCopyCount,
    long ReclaimableBytes,
    IReadOnlyList<DuplicatePhotoGroup> Groups);

/// <summary>
/// One set of files sharing a hash; Count includes the copy that would be kept.
/// </summary>
public sealed record DuplicatePhotoGroup(
    string Id,
    string Sha256,
    long Size,
    int Count,
    long ReclaimableBytes,
    IReadOnlyList<DuplicatePhotoItem> Items);

/// <summary>
/// A single file in a group, located by library id and relative path rather than by its full path
/// on disk.
/// </summary>
public sealed record DuplicatePhotoItem(
    string LibraryId,
    string RelativePath,
    string Name,
    long Size,
    DateTimeOffset LastModifiedUtc);
