/*
 * Keeps a rolling log of security events in a JSON file under the storage root, capped at the 200
 * newest entries. Record turns a request outcome into detail text and RecordServer does the same
 * without a request. Both hand off to Append, which adds the event, trims the list and rewrites
 * the file under the gate lock. Options are read again from configuration on every record, and the
 * cached list is reloaded when the resolved file path changes. The static RecordServer reaches the
 * instance through a field set by the constructor, so it returns without logging until an instance
 * exists, and the last instance built is the one it uses.
 */
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Security;

public sealed class SecurityEventLogService
{
    private const int MaxEvents = 200;
    // The instance DI created, so the static RecordServer writes to the same log.
    private static SecurityEventLogService? _instance;
    private readonly object _gate = new();
    private readonly IConfiguration _configuration;
    private List<SecurityEvent> _events = [];
    private string? _loadedPath;

    public SecurityEventLogService(IConfiguration configuration)
    {
        _configuration = configuration;
        _instance = this;
    }

    /// <summary>
    /// Logs an event raised by a route that has no request-scoped log at hand.
    /// </summary>
    public static void RecordServer(
        string type,
        object metadata,
        string description,
        string? clientIp = null,
        string? deviceId = null,
        string? userAgent = null,
        string? deviceName = null)
    {
        var log = _instance;
        if (log is null)
        {
            return;
        }

        // Metadata is written as JSON after the description. User agent and device name go through
        // SanitizeDetail, while the description and metadata are used as given. Severity here is
        // always "info", and type serves as both kind and title.
        var detail = description + " " + JsonSerializer.Serialize(metadata);
        if (!string.IsNullOrWhiteSpace(userAgent)) detail += " userAgent=" + SanitizeDetail(userAgent);
        if (!string.IsNullOrWhiteSpace(deviceName)) detail += " deviceName=" + SanitizeDetail(deviceName);
        log.Append(log.CurrentOptions(), "info", type, type, detail, deviceId, clientIp);
    }

    /// <summary>
    /// Logs the outcome of a request; a failed outcome is a warning.
    /// </summary>
    public void Record(
        string type,
        string outcome,
        int status,
        string? targetType = null,
        string? targetId = null,
        HttpContext? context = null,
        object? metadata = null)
    {
        // For example "outcome=denied status=403 target=device:abc". Any outcome other than
        // "success", in any letter case, is logged as a warning. The client id comes only from the
        // header, never from the query string.
        var detail = $"outcome={outcome} status={status}";
        if (!string.IsNullOrWhiteSpace(targetType)) detail += $" target={targetType}:{targetId}";
        if (metadata is not null) detail += " " + JsonSerializer.Serialize(metadata);
        Append(
            CurrentOptions(),
            string.Equals(outcome, "success", StringComparison.OrdinalIgnoreCase) ? "info" : "warning",
            type,
            type,
            detail,
            context?.Request.Headers["X-PhoneToPC-Client-Id"].ToString(),
            context?.Connection.RemoteIpAddress?.ToString());
    }

    /// <summary>
    /// Control characters become spaces and the text is cut to 120 characters, so a client-given
    /// value cannot break up or flood a log line.
    /// </summary>
    public static string SanitizeDetail(string? value)
    {
        // Null becomes an empty string. Trimming after the replacement removes control characters
        // that were at either end.
        var cleaned = new string((value ?? string.Empty).Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        return cleaned.Length <= 120 ? cleaned : cleaned[..120];
    }

    public IReadOnlyList<SecurityEvent> List(PersonalCloudOptions options, int limit)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            // limit is clamped to the range 1 to 100, so 0 returns one event and 500 returns 100,
            // newest first.
            return _events
                .OrderByDescending(item => item.TimestampUtc)
                .Take(Math.Clamp(limit, 1, 100))
                .ToArray();
        }
    }

    public void Append(
        PersonalCloudOptions options,
        string severity,
        string kind,
        string title,
        string message,
        string? clientId,
        string? remoteAddress)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            _events.Add(new SecurityEvent(
                Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow,
                severity,
                kind,
                title,
                message,
                string.IsNullOrWhiteSpace(clientId) ? null : clientId.Trim(),
                string.IsNullOrWhiteSpace(remoteAddress) ? null : remoteAddress.Trim()));
            // Sorting newest first and taking 200 drops the oldest events, so a 201st event pushes
            // out the earliest one. Sorting back to oldest first keeps the file in time order.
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

    /// <summary>
    /// Reading the section each time picks up configuration changes such as a new StorageRoot. A
    /// missing section yields default options.
    /// </summary>
    private PersonalCloudOptions CurrentOptions() =>
        _configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();

    private static string ResolveEventStorePath(PersonalCloudOptions options)
    {
        var root = Path.GetFullPath(options.StorageRoot);
        return Path.Combine(root, ".phonetopc", "security-events.json");
    }
}
