/*
 * Immutable record describing one file or folder entry.
 */
namespace PersonalCloud.Server.Models;

public sealed record FileSystemItemDto(
    string Name,
    string RelativePath,
    bool IsDirectory,
    long? Size,
    DateTime LastModifiedUtc,
    bool IsFavorite);
