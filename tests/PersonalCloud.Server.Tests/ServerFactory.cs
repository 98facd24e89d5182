/*
 * Hosts the real program in memory with its storage root set to a fresh temporary directory and
 * its API key set to a fixed test value, and deletes that directory again on disposal.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PersonalCloud.Server.Tests;

// Runs the real program against a temporary storage root, with one library and a known API key.
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public const string ApiKey = "test-api-key";

    /// <summary>
    /// The Guid in "N" format is 32 hex digits without hyphens, so each factory instance gets its
    /// own directory.
    /// </summary>
    public string StorageRoot { get; } = Path.Combine(Path.GetTempPath(), "pc-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(StorageRoot);
        builder.UseSetting("PersonalCloud:StorageRoot", StorageRoot);
        builder.UseSetting("PersonalCloud:ApiKey", ApiKey);
    }

    public HttpClient CreateApiClient()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first so it stops using the directory; IOException during deletion
        // is ignored so cleanup cannot fail a test.
        base.Dispose(disposing);
        try { Directory.Delete(StorageRoot, recursive: true); } catch (IOException) { }
    }
}
