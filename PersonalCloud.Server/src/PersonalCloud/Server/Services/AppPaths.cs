namespace PersonalCloud.Server.Services;

/// <summary>
/// Per-app data folders under the user's local application data.
/// </summary>
public static class AppPaths
{
    public static AppPathSet GetPreferred(string appName)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneToPC", appName);
        return new AppPathSet(new AppFolder(Path.Combine(root, "operations")));
    }
}

public sealed record AppPathSet(AppFolder OperationsLog);

public sealed record AppFolder(string RootDirectory);
