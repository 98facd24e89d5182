/*
 * Immutable value record pairing library options with one file's path, name, content type and
 * size.
 */
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

internal sealed record ResolvedSharedFile(
    SyncLibraryOptions Library,
    string Path,
    string FileName,
    string ContentType,
    long Size);
