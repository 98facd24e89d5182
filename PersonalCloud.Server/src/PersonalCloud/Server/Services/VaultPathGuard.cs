namespace PersonalCloud.Server.Services;

/// <summary>
/// Keeps the vault folder (".vault" under the storage root, see VaultService) out of the plain
/// file routes: a path whose first segment is the vault folder is never served by them.
/// </summary>
public static class VaultPathGuard
{
    private const string VaultFolderName = ".vault";

    // Photo paths start with their library's id ("photos/.vault/…" when the library's folder is the
    // storage root itself), so the vault folder counts in any segment here.
    public static bool IsVaultRelativePath(string relativePath) =>
        relativePath.Replace('\\', '/').Split('/').Any(segment => string.Equals(segment.Trim(), VaultFolderName, StringComparison.OrdinalIgnoreCase));

    public static bool TryStripVaultPrefix(string path, out string remainder)
    {
        // "." and ".." are folded first, so "photos/../.vault/x" is caught as well.
        var segments = new List<string>();
        foreach (var segment in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..") { if (segments.Count > 0) segments.RemoveAt(segments.Count - 1); }
            else if (segment != ".") segments.Add(segment);
        }

        remainder = string.Join('/', segments.Skip(1));
        return segments.Count > 0 && string.Equals(segments[0].Trim(), VaultFolderName, StringComparison.OrdinalIgnoreCase);
    }

    public static string ToRelativePath(string root, string fullPath) =>
        Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(fullPath)).Replace(Path.DirectorySeparatorChar, '/');
}

public enum VaultPathCategory
{
    None,
    Internal,
    VaultItem,
}
