/*
 * StorageRoot and IsAllowedUploadFile re-read options from configuration on each call, while the
 * Resolve methods use the options passed in. ResolveChildPath is the single containment check. A
 * library folder and any path within it both pass through it, so each level must stay inside the
 * one above. FindFirstPreviewableImage walks the folder tree depth-first and stops at the first
 * match.
 */
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Maps library-relative paths to absolute paths under the storage root. A path that would leave
/// its parent folder throws InvalidOperationException, which the routes turn into 400.
/// </summary>
public sealed class StoragePathService(IConfiguration configuration)
{
    /// <summary>
    /// Paths are compared case-insensitively on Windows and exactly on other systems.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public string StorageRoot => ResolveStorageRoot(CurrentOptions());

    public string ResolveStorageRoot(PersonalCloudOptions options) => Path.GetFullPath(options.StorageRoot);

    public string ResolveLibraryDirectory(PersonalCloudOptions options, SyncLibraryOptions library, string? relativePath = null)
    {
        var libraryRoot = ResolveChildPath(ResolveStorageRoot(options), library.RelativePath);
        return string.IsNullOrWhiteSpace(relativePath) ? libraryRoot : ResolveChildPath(libraryRoot, relativePath);
    }

    public string ResolveChildPath(string parentDirectory, string relativePath)
    {
        var parent = Path.GetFullPath(parentDirectory);
        // Backslashes become slashes and leading slashes are dropped, so "/photos" and "\photos"
        // both resolve under the parent. A null or blank path yields the parent itself.
        var normalized = (relativePath ?? string.Empty).Trim().Replace('\\', '/').TrimStart('/');
        // A drive-qualified path such as C:/x is still rooted after trimming and is refused, as is
        // any path with an embedded NUL.
        if (normalized.Contains('\0') || Path.IsPathRooted(normalized))
        {
            throw new InvalidOperationException("Yol guvenli degil.");
        }

        var candidate = Path.GetFullPath(Path.Combine(parent, normalized));
        // Appending the separator rejects a sibling that shares the prefix: with parent /data/lib,
        // /data/lib/a passes but /data/library fails. The parent itself is accepted by the
        // equality test.
        var parentWithSeparator = Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar;
        if (!string.Equals(candidate, parent, PathComparison) &&
            !candidate.StartsWith(parentWithSeparator, PathComparison))
        {
            throw new InvalidOperationException("Yol kutuphane klasorunun disina cikiyor.");
        }

        return candidate;
    }

    public string GetRelativePath(string root, string fullPath) =>
        Path.GetRelativePath(root, fullPath).Replace('\\', '/');

    public bool IsAllowedUploadFile(SyncLibraryOptions library, string fileName) =>
        UploadFileHelper.IsAllowedUpload(fileName, library, CurrentOptions());

    /// <summary>
    /// Finds the first image in a folder (by name, files before subfolders, hidden entries
    /// skipped) to stand for the folder in a preview.
    /// </summary>
    public static (string? AbsolutePath, FileInfo? Source) FindFirstPreviewableImage(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return (null, null);
        }

        try
        {
            // Files are sorted by name, ignoring case, so the same image is chosen regardless of
            // listing order.
            foreach (var file in Directory.EnumerateFiles(folderPath).Order(StringComparer.OrdinalIgnoreCase))
            {
                if (!Path.GetFileName(file).StartsWith('.') && UploadFileHelper.IsLikelyImageFile(file))
                {
                    return (file, new FileInfo(file));
                }
            }

            foreach (var directory in Directory.EnumerateDirectories(folderPath).Order(StringComparer.OrdinalIgnoreCase))
            {
                if (Path.GetFileName(directory).StartsWith('.'))
                {
                    continue;
                }

                // Subfolders are searched only after every file at this level, so an image here
                // wins over any deeper one.
                var found = FindFirstPreviewableImage(directory);
                if (found.AbsolutePath is not null)
                {
                    return found;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Also reached when listing this folder throws an IO or access error, which abandons its
        // remaining entries.
        return (null, null);
    }

    /// <summary>
    /// Read on each call so configuration reloads take effect; a missing section gives default
    /// options.
    /// </summary>
    private PersonalCloudOptions CurrentOptions() =>
        configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
}
