/*
 * Immutable records hold a family album summary with its items and member access, and the request
 * shapes for creating albums, adding items, setting access and creating share links.
 */
namespace PersonalCloud.Server.Services;

public sealed record FamilyAlbumSummary(
    string Id,
    string Name,
    string Description,
    string OwnerMemberId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    FamilyAlbumItem[] Items,
    FamilyAlbumAccess[] MemberAccess);

public sealed record CreateFamilyAlbumRequest(
    string Name,
    string Description,
    string OwnerMemberId);

public sealed record AddFamilyAlbumItemRequest(
    string LibraryId,
    string RelativePath);

public sealed record SetFamilyAlbumAccessRequest(
    string MemberId,
    string AccessLevel);

/// <summary>
/// AlbumId, Password and MaxDownloads are nullable and may be omitted; ExpiresInHours is a plain
/// int with no range checked here.
/// </summary>
public sealed record CreateShareLinkRequest(
    string Name,
    string LibraryId,
    string RelativePath,
    string? AlbumId,
    int ExpiresInHours,
    string? Password,
    int? MaxDownloads);
