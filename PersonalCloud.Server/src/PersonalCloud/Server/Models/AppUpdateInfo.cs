namespace PersonalCloud.Server.Models;

/// <summary>
/// Serialised through AppJsonSerializerContext with web defaults, which gives camelCase property
/// names.
/// </summary>
public sealed record AppUpdateInfo(
    bool IsAvailable,
    string? Version,
    string? DownloadUrl,
    string? Sha256,
    string? LocalApkSha256,
    long SizeBytes,
    DateTimeOffset? PublishedAt,
    string? TargetDeviceId,
    IReadOnlyList<string> PackageReferences,
    string? Message);
