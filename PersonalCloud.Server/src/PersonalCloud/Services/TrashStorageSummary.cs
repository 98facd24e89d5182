namespace PersonalCloud.Services;

/// <summary>
/// Count and Bytes summarize the whole trash across all entries.
/// </summary>
public sealed record TrashStorageSummary(int Count, long Bytes);
