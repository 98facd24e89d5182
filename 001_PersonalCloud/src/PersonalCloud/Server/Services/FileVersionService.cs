using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Describes one stored copy of a file; StoredRelativePath locates the saved bytes, apart from the
/// library path.
/// </summary>
public sealed record FileVersionEntry(
    string Id,
    string LibraryId,
    string RelativePath,
    string FileName,
    long Size,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    string Reason,
    string StoredRelativePath);

/// <summary>
/// ArchivedCurrentVersion is null when no current file was archived before the restore.
/// </summary>
public sealed record FileVersionRestoreResult(
    FileVersionEntry RestoredVersion,
    FileVersionEntry? ArchivedCurrentVersion,
    DateTimeOffset RestoredAtUtc);
