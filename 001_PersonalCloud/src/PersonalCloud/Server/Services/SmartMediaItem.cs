namespace PersonalCloud.Server.Services;

/// <summary>
/// Record equality compares the Tags and PersonIds lists by reference, so items with identical list
/// contents but separate list instances are unequal.
/// </summary>
public sealed record SmartMediaItem(
    string LibraryId,
    string RelativePath,
    string Name,
    long Size,
    DateTimeOffset ModifiedAt,
    DateTimeOffset? CapturedAt,
    int Width,
    int Height,
    double? Latitude,
    double? Longitude,
    string? PlaceLabel,
    string? City,
    string? Country,
    string? CountryCode,
    string? CameraModel,
    List<string> Tags,
    List<string> PersonIds,
    string? OcrPreview,
    string? AnalysisError);
