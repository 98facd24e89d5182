/*
 * Immutable records group storage figures: a broad summary of disk space, upload limits, trash and
 * thumbnail cache, a narrower upload-limits view, and a cleanup outcome of deleted count and freed
 * bytes.
 */
namespace PersonalCloud.Server.Features.Settings;

public sealed record StorageSummary(
	string StorageRoot,
	long TotalBytes,
	IReadOnlyList<LibraryStorageSummary> Libraries,
	long DiskFreeBytes,
	long DiskTotalBytes,
	int MaxUploadFilesPerRequest,
	long MaxUploadFileBytes,
	long MaxUploadRequestBytes,
	long MinFreeDiskBytes,
	IReadOnlyList<string> BlockedUploadExtensions,
	bool SupportsDuplicateSkip,
	string DuplicateSkipMode,
	long TrashBytes,
	int TrashCount,
	int TrashRetentionDays,
	long ThumbnailCacheBytes,
	long ThumbnailCacheFileCount,
	DateTimeOffset GeneratedAtUtc);

/// <summary>
/// Repeats the upload-limit fields of StorageSummary but lists its libraries with a separate
/// per-library type.
/// </summary>
public sealed record UploadPolicySummary(
	IReadOnlyList<UploadPolicyLibrarySummary> Libraries,
	int MaxUploadFilesPerRequest,
	long MaxUploadFileBytes,
	long MaxUploadRequestBytes,
	IReadOnlyList<string> BlockedUploadExtensions,
	bool SupportsDuplicateSkip,
	string DuplicateSkipMode,
	DateTimeOffset GeneratedAtUtc);

public sealed record StorageCleanupResult(
	int DeletedCount,
	long FreedBytes);
