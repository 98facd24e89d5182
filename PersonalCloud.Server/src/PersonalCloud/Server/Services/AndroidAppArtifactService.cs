namespace PersonalCloud.Server.Services;

using System.Security.Cryptography;

public sealed record AndroidAppArtifact(string FilePath, string Sha256, long SizeBytes)
{
    public Stream OpenReadStream() => File.OpenRead(FilePath);
}

// The Android app ships as an .apk under wwwroot (static files serve that type too); the newest one is the current app.
public sealed class AndroidAppArtifactService(IWebHostEnvironment environment)
{
    public async Task<AndroidAppArtifact?> GetLatestAsync(CancellationToken cancellationToken)
    {
        var webRoot = environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot");
        if (!Directory.Exists(webRoot))
        {
            return null;
        }

        var newest = new DirectoryInfo(webRoot)
            .EnumerateFiles("*.apk", SearchOption.AllDirectories)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();
        if (newest is null)
        {
            return null;
        }

        await using var stream = newest.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return new AndroidAppArtifact(newest.FullName, Convert.ToHexStringLower(hash), newest.Length);
    }
}
