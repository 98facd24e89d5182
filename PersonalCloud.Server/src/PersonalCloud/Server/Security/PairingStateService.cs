/*
 * Tracks paired phones and the pairing ticket shown on the computer. Issuing and checking tickets
 * is left to the injected PairingTokenService; this class only remembers the last ticket it handed
 * out. Paired devices are kept in a JSON file under the storage root and cached in memory. The
 * cache is reloaded when the resolved path changes, and every change rewrites the whole file under
 * the gate lock. Devices are keyed by a case-insensitive device id. Revoking sets a timestamp
 * instead of deleting the record, and IsRevokedClient checks a request's id against those marks.
 * Client values come from headers, with the query string as a fallback.
 */
using Microsoft.AspNetCore.Http;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PersonalCloud.Server.Security;

public sealed class PairingStateService(PairingTokenService pairingTokens)
{
    public const string DeviceRole = "device";
    public const string ComputerRole = "computer";
    private readonly object _gate = new();
    private List<PairedDevice> _devices = [];
    private string? _loadedPath;
    private PairingTicket? _currentTicket;

    /// <summary>
    /// Issues a new pairing ticket (voiding the previous one) through the one ticket store.
    /// </summary>
    public Task<PairingTicket> AddAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Assigning inside the gate means this and CurrentOrCreate's check-then-issue run one
            // at a time, so two callers cannot each replace the other's ticket.
            return Task.FromResult(_currentTicket = pairingTokens.Issue());
        }
    }

    /// <summary>
    /// The ticket shown on screen: the last one handed out here while it is still valid, else a
    /// new one.
    /// </summary>
    public PairingTicket CurrentOrCreate(TimeSpan? lifetime)
    {
        lock (_gate)
        {
            // The remembered ticket is reused only while the token service still accepts its
            // token. lifetime matters only when a new ticket is issued.
            return _currentTicket is not null && pairingTokens.IsValid(_currentTicket.Token, out _)
                ? _currentTicket
                : _currentTicket = pairingTokens.Issue(lifetime);
        }
    }

    /// <summary>
    /// The most recently seen device that is not revoked, or null if there is none. Locking happens
    /// inside List.
    /// </summary>
    public PairedDevice? GetCurrent(PersonalCloudOptions options)
    {
        return List(options)
            .Where(device => device.RevokedAtUtc is null)
            .OrderByDescending(device => device.LastSeenUtc)
            .FirstOrDefault();
    }

    public IReadOnlyList<PairedDevice> List(PersonalCloudOptions options)
    {
        lock (_gate)
        {
            EnsureLoaded(options);
            // Active devices come first, because false sorts before true; each group is ordered by
            // newest LastSeenUtc. The result is an array copy taken under the lock.
            return _devices
                .OrderBy(device => device.RevokedAtUtc is not null)
                .ThenByDescending(device => device.LastSeenUtc)
                .ToArray();
        }
    }

    public PairedDevice Register(
        PersonalCloudOptions options,
        string? deviceId,
        string deviceName,
        string? platform,
        string? remoteAddress)
    {
        // A missing id gets a new random "legacy-" id, so every such call adds a new record
        // instead of updating one.
        var normalizedDeviceId = NormalizeDeviceId(deviceId);
        var now = DateTimeOffset.UtcNow;

        lock (_gate)
        {
            EnsureLoaded(options);
            var existing = _devices.FirstOrDefault(device =>
                string.Equals(device.DeviceId, normalizedDeviceId, StringComparison.OrdinalIgnoreCase));
            // An active device registering again within a minute with the same name, platform and
            // address is returned unchanged. This skips the file write, so calls made on every
            // request rewrite the file at most about once a minute per device.
            if (existing is not null &&
                existing.RevokedAtUtc is null &&
                now - existing.LastSeenUtc < TimeSpan.FromMinutes(1) &&
                string.Equals(existing.DeviceName, deviceName.Trim(), StringComparison.Ordinal) &&
                string.Equals(existing.Platform, string.IsNullOrWhiteSpace(platform) ? "Android" : platform.Trim(), StringComparison.Ordinal) &&
                string.Equals(existing.LastRemoteAddress, remoteAddress, StringComparison.Ordinal))
            {
                return existing;
            }

            // RevokedAtUtc is passed as null, so registering a revoked id makes it active again,
            // while the pairing time and custom display name carry over. A revoked client stays
            // revoked only if IsRevokedClient is checked before RecordSeenFromRequest.
            var device = new PairedDevice(
                normalizedDeviceId,
                deviceName.Trim(),
                string.IsNullOrWhiteSpace(platform) ? "Android" : platform.Trim(),
                existing?.PairedAtUtc ?? now,
                now,
                remoteAddress,
                null,
                existing?.DisplayName);
            Upsert(device);
            Save(options);
            return device;
        }
    }

    /// <summary>
    /// Requests without a client id are ignored. A missing name or platform gets a default, and the
    /// connection's remote address is recorded.
    /// </summary>
    public void RecordSeenFromRequest(HttpRequest request, PersonalCloudOptions options)
    {
        var clientId = GetClientValue(request, "X-PhoneToPC-Client-Id", "clientId");
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return;
        }

        var clientName = GetClientValue(request, "X-PhoneToPC-Client-Name", "clientName");
        var clientPlatform = GetClientValue(request, "X-PhoneToPC-Client-Platform", "clientPlatform");
        Register(
            options,
            clientId,
            string.IsNullOrWhiteSpace(clientName) ? "PhoneToPC Android" : clientName,
            string.IsNullOrWhiteSpace(clientPlatform) ? "Android" : clientPlatform,
            request.HttpContext.Connection.RemoteIpAddress?.ToString());
    }

    /// <summary>
    /// Only an id that carries a revocation mark returns true. Unknown and active ids both return
    /// false.
    /// </summary>
    public bool IsRevokedClient(HttpRequest request, PersonalCloudOptions options, out PairedDevice? revokedDevice)
    {
        revokedDevice = null;
        var deviceId = GetClientValue(request, "X-PhoneToPC-Client-Id", "clientId");
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        lock (_gate)
        {
            EnsureLoaded(options);
            revokedDevice = _devices.FirstOrDefault(device =>
                device.RevokedAtUtc is not null &&
                string.Equals(device.DeviceId, deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
            return revokedDevice is not null;
        }
    }

    /// <summary>
    /// Revoking an already revoked device replaces its earlier timestamp with the current time.
    /// </summary>
    public bool Revoke(PersonalCloudOptions options, string? deviceId, out PairedDevice? revokedDevice)
    {
        revokedDevice = null;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        lock (_gate)
        {
            EnsureLoaded(options);
            var device = _devices.FirstOrDefault(item =>
                string.Equals(item.DeviceId, deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                return false;
            }

            revokedDevice = device with { RevokedAtUtc = DateTimeOffset.UtcNow };
            Upsert(revokedDevice);
            Save(options);
            return true;
        }
    }

    public bool Rename(PersonalCloudOptions options, string? deviceId, string? displayName, out PairedDevice? renamedDevice)
    {
        renamedDevice = null;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        // Runs of whitespace collapse to a single space and the result is cut to 80 characters. A
        // blank name is stored as an empty display name.
        var normalizedDisplayName = NormalizeDeviceName(displayName);
        lock (_gate)
        {
            EnsureLoaded(options);
            var device = _devices.FirstOrDefault(item =>
                string.Equals(item.DeviceId, deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                return false;
            }

            renamedDevice = device with { DisplayName = normalizedDisplayName };
            Upsert(renamedDevice);
            Save(options);
            return true;
        }
    }

    /// <summary>
    /// Devices that are already revoked keep their original timestamps. The excepted id, trimmed
    /// and matched case-insensitively, stays active: three active devices with one excepted gives
    /// the result (2, 1). The file is written even when nothing was revoked.
    /// </summary>
    public RevokeDevicesResult RevokeAll(PersonalCloudOptions options, string? exceptDeviceId)
    {
        var normalizedExceptDeviceId = exceptDeviceId?.Trim();
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            EnsureLoaded(options);
            var revokedCount = 0;
            _devices = _devices.Select(device =>
            {
                if (device.RevokedAtUtc is not null)
                {
                    return device;
                }

                if (!string.IsNullOrWhiteSpace(normalizedExceptDeviceId) &&
                    string.Equals(device.DeviceId, normalizedExceptDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return device;
                }

                revokedCount++;
                return device with { RevokedAtUtc = now };
            }).ToList();
            Save(options);
            var remainingActive = _devices.Count(device => device.RevokedAtUtc is null);
            return new RevokeDevicesResult(revokedCount, remainingActive);
        }
    }

    private void Upsert(PairedDevice device)
    {
        // Removing by id before adding keeps one record per id. The new record goes to the end of
        // the list, which List re-sorts anyway.
        _devices.RemoveAll(existing =>
            string.Equals(existing.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase));
        _devices.Add(device);
    }

    private void EnsureLoaded(PersonalCloudOptions options)
    {
        var path = ResolveDeviceStorePath(options);
        // As with favorites, a new StorageRoot means a different file, so the cached devices are
        // replaced by that file's contents.
        if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _loadedPath = path;
        if (!File.Exists(path))
        {
            _devices = [];
            return;
        }

        var json = File.ReadAllText(path);
        _devices = JsonSerializer.Deserialize<List<PairedDevice>>(json) ?? [];
    }

    private void Save(PersonalCloudOptions options)
    {
        var path = ResolveDeviceStorePath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(_devices, new JsonSerializerOptions { WriteIndented = true }));
        _loadedPath = path;
    }

    private static string ResolveDeviceStorePath(PersonalCloudOptions options)
    {
        var root = Path.GetFullPath(options.StorageRoot);
        return Path.Combine(root, ".phonetopc", "paired-devices.json");
    }

    private static string NormalizeDeviceId(string? deviceId)
    {
        return string.IsNullOrWhiteSpace(deviceId) ? $"legacy-{Guid.NewGuid():N}" : deviceId.Trim();
    }

    private static string NormalizeDeviceName(string? deviceName)
    {
        var normalized = Regex.Replace(deviceName!.Trim(), @"\s+", " ", RegexOptions.CultureInvariant);
        return normalized.Length > 80 ? normalized[..80] : normalized;
    }

    internal static string GetClientValue(HttpRequest request, string headerName, string queryName)
    {
        var headerValue = request.Headers[headerName].ToString();
        // The header wins. A blank header falls back to the query parameter, and when both are
        // missing the result is an empty string.
        return string.IsNullOrWhiteSpace(headerValue) ? request.Query[queryName].ToString() : headerValue;
    }
}
