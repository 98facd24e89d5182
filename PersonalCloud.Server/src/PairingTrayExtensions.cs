/// <summary>
/// Process run of the server. The pairing tray icon belongs to the desktop host
/// (PhoneToPC.Host), which starts this server as its own process, so here the server runs
/// headless and returns its exit code.
/// </summary>
public static class PairingTrayExtensions
{
    public static async Task<int> RunWithPairingTrayAsync(this WebApplication app, string[] args)
    {
        await app.RunAsync();
        return 0;
    }
}
