/*
 * Immutable records carrying diagnostic snapshots of relay connectivity, storage use with upload
 * limits, and recorded events; they hold data only, with no behaviour or shared state.
 */
namespace PersonalCloud.Server.Models;

/// <summary>
/// The three timestamps are nullable, so a time that is absent can be represented instead of a
/// default date.
/// </summary>
public sealed record RelayDiagnostics(
    bool Enabled,
    string RelayHost,
    string DeviceIdPreview,
    int HeartbeatSeconds,
    string Status,
    string HeartbeatStatus,
    string TunnelStatus,
    DateTimeOffset? LastHeartbeatSuccessUtc,
    DateTimeOffset? LastTunnelConnectedUtc,
    DateTimeOffset? LastTunnelDisconnectedUtc,
    bool HasLastError);

/// <summary>
/// Byte sizes use long because totals can pass the int limit of about 2.1 GB.
/// </summary>
public sealed record StorageDiagnostics(
    long TotalBytes,
    IReadOnlyList<LibraryStorageSummary> Libraries,
    int MaxUploadFilesPerRequest,
    long MaxUploadFileBytes,
    long MaxUploadRequestBytes,
    long MinFreeDiskBytes,
    IReadOnlyList<string> BlockedUploadExtensions,
    bool SupportsDuplicateSkip,
    string DuplicateSkipMode,
    long TrashBytes,
    int TrashCount,
    long ThumbnailCacheBytes,
    long ThumbnailCacheFileCount);

/// <summary>
/// Severity and Type are plain strings, not enums, so any value can be stored.
/// </summary>
public sealed record DiagnosticEventSummary(
    DateTimeOffset TimestampUtc,
    string Severity,
    string Type,
    string Title);
