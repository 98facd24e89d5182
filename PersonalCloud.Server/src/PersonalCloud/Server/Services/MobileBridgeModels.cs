/*
 * Records carried by the mobile bridge: pull and claim requests from a device, file content and
 * chunk descriptions, device and command summaries, and a completion result. MobileBridgeCommand
 * is the one mutable type; its properties are set in place as a command moves on.
 */
namespace PersonalCloud.Server.Services;

public sealed record MobilePullRequest(string DeviceId, string ItemId);
public sealed record MobileBridgeContent(string Path, string FileName, string ContentType, long Size, string Sha256);
/// <summary>
/// Offset and TotalSize place these bytes within the whole file, and IsLast marks the chunk that
/// ends it.
/// </summary>
public sealed record MobileBridgeChunk(byte[] Bytes, long Offset, long TotalSize, string Sha256, bool IsLast);
/// <summary>
/// Limit is optional; a null value leaves the count of claimed commands unset.
/// </summary>
public sealed record MobileClaimRequest(string DeviceId, int? Limit);
public sealed record MobileCommandCompletion(bool Success, string? Error);

public sealed record MobileDeviceSummary(
    string DeviceId,
    string DeviceName,
    string Platform,
    int? BatteryPercent,
    bool IsCharging,
    long? AvailableBytes,
    DateTimeOffset LastSeenAtUtc,
    int ItemCount,
    long? TotalBytes,
    string? NetworkType,
    string? AppVersion);

public sealed record MobileBridgeCommandSummary(
    string Id,
    string DeviceId,
    string Type,
    string? ItemId,
    string FileName,
    string ContentType,
    long Size,
    string? Sha256,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string? Error,
    long TransferredBytes,
    bool HasDownload);

/// <summary>
/// A push-to-phone or pull-from-phone command, stored in the bridge index and changed in place.
/// </summary>
public sealed class MobileBridgeCommand
{
    /// <summary>
    /// Empty-string defaults keep the required text properties non-null before they are filled in.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? ItemId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    /// <summary>
    /// New commands start as "pending".
    /// </summary>
    public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? StartedAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Set only when the command's content is stored on the server side; null otherwise.
    /// </summary>
    public string? StoredRelativePath { get; set; }
    public string? Sha256 { get; set; }
    public long TransferredBytes { get; set; }
}
