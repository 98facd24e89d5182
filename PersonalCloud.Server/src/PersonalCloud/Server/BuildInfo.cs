using System.Reflection;

namespace PersonalCloud.Server;

/// <summary>
/// Build stamp of the running server, read from the assembly: the SDK writes the version and,
/// in a git work tree, appends the commit ("1.0.0+abc123") to the informational version; the
/// build date is the assembly file's write time. GitBranch comes from an AssemblyMetadata
/// "GitBranch" entry when the build sets one.
/// </summary>
public static class BuildInfo
{
    private static readonly Assembly ServerAssembly = typeof(BuildInfo).Assembly;
    private static readonly string InformationalVersion =
        ServerAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? ServerAssembly.GetName().Version?.ToString()
        ?? "0.0.0";

    public static string Version { get; } = InformationalVersion.Split('+')[0];

    public static string GitCommit { get; } =
        InformationalVersion.Contains('+') ? InformationalVersion[(InformationalVersion.IndexOf('+') + 1)..] : "unknown";

    public static string GitBranch { get; } =
        ServerAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(item => item.Key == "GitBranch")?.Value ?? "unknown";

    public static DateTimeOffset? BuildDateUtc { get; } =
        string.IsNullOrEmpty(ServerAssembly.Location) ? null : File.GetLastWriteTimeUtc(ServerAssembly.Location);
}
