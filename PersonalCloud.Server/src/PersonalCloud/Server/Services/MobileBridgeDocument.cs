/*
 * Data shapes for a mobile bridge: a document holding device inventories and commands, an
 * inventory update record, and a per-device inventory record that adds a last-seen timestamp.
 */
namespace PersonalCloud.Server.Services;

public sealed class MobileBridgeDocument
{
    /// <summary>
    /// Both lists start empty, so a newly created document has no null collections.
    /// </summary>
    public List<MobileDeviceInventory> Devices { get; set; } = [];
    public List<MobileBridgeCommand> Commands { get; set; } = [];
}

public sealed record MobileInventoryUpdate(
    string DeviceId,
    string DeviceName,
    string Platform,
    int? BatteryPercent,
    bool IsCharging,
    long? AvailableBytes,
    List<MobileInventoryItem> Items,
    long? TotalBytes = null,
    string? NetworkType = null,
    string? AppVersion = null);

public sealed record MobileInventoryItem(
    string Id,
    string Name,
    string RelativePath,
    string ContentType,
    long Size,
    DateTimeOffset ModifiedAtUtc,
    string Kind);

/// <summary>
/// Has the same fields as the update plus LastSeenAtUtc; the trailing optional values default to
/// null when omitted.
/// </summary>
public sealed record MobileDeviceInventory(
    string DeviceId,
    string DeviceName,
    string Platform,
    int? BatteryPercent,
    bool IsCharging,
    long? AvailableBytes,
    DateTimeOffset LastSeenAtUtc,
    List<MobileInventoryItem> Items,
    long? TotalBytes = null,
    string? NetworkType = null,
    string? AppVersion = null);
