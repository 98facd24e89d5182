namespace PersonalCloud.Server;

public static class PersonalCloudPaths
{
    private static readonly string[] PathKeys = ["PersonalCloud:StorageRoot", "PersonalCloud:AccessTokenPath"];

    /// <summary>
    /// Makes the configured StorageRoot and AccessTokenPath absolute: a relative value is taken as
    /// relative to baseDirectory (the application folder), not to the current directory.
    /// </summary>
    public static void ConfigureRelativeTo(IConfiguration configuration, string baseDirectory)
    {
        foreach (var key in PathKeys)
        {
            var value = configuration[key];
            if (!string.IsNullOrWhiteSpace(value) && !Path.IsPathFullyQualified(value))
            {
                configuration[key] = Path.GetFullPath(Path.Combine(baseDirectory, value));
            }
        }
    }
}
