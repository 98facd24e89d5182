namespace PersonalCloud.Server.Services;

/// <summary>
/// Start-up helper: leaves an internet shortcut beside the server that opens the setup wizard
/// on this machine's fixed HTTP port (9090) in the default browser.
/// </summary>
public static class BootstrapLaunch
{
    public static bool TryWriteBrowserLaunchFile()
    {
        try
        {
            File.WriteAllText(
                Path.Combine(AppContext.BaseDirectory, "PhoneToPC Setup.url"),
                "[InternetShortcut]" + Environment.NewLine + "URL=http://localhost:9090/remote/setup" + Environment.NewLine);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
