namespace PersonalCloud.Services;

/// <summary>
/// Bytes and FileCount are totals for one library, paired with its allowed upload extensions.
/// </summary>
public sealed record LibraryStorageSummary(
    string Id,
    string Name,
    long Bytes,
    long FileCount,
    IReadOnlyList<string> AllowedUploadExtensions);

public sealed record UploadPolicyLibrarySummary(
    string Id,
    string Name,
    IReadOnlyList<string> AllowedUploadExtensions);
