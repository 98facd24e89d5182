namespace PersonalCloud.Server.Services;

public sealed record MobilePullRequest(string DeviceId, string ItemId);
public sealed record MobileBridgeContent(string Path, string FileName, string ContentType, long Size, string Sha256);
/// <summary>
/// One slice of a file starting at Offset within TotalSize; IsLast marks the final slice and Sha256
/// carries the whole-file hash.
/// </summary>
public sealed record MobileBridgeChunk(byte[] Bytes, long Offset, long TotalSize, string Sha256, bool IsLast);
