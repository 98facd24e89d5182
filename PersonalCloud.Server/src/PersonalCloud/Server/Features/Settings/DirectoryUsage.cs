/*
 * Immutable value pair of a byte total and a file count.
 */
namespace PersonalCloud.Server.Features.Settings;

public readonly record struct DirectoryUsage(long Bytes, long FileCount);
