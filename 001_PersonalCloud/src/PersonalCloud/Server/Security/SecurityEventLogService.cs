using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Security;

public sealed class SecurityEventLogService
{
    private const int MaxEvents = 200;
    private readonly object _gate = new();
    private List<SecurityEvent> _events = [];
    private string? _loadedPath;

    public IReadOnlyList<SecurityEvent> List(PersonalCloudOptions options, int limit)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            return _events
                .OrderByDescending(item => item.TimestampUtc)
                .Take(Math.Clamp(limit, 1, 100))
                .ToArray();
        }
    }

    public void Append(
        PersonalCloudOptions options,
        string severity,
        string type,
        string title,
        string detail,
        string? deviceId,
        string? remoteAddress)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            _events.Add(new SecurityEvent(
                Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow,
                severity,
                type,
                title,
                detail,
                string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim(),
                string.IsNullOrWhiteSpace(remoteAddress) ? null : remoteAddress.Trim()));
            _events = _events
                .OrderByDescending(item => item.TimestampUtc)
                .Take(MaxEvents)
                .OrderBy(item => item.TimestampUtc)
                .ToList();
            Save(options);
        }
    }

    private void EnsureLoaded(PersonalCloudOptions options)
    {
        var path = ResolveEventStorePath(options);
        if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _loadedPath = path;
        if (!File.Exists(path))
        {
            _events = [];
            return;
        }

        var json = File.ReadAllText(path);
        _events = JsonSerializer.Deserialize<List<SecurityEvent>>(json) ?? [];
    }

    private void Save(PersonalCloudOptions options)
    {
        var path = ResolveEventStorePath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(_events, new JsonSerializerOptions { WriteIndented = true }));
        _loadedPath = path;
    }

    private static string ResolveEventStorePath(PersonalCloudOptions options)
    {
        var root = Path.GetFullPath(options.StorageRoot);
        return Path.Combine(root, ".phonetopc", "security-events.json");
    }
}
