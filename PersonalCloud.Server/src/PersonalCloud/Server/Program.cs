/*
 * Deletes every reachable file under a storage root, then removes the directories left empty, and
 * reports how many files it deleted and how many bytes they held. Two stack-based walkers supply
 * the paths and skip any directory that cannot be listed. The rest builds support-bundle data: a
 * status and a list of advice from API key settings, relay state and recent events, plus helpers
 * that reduce values to a host or a masked form.
 */
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server;

public partial class Program
{
    internal static StorageCleanupResult CleanupEmptyTrashDirectories(string rootPath)
    {
        // A missing root gives zero files and zero bytes rather than an exception.
        if (!Directory.Exists(rootPath))
        {
            return new StorageCleanupResult(0, 0);
        }

        long freedBytes = 0;
        var deletedFiles = 0;

        foreach (var filePath in EnumerateFilesSafe(rootPath))
        {
            try
            {
                // The length is read before deletion but counted only after File.Delete succeeds.
                // A file that fails to delete adds to neither total, and one already gone adds 0
                // bytes.
                var fileInfo = new FileInfo(filePath);
                var length = fileInfo.Exists ? fileInfo.Length : 0;
                File.Delete(filePath);
                freedBytes += length;
                deletedFiles++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Deeper paths sort first, so child directories are removed before their parent is
        // checked. A parent that held only empty directories can then go too. The root itself is
        // never yielded, so it stays.
        var directories = EnumerateDirectoriesSafe(rootPath)
            .OrderByDescending(path => path.Length);

        foreach (var directoryPath in directories)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    Directory.Delete(directoryPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return new StorageCleanupResult(deletedFiles, freedBytes);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, in no fixed order. Each listing is copied
    /// to an array before yielding, so the caller can delete the yielded files without disturbing
    /// the walk.
    /// </summary>
    internal static IEnumerable<string> EnumerateFilesSafe(string rootPath)
    {
        var pending = new Stack<string>();
        pending.Push(rootPath);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] files;
            try
            {
                files = Directory.EnumerateFiles(current).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // When a directory's files cannot be listed, its subdirectories are skipped as
                // well.
                continue;
            }

            foreach (var filePath in files)
            {
                yield return filePath;
            }

            string[] subdirectories;
            try
            {
                subdirectories = Directory.EnumerateDirectories(current).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The files here were already yielded; only this directory's descendants are lost.
                continue;
            }

            foreach (var subdirectoryPath in subdirectories)
            {
                pending.Push(subdirectoryPath);
            }
        }
    }

    /// <summary>
    /// Yields every reachable directory below rootPath but not rootPath itself.
    /// </summary>
    internal static IEnumerable<string> EnumerateDirectoriesSafe(string rootPath)
    {
        var pending = new Stack<string>();
        pending.Push(rootPath);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] subdirectories;
            try
            {
                subdirectories = Directory.EnumerateDirectories(current).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var directoryPath in subdirectories)
            {
                yield return directoryPath;
                pending.Push(directoryPath);
            }
        }
    }

    /// <summary>
    /// Error cases win over warning cases. An enabled relay whose tunnel is in error or
    /// disconnected state gives "error", as does any recent event with severity error in any letter
    /// case. Failing that, a weak key, query keys, an enabled relay not connected, or any warning
    /// event gives "warning".
    /// </summary>
    internal static string ClassifySupportBundleStatus(bool apiKeyLooksWeak, bool apiKeyQueryAllowed, RemoteRelayOptions relayOptions, RelayAgentSnapshot relaySnapshot, IReadOnlyList<DiagnosticEventSummary> recentEvents)
    {
        if (relayOptions.Enabled && relaySnapshot.Tunnel.Status is "error" or "disconnected")
        {
            return "error";
        }

        if (recentEvents.Any(item => string.Equals(item.Severity, "error", StringComparison.OrdinalIgnoreCase)))
        {
            return "error";
        }

        if (apiKeyLooksWeak || apiKeyQueryAllowed
            || (relayOptions.Enabled && relaySnapshot.Status != "connected")
            || recentEvents.Any(item => string.Equals(item.Severity, "warning", StringComparison.OrdinalIgnoreCase)))
        {
            return "warning";
        }

        return "healthy";
    }

    /// <summary>
    /// Each condition adds its own message in a fixed order, and a fallback message keeps the list
    /// from being empty.
    /// </summary>
    internal static IReadOnlyList<string> BuildSupportBundleRecommendations(bool apiKeyLooksWeak, bool apiKeyQueryAllowed, RemoteRelayOptions relayOptions, RelayAgentSnapshot relaySnapshot, TrashStorageSummary trash, DirectoryUsage thumbnailCache)
    {
        var recommendations = new List<string>();

        if (apiKeyLooksWeak)
        {
            recommendations.Add("PC tarafinda uzun ve tahmin edilmesi zor bir API key kullan.");
        }

        if (apiKeyQueryAllowed)
        {
            recommendations.Add("API key'i URL query ile kabul etmeyi kapat; header kullanimi daha guvenlidir.");
        }

        if (relayOptions.Enabled && relaySnapshot.Tunnel.Status != "connected")
        {
            recommendations.Add("Relay tunnel connected degilse PC uygulamasini acik tutup remote gate testini calistir.");
        }

        if (relayOptions.Enabled && !relayOptions.RelayUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            recommendations.Add("Uzak erisimde relay adresini HTTPS ile kullan.");
        }

        if (trash.Count > 0)
        {
            recommendations.Add("Geri donusum kutusu yer kapliyorsa onemli dosyalari geri yukledikten sonra bosalt.");
        }

        // The threshold is 536,870,912 bytes, 512 MiB.
        if (thumbnailCache.Bytes > 512 * 1024 * 1024)
        {
            recommendations.Add("Thumbnail cache buyuduyse Sync ekranindan cache temizligi yap.");
        }

        if (recommendations.Count == 0)
        {
            recommendations.Add("Belirgin risk gorunmuyor; baglanti kararsizlasirsa bu raporu yeniden olustur.");
        }

        return recommendations;
    }

    /// <summary>
    /// For an absolute URI, returns only the host, without scheme, port, path or query. Other
    /// non-blank input is masked instead.
    /// </summary>
    internal static string ExtractHost(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return uri.Host;
        }

        return MaskSecret(value);
    }

    /// <summary>
    /// Masks the trimmed value by its length. Up to 4 characters gives "***". From 5 to 10
    /// characters it keeps two at each end, so "abcdefgh" becomes "ab***gh". Longer values keep
    /// three at each end, so "abcdefghijkl" becomes "abc***jkl".
    /// </summary>
    internal static string MaskSecret(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var trimmed = value.Trim();
        if (trimmed.Length <= 4)
        {
            return "***";
        }

        if (trimmed.Length <= 10)
        {
            return $"{trimmed[..2]}***{trimmed[^2..]}";
        }

        return $"{trimmed[..3]}***{trimmed[^3..]}";
    }
}
