/*
 * Defines the data shapes for smart media: a mutable stored index holding image items and face
 * groups, plus immutable records for scan status, snapshots, search results, people, auto albums
 * and two request bodies. The stored item carries fields that SmartMediaItem lacks, namely
 * FullPath, PlaceDistanceKm, FaceEmbeddings and IndexedAt. It also stores OcrText where
 * SmartMediaItem has OcrPreview.
 */
namespace PersonalCloud.Server.Services;

/// <summary>
/// Record equality compares the Tags and PersonIds lists by reference, not by their contents.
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

/// <summary>The smart-media index as stored in <c>.phonetopc/smart-media/index.json</c>.</summary>
public sealed class SmartMediaIndexDocument
{
    /// <summary>
    /// Both lists start empty, so a new document can be filled without null checks.
    /// </summary>
    public List<SmartMediaIndexItem> Items { get; set; } = [];
    public List<SmartPersonIndex> People { get; set; } = [];
    public DateTimeOffset? LastScanAt { get; set; }
}

/// <summary>One indexed image with everything the scan learnt about it.</summary>
public sealed record SmartMediaIndexItem
{
    /// <summary>
    /// Strings default to empty instead of null, unlike the nullable strings on SmartMediaItem.
    /// </summary>
    public string LibraryId { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public DateTimeOffset? CapturedAt { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? PlaceDistanceKm { get; set; }
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string PlaceLabel { get; set; } = string.Empty;
    public string CameraModel { get; set; } = string.Empty;
    public string OcrText { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    public List<string> PersonIds { get; set; } = [];
    /// <summary>
    /// Holds one vector per face. It lives only in the stored index and is not exposed on
    /// SmartMediaItem.
    /// </summary>
    public List<float[]> FaceEmbeddings { get; set; } = [];
    public DateTimeOffset? IndexedAt { get; set; }
    public string? AnalysisError { get; set; }
}

/// <summary>
/// Processed and Total report progress. For example, 40 of 120 images done gives Processed 40 and
/// Total 120.
/// </summary>
public sealed record SmartMediaScanStatus(
    string State,
    int Processed,
    int Total,
    string? CurrentFile,
    DateTimeOffset? LastCompletedAt,
    string? Error);

/// <summary>
/// ItemCount is a separate field, so nothing in this type makes it equal Items.Length.
/// </summary>
public sealed record SmartMediaSnapshot(
    SmartMediaScanStatus Status,
    int ItemCount,
    DateTimeOffset? LastScanAt,
    SmartPerson[] People,
    SmartMediaItem[] Items,
    SmartAutoAlbum[] Albums);

public sealed record SmartMediaSearchResult(string Query, int Count, SmartMediaItem[] Items);

/// <summary>
/// Cover is nullable, so a person can be returned without a cover item.
/// </summary>
public sealed record SmartPerson(string Id, string Name, int PhotoCount, SmartMediaItem? Cover);

/// <summary>A face group as stored: its id, its name and the mean of its face embeddings.</summary>
public sealed record SmartPersonIndex(string Id, string Name, float[] Centroid);

public sealed record SmartAutoAlbum(string Id, string Title, string Kind, int ItemCount);

public sealed record RenameSmartPersonRequest(string Name);

public sealed record SetSmartPlaceLabelRequest(string LibraryId, string Path, string Label);
