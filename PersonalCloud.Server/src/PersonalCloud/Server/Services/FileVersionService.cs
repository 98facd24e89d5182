/*
 * Keeps restorable copies of library files and puts them back on request, with all state held in
 * one JSON index plus a folder of copies under the versions root. Each public method takes the
 * single-slot gate, loads the whole index into a list, changes it in memory through
 * ArchiveCoreAsync and Prune, and then writes it back with SaveAsync. ArchiveCoreAsync only
 * appends to the list, so nothing reaches the index until SaveAsync runs. A restore first archives
 * the file it is about to replace, so the restore can itself be undone.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// StoredRelativePath is relative to the versions root and has the form
/// "files/&lt;id&gt;&lt;ext&gt;". Size and Sha256 describe the copy, and RelativePath is stored in
/// normalized form.
/// </summary>
public sealed record FileVersionEntry(
    string Id,
    string LibraryId,
    string RelativePath,
    string FileName,
    long Size,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    string Reason,
    string StoredRelativePath);

/// <summary>
/// ArchivedCurrentVersion is null when no file existed at the target path before the restore.
/// </summary>
public sealed record FileVersionRestoreResult(
    FileVersionEntry RestoredVersion,
    FileVersionEntry? ArchivedCurrentVersion,
    DateTimeOffset RestoredAtUtc);

/// <summary>
/// Keeps a copy of a library file before it is overwritten, under
/// StorageRoot/.phonetopc/versions/files, indexed in versions/index.json. Older copies are pruned by
/// FileVersionRetentionDays and FileVersionKeepPerFile whenever a version is stored or listed.
/// </summary>
public sealed class FileVersionService(StoragePathService storagePaths)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the index file
    /// on disk uses this shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Serializes every load, change and save of the index within this instance. Without it, two
    /// overlapping calls could each load the same list, and the later save would drop the other
    /// call's entries.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Returns null when fullPath does not exist, but it still prunes and saves the index in that
    /// case. Callers must invoke it before they overwrite the file.
    /// </summary>
    public async Task<FileVersionEntry?> ArchiveExistingAsync(
        PersonalCloudOptions options,
        SyncLibraryOptions library,
        string relativePath,
        string fullPath,
        string reason,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await LoadAsync(options, cancellationToken);
            var entry = await ArchiveCoreAsync(options, entries, library, relativePath, fullPath, reason, cancellationToken);
            // The new entry sorts first in its group and is newer than any cutoff, so it survives.
            // With FileVersionKeepPerFile = 1, adding it pushes the previous copy to index 1, and
            // that copy is deleted.
            Prune(options, entries);
            await SaveAsync(options, entries, cancellationToken);
            return entry;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IEnumerable<FileVersionEntry>> ListAsync(
        PersonalCloudOptions options,
        string libraryId,
        string path,
        int limit,
        CancellationToken cancellationToken)
    {
        // The library lookup and path normalization run before taking the gate, so an unknown
        // library throws without the index being read.
        var library = FindLibrary(options, libraryId);
        var relativePath = NormalizeRelativePath(path);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await LoadAsync(options, cancellationToken);
            // The index is rewritten only when pruning found expired entries, so a plain listing
            // does not touch the file.
            if (Prune(options, entries))
            {
                await SaveAsync(options, entries, cancellationToken);
            }

            return entries
                .Where(entry => string.Equals(entry.LibraryId, library.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(entry => entry.CreatedAtUtc)
                .Take(Math.Clamp(limit, 1, 500))
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FileVersionRestoreResult> RestoreAsync(PersonalCloudOptions options, string versionId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await LoadAsync(options, cancellationToken);
            var version = entries.FirstOrDefault(entry => string.Equals(entry.Id, versionId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Dosya surumu bulunamadi.");
            var library = FindLibrary(options, version.LibraryId);
            var storedPath = StoredPath(options, version);
            // An index entry can outlive its copy, so the copy is checked before anything is
            // changed.
            if (!File.Exists(storedPath))
            {
                throw new InvalidOperationException("Dosya surumunun kopyasi bulunamadi.");
            }

            var targetPath = storagePaths.ResolveLibraryDirectory(options, library, version.RelativePath);
            // The current file is archived before it is overwritten, so the content being replaced
            // is kept as a new version tagged "restore_previous_current".
            var archivedCurrent = await ArchiveCoreAsync(
                options, entries, library, version.RelativePath, targetPath, "restore_previous_current", cancellationToken);
            // The target's folder may no longer exist, so it is created before the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(storedPath, targetPath, overwrite: true);
            // Pruning runs after the copy, so it can remove the version that was just restored.
            // With keep = 1, the archived current file is newest and the restored version falls at
            // index 1.
            Prune(options, entries);
            await SaveAsync(options, entries, cancellationToken);
            return new FileVersionRestoreResult(version, archivedCurrent, DateTimeOffset.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies the file and hashes it in one pass, so the hash describes exactly the bytes written
    /// to the copy.
    /// </summary>
    private async Task<FileVersionEntry?> ArchiveCoreAsync(
        PersonalCloudOptions options,
        List<FileVersionEntry> entries,
        SyncLibraryOptions library,
        string relativePath,
        string fullPath,
        string reason,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(fullPath))
        {
            return null;
        }

        var id = Guid.NewGuid().ToString("N");
        // A GUID name cannot clash with another copy. For example, "Photo.JPG" is stored as
        // "<id>.jpg".
        var storedFileName = id + Path.GetExtension(fullPath).ToLowerInvariant();
        var storedPath = Path.Combine(VersionsRoot(options), "files", storedFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(storedPath)!);
        string sha256;
        await using (var input = File.OpenRead(fullPath))
        await using (var output = File.Create(storedPath))
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }

            // This yields 64 lowercase hex characters.
            sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        var entry = new FileVersionEntry(
            id,
            library.Id,
            NormalizeRelativePath(relativePath),
            Path.GetFileName(fullPath),
            new FileInfo(storedPath).Length,
            sha256,
            DateTimeOffset.UtcNow,
            reason,
            "files/" + storedFileName);
        entries.Add(entry);
        return entry;
    }

    // Drops versions older than FileVersionRetentionDays and, per file, all but the newest
    // FileVersionKeepPerFile; a value of 0 or less turns that rule off.
    private bool Prune(PersonalCloudOptions options, List<FileVersionEntry> entries)
    {
        // For example, with 30 retention days the cutoff is now minus 30 days. When the value is 0
        // or less, the cutoff is ignored by the filter below.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-options.FileVersionRetentionDays);
        var expired = entries
            .GroupBy(entry => entry.LibraryId + "\n" + entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group
                .OrderByDescending(entry => entry.CreatedAtUtc)
                .Where((entry, index) =>
                    (options.FileVersionRetentionDays > 0 && entry.CreatedAtUtc < cutoff) ||
                    (options.FileVersionKeepPerFile > 0 && index >= options.FileVersionKeepPerFile)))
            .ToList();
        // An entry leaves the list only after its file delete succeeds. On an IO or permission
        // error it stays and is tried again at the next prune.
        foreach (var entry in expired)
        {
            try
            {
                File.Delete(StoredPath(options, entry));
                entries.Remove(entry);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Returns true whenever any entry qualified, even if some of them could not be removed.
        return expired.Count > 0;
    }

    private static SyncLibraryOptions FindLibrary(PersonalCloudOptions options, string libraryId) =>
        options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Kutuphane bulunamadi.");

    /// <summary>
    /// Trims the path, turns backslashes into forward slashes, and strips slashes at both ends. For
    /// example, " \Docs\a.txt/ " becomes "Docs/a.txt", and null becomes an empty string.
    /// </summary>
    private static string NormalizeRelativePath(string path) => (path ?? string.Empty).Trim().Replace('\\', '/').Trim('/');

    private async Task<List<FileVersionEntry>> LoadAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        var path = IndexPath(options);
        if (!File.Exists(path))
        {
            // A missing index means no versions yet. A JSON null also yields an empty list.
            return [];
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<FileVersionEntry>>(stream, JsonOptions, cancellationToken) ?? [];
    }

    private async Task SaveAsync(PersonalCloudOptions options, List<FileVersionEntry> entries, CancellationToken cancellationToken)
    {
        var path = IndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The index is written to a unique temporary file and then moved over the real one, so
        // readers never see a half-written index.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(entries, JsonOptions), cancellationToken);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private string VersionsRoot(PersonalCloudOptions options) =>
        storagePaths.ResolveChildPath(storagePaths.ResolveStorageRoot(options), ".phonetopc/versions");

    private string IndexPath(PersonalCloudOptions options) => Path.Combine(VersionsRoot(options), "index.json");

    /// <summary>
    /// StoredRelativePath is resolved under the versions root through the storage path service
    /// instead of being combined directly.
    /// </summary>
    private string StoredPath(PersonalCloudOptions options, FileVersionEntry entry) =>
        storagePaths.ResolveChildPath(VersionsRoot(options), entry.StoredRelativePath);
}
