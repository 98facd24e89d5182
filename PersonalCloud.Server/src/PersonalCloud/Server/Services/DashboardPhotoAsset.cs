namespace PersonalCloud.Server.Services;

/// <summary>
/// One photo of a synced library as the photo routes see it; Id is BackupMetadataService.CreateFileId
/// of its full path.
/// </summary>
public sealed record DashboardPhotoAsset(
    string Id,
    string LibraryId,
    string LibraryName,
    string FileName,
    string RelativeStoragePath,
    string ContentPath,
    string? ThumbnailPath,
    string MimeType,
    long SizeBytes,
    DateTimeOffset? CapturedAt,
    DateTimeOffset ModifiedAt,
    int? Width,
    int? Height,
    bool IsFavorite,
    IReadOnlyList<string> Tags,
    string? Hash);
