/*
 * Stores favorite file paths for each library in a JSON file under the storage root and keeps a
 * copy in memory. Every public method takes the gate lock and calls EnsureLoaded, which rereads
 * the file only when the resolved path differs from the last one used. Methods that change the
 * list then rewrite the whole file through Save. Library ids and paths are compared
 * case-insensitively; paths are normalized to forward slashes with no leading slash. RenamePath
 * and RemovePath also act on every entry below a folder, so moving or deleting a folder carries
 * its favorites with it.
 */
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Security;

public sealed class FavoriteFilesService
{
    private readonly object _gate = new();
    private List<FavoriteFileEntry> _favorites = [];
    private string? _loadedPath;

    /// <summary>
    /// Returns a new set, so callers cannot change the cached list. The libraryId is matched as
    /// given, without the trimming the writing methods apply.
    /// </summary>
    public ISet<string> ListForLibrary(PersonalCloudOptions options, string libraryId)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            return _favorites
                .Where(item => string.Equals(item.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    public FavoriteFileEntry? SetFavorite(PersonalCloudOptions options, string libraryId, string relativePath, bool favorite)
    {
        // Normalizing before taking the lock means an unsafe path throws without touching the
        // cache or the file.
        var normalizedLibraryId = libraryId.Trim();
        var normalizedPath = NormalizeRelativePath(relativePath);
        lock (_gate)
        {
            EnsureLoaded(options);
            // Removing any match first keeps at most one entry per library and path, so favoriting
            // again replaces the entry with a new timestamp. Unfavoriting writes the file even
            // when nothing was removed.
            _favorites.RemoveAll(item =>
                string.Equals(item.LibraryId, normalizedLibraryId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.RelativePath, normalizedPath, StringComparison.OrdinalIgnoreCase));
            if (!favorite)
            {
                Save(options);
                return null;
            }

            var entry = new FavoriteFileEntry(normalizedLibraryId, normalizedPath, DateTimeOffset.UtcNow);
            _favorites.Add(entry);
            Save(options);
            return entry;
        }
    }

    public void RenamePath(
        PersonalCloudOptions options,
        string libraryId,
        string oldRelativePath,
        string newRelativePath)
    {
        var normalizedLibraryId = libraryId.Trim();
        var oldPath = NormalizeRelativePath(oldRelativePath);
        var newPath = NormalizeRelativePath(newRelativePath);
        lock (_gate)
        {
            EnsureLoaded(options);
            var changed = false;
            // The list is rebuilt. An exact match takes newPath, and a descendant keeps its tail:
            // old "a/b", new "c" and item "a/b/x.txt" give "c" + "/x.txt" = "c/x.txt". Testing
            // against oldPath + "/" keeps "a/bc" from matching "a/b".
            _favorites = _favorites.Select(item =>
            {
                if (!string.Equals(item.LibraryId, normalizedLibraryId, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }

                if (string.Equals(item.RelativePath, oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    return item with { RelativePath = newPath };
                }

                if (item.RelativePath.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    return item with
                    {
                        RelativePath = newPath + item.RelativePath[oldPath.Length..]
                    };
                }

                return item;
            }).ToList();

            // A rename onto a path that is already a favorite leaves two entries with the same
            // key; Deduplicate merges them before the file is written.
            if (changed)
            {
                Deduplicate();
                Save(options);
            }
        }
    }

    public void RemovePath(PersonalCloudOptions options, string libraryId, string relativePath)
    {
        var normalizedLibraryId = libraryId.Trim();
        var normalizedPath = NormalizeRelativePath(relativePath);
        lock (_gate)
        {
            EnsureLoaded(options);
            // Removing a folder also removes every favorite under it. The file is written only
            // when at least one entry went.
            var removed = _favorites.RemoveAll(item =>
                string.Equals(item.LibraryId, normalizedLibraryId, StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(item.RelativePath, normalizedPath, StringComparison.OrdinalIgnoreCase) ||
                 item.RelativePath.StartsWith(normalizedPath + "/", StringComparison.OrdinalIgnoreCase))) > 0;
            if (removed)
            {
                Save(options);
            }
        }
    }

    private void Deduplicate()
    {
        // For each library and path, compared case-insensitively, only the entry with the latest
        // FavoritedAtUtc is kept.
        _favorites = _favorites
            .GroupBy(item => item.LibraryId + "\n" + item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.FavoritedAtUtc).First())
            .ToList();
    }

    private void EnsureLoaded(PersonalCloudOptions options)
    {
        var path = ResolveStorePath(options);
        // A changed StorageRoot resolves to a different file, so the cached entries of the old
        // root are dropped and the new file is read.
        if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _loadedPath = path;
        if (!File.Exists(path))
        {
            _favorites = [];
            return;
        }

        var json = File.ReadAllText(path);
        // A file holding JSON null gives an empty list; malformed JSON makes the caller's
        // operation throw.
        _favorites = JsonSerializer.Deserialize<List<FavoriteFileEntry>>(json) ?? [];
    }

    private void Save(PersonalCloudOptions options)
    {
        var path = ResolveStorePath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(_favorites, new JsonSerializerOptions { WriteIndented = true }));
        _loadedPath = path;
    }

    private static string ResolveStorePath(PersonalCloudOptions options)
    {
        var root = Path.GetFullPath(options.StorageRoot);
        return Path.Combine(root, ".phonetopc", "favorites.json");
    }

    private static string NormalizeRelativePath(string relativePath)
    {
        // Backslashes become slashes so Windows-style paths compare equal to stored ones. Any
        // "..", even inside a name such as "a..b", is rejected with InvalidOperationException, as
        // is an empty result.
        var normalized = relativePath.Replace('\\', '/').Trim().TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Favori yolu guvenli degil.");
        }

        return normalized;
    }
}
