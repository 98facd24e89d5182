namespace PersonalCloud.Server.Services;

/// <summary>
/// Walks folders without following links (a symbolic link or junction could lead outside the
/// storage root) and skips what cannot be read. EnterOperation/ExitOperation serialize work on one
/// file, so a cache clean-up and a cache write never touch the same file at once.
/// </summary>
public static class FilesystemOperationGuard
{
    private static readonly EnumerationOptions SafeEnumeration = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    // A fixed set of locks picked by path hash: two files may share one, which only serializes
    // them, and the set never grows.
    private static readonly SemaphoreSlim[] OperationLocks =
        Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    public static IEnumerable<string> EnumerateFilesSafely(string storageRoot, string directory) =>
        IsInsideRoot(storageRoot, directory) && Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*", SafeEnumeration)
            : [];

    public static IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo root) =>
        root.Exists ? root.EnumerateFiles("*", SafeEnumeration) : [];

    public static bool CanSafelyOpenForReading(string storageRoot, string filePath) =>
        CanSafelyOpenForReading(new DirectoryInfo(storageRoot), new FileInfo(filePath));

    public static bool CanSafelyOpenForReading(DirectoryInfo root, FileInfo file) =>
        file.Exists
        && (file.Attributes & FileAttributes.ReparsePoint) == 0
        && IsInsideRoot(root.FullName, file.FullName);

    public static SemaphoreSlim EnterOperation(FileInfo file)
    {
        var gate = OperationLocks[(StringComparer.OrdinalIgnoreCase.GetHashCode(file.FullName) & int.MaxValue) % OperationLocks.Length];
        gate.Wait();
        return gate;
    }

    public static void ExitOperation(SemaphoreSlim gate) => gate.Release();

    private static bool IsInsideRoot(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
