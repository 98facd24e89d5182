/*
 * Defines the data shapes for family sharing. Immutable records serve as request bodies, summaries
 * and album entries, while mutable classes make up one SharingDocument that holds the lists of
 * members, albums and share links. FamilyAlbum embeds FamilyAlbumItem and FamilyAlbumAccess
 * records directly. ShareLink keeps its token hash and password salt and hash as internal
 * properties marked JsonInclude, so System.Text.Json still reads and writes them even though they
 * are not public.
 */
using System.Text.Json.Serialization;

namespace PersonalCloud.Server.Services;

public sealed record FamilyMemberSummary(
    string Id,
    string Name,
    string Role,
    bool CanUpload,
    bool CanDelete,
    bool Active,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// CanUpload and CanDelete are nullable here, unlike in the update request, so a create call may
/// leave them unset, while an update must send every field.
/// </summary>
public sealed record CreateFamilyMemberRequest(string Name, string Role, bool? CanUpload, bool? CanDelete);

public sealed record UpdateFamilyMemberRequest(string Name, string Role, bool CanUpload, bool CanDelete, bool Active);

public sealed record FamilyAlbumItem(
    string Id,
    string LibraryId,
    string RelativePath,
    string FileName,
    string ContentType,
    long Size,
    DateTimeOffset AddedAtUtc);

public sealed record FamilyAlbumAccess(string MemberId, string AccessLevel);

public sealed class SharingDocument
{
    public List<FamilyMember> Members { get; set; } = [];
    public List<FamilyAlbum> Albums { get; set; } = [];
    public List<ShareLink> Shares { get; set; } = [];
}

public sealed class FamilyMember
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new member defaults to the "viewer" role and to Active being true.
    /// </summary>
    public string Role { get; set; } = "viewer";
    public bool CanUpload { get; set; }
    public bool CanDelete { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAtUtc { get; set; }
}

public sealed class FamilyAlbum
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Unless set otherwise, an album's owner is the literal member id "owner".
    /// </summary>
    public string OwnerMemberId { get; set; } = "owner";
    public List<FamilyAlbumItem> Items { get; set; } = [];
    public List<FamilyAlbumAccess> MemberAccess { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed class ShareLink
{
    public string Id { get; set; } = string.Empty;

    [JsonInclude]
    internal string TokenHash { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public string TargetType { get; set; } = "file";
    public string? AlbumId { get; set; }
    public string? LibraryId { get; set; }
    public string? RelativePath { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// MaxDownloads may be null, while DownloadCount starts at zero.
    /// </summary>
    public int? MaxDownloads { get; set; }
    public int DownloadCount { get; set; }

    [JsonInclude]
    internal string? PasswordSalt { get; set; }

    [JsonInclude]
    internal string? PasswordHash { get; set; }

    /// <summary>
    /// RevokedAtUtc and LastDownloadedAtUtc stay null until assigned.
    /// </summary>
    public DateTimeOffset? RevokedAtUtc { get; set; }
    public DateTimeOffset? LastDownloadedAtUtc { get; set; }
}
