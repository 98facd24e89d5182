using System.Security.Cryptography;
using System.Text;
using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Thumbnails kept on disk under {StorageRoot}/.phonetopc/thumbnails. A cache file's name hashes
/// the source path, its last-write time and length and the variant (size, quality, format), so a
/// changed source never hits a stale entry. A hit refreshes the file's write time; entries unused
/// for ThumbnailCacheRetentionDays are removed by CleanupExpired.
/// </summary>
public sealed class ThumbnailCacheService(StoragePathService storagePaths)
{
    public string ResolveCacheRoot(PersonalCloudOptions options) =>
        Path.Combine(storagePaths.ResolveStorageRoot(options), ".phonetopc", "thumbnails");

    /// <summary>
    /// A JPEG at most width pixels wide (never enlarged), turned upright from its EXIF orientation.
    /// A file that is not an image throws UnknownImageFormatException.
    /// </summary>
    public async Task<byte[]> GetOrCreateAsync(PersonalCloudOptions options, string sourcePath, int width, int quality, CancellationToken cancellationToken)
    {
        var cachePath = ResolveCachePath(options, sourcePath, $"w{width}-q{quality}.jpg");
        if (TryRead(cachePath) is { } cached)
        {
            return cached;
        }

        using var image = await Image.LoadAsync(sourcePath, cancellationToken);
        image.Mutate(context => context.AutoOrient());
        if (image.Width > width)
        {
            image.Mutate(context => context.Resize(width, 0));
        }

        using var output = new MemoryStream();
        await image.SaveAsJpegAsync(output, new JpegEncoder { Quality = quality }, cancellationToken);
        var bytes = output.ToArray();
        Store(cachePath, bytes);
        return bytes;
    }

    /// <summary>
    /// The cached bytes for this source and variant, or the output of render, which is then stored.
    /// </summary>
    internal byte[] GetOrCreate(PersonalCloudOptions options, string sourcePath, string variant, Func<byte[]> render)
    {
        var cachePath = ResolveCachePath(options, sourcePath, variant);
        if (TryRead(cachePath) is { } cached)
        {
            return cached;
        }

        var bytes = render();
        Store(cachePath, bytes);
        return bytes;
    }

    /// <summary>
    /// Deletes cache files not written or used for ThumbnailCacheRetentionDays, then empty folders.
    /// </summary>
    public StorageCleanupResult CleanupExpired(PersonalCloudOptions options)
    {
        var root = new DirectoryInfo(ResolveCacheRoot(options));
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(options.ThumbnailCacheRetentionDays, 1));
        var deleted = 0;
        long freedBytes = 0;
        foreach (var file in FilesystemOperationGuard.EnumerateFiles(root).Where(file => file.LastWriteTimeUtc < cutoff).ToArray())
        {
            var token = FilesystemOperationGuard.EnterOperation(file);
            try
            {
                var length = file.Length;
                file.Delete();
                freedBytes += length;
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            finally
            {
                FilesystemOperationGuard.ExitOperation(token);
            }
        }

        if (root.Exists)
        {
            foreach (var directory in root.EnumerateDirectories().Where(directory => !directory.EnumerateFileSystemInfos().Any()))
            {
                try { directory.Delete(); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }

        return new StorageCleanupResult(deleted, freedBytes);
    }

    private string ResolveCachePath(PersonalCloudOptions options, string sourcePath, string variant)
    {
        var source = new FileInfo(sourcePath);
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{source.FullName}|{source.LastWriteTimeUtc.Ticks}|{source.Length}|{variant}")));
        return Path.Combine(ResolveCacheRoot(options), key[..2], key + Path.GetExtension(variant));
    }

    private static byte[]? TryRead(string cachePath)
    {
        var file = new FileInfo(cachePath);
        var token = FilesystemOperationGuard.EnterOperation(file);
        try
        {
            if (!file.Exists)
            {
                return null;
            }

            var bytes = File.ReadAllBytes(cachePath);
            file.LastWriteTimeUtc = DateTime.UtcNow;
            return bytes;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            FilesystemOperationGuard.ExitOperation(token);
        }
    }

    private static void Store(string cachePath, byte[] bytes)
    {
        var file = new FileInfo(cachePath);
        var token = FilesystemOperationGuard.EnterOperation(file);
        try
        {
            Directory.CreateDirectory(file.DirectoryName!);
            var temporary = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The thumbnail is still returned; it is only not cached this time.
        }
        finally
        {
            FilesystemOperationGuard.ExitOperation(token);
        }
    }
}

/// <summary>
/// Makes the thumbnails of files that uploads and transfers put on ThumbnailWarmupQueue (the size
/// and quality the thumbnail route uses by default), and every ThumbnailCacheCleanupIntervalMinutes
/// removes cache entries older than ThumbnailCacheRetentionDays.
/// </summary>
public sealed class ThumbnailCacheMaintenanceService(
    ThumbnailWarmupQueue queue,
    ThumbnailCacheService cache,
    IConfiguration configuration,
    ILogger<ThumbnailCacheMaintenanceService> logger) : BackgroundService
{
    internal const int DefaultWidth = 320;
    internal const int DefaultQuality = 70;

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(WarmUpAsync(stoppingToken), CleanUpAsync(stoppingToken));

    private PersonalCloudOptions CurrentOptions() =>
        configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();

    private async Task WarmUpAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var item in queue.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    if (File.Exists(item.FullPath))
                    {
                        await cache.GetOrCreateAsync(CurrentOptions(), item.FullPath, DefaultWidth, DefaultQuality, stoppingToken);
                    }
                }
                catch (IOException) when (item.Retries < 40 && File.Exists(item.FullPath))
                {
                    // Uploads queue an image before closing it; one still in use is tried again
                    // a quarter second later, for up to ten seconds.
                    await Task.Delay(250, stoppingToken);
                    queue.Queue(item with { Retries = item.Retries + 1 });
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Files that are not images (or vanished) simply get no thumbnail.
                    logger.LogDebug(exception, "Thumbnail warm-up skipped {Path}", item.FullPath);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CleanUpAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var options = CurrentOptions();
                try
                {
                    var result = cache.CleanupExpired(options);
                    if (result.DeletedCount > 0)
                    {
                        logger.LogInformation("Thumbnail cache: {Count} expired files removed, {Bytes} bytes freed", result.DeletedCount, result.FreedBytes);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    logger.LogWarning(exception, "Thumbnail cache clean-up failed");
                }

                await Task.Delay(TimeSpan.FromMinutes(Math.Max(options.ThumbnailCacheCleanupIntervalMinutes, 1)), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
