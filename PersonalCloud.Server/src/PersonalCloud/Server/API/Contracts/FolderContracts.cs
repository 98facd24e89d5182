/*
 * Records holding path-based arguments for folder and file operations; move and delete take
 * arrays, so one request can name several items.
 */
namespace PersonalCloud.Server.API.Contracts;

public sealed record CreateFolderRequest(string ParentPath, string Name);
public sealed record RenameItemRequest(string Path, string NewName);
public sealed record MoveFilesRequest(string[] Paths, string TargetPath);
public sealed record DeleteFilesRequest(string[] Paths);
public sealed record FavoriteFileRequest(string Path, bool? Favorite);
public sealed record FavoriteFileEntry(string LibraryId, string RelativePath, DateTimeOffset FavoritedAtUtc);
