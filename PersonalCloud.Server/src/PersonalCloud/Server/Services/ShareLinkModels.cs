namespace PersonalCloud.Server.Services;

/// <summary>
/// Summary of one share link without exposing protected file paths.
/// </summary>
public sealed record ShareLinkSummary(
    string Id,
    string Name,
    string TargetType,
    string? AlbumId,
    string? LibraryId,
    string? RelativePath,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int? MaxDownloads,
    int DownloadCount,
    bool PasswordProtected,
    DateTimeOffset? RevokedAtUtc
    ,DateTimeOffset? LastDownloadedAtUtc
);

/// <summary>
/// Result returned when a new share link is created.
/// </summary>
public sealed record CreateShareLinkResult(string Token, ShareLinkSummary Share);

/// <summary>
/// Public item shape exposed by a shared album.
/// </summary>
public sealed record PublicShareItem(string Id, string FileName, string ContentType, long Size);

/// <summary>
/// Public payload returned when a share link resolves.
/// </summary>
public sealed record PublicShareView(
    string Id,
    string Name,
    string TargetType,
    DateTimeOffset ExpiresAtUtc,
    int? MaxDownloads,
    int DownloadCount,
    bool PasswordProtected,
    bool Unlocked,
    PublicShareItem[] Items
)
{
    /// <summary>
    /// Every opened item counts as a download, so once the limit is reached no preview can load.
    /// </summary>
    public bool TemporaryPreviewDisabled => MaxDownloads is not null && DownloadCount >= MaxDownloads;
}

/// <summary>
/// Resolved file content for a public share.
/// </summary>
public sealed record SharedContent(string Path, string FileName, string ContentType, long Size);
