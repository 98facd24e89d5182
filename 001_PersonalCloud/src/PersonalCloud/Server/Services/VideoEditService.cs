using PersonalCloud.Server.Options;
using Microsoft.Extensions.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Input for a video edit job. StartSeconds defaults to the beginning and a null EndSeconds leaves
/// the end open, so a request with only Path keeps the whole clip.
/// </summary>
public sealed record VideoEditRequest(
    string Path,
    double StartSeconds = 0,
    double? EndSeconds = null,
    bool Mute = false,
    int RotateDegrees = 0,
    string Quality = "balanced",
    string? OutputName = null);

/// <summary>
/// Read-only snapshot of a job; Error is null unless the job recorded a failure.
/// </summary>
public sealed record VideoEditJobSummary(
    string Id,
    string LibraryId,
    string SourcePath,
    string OutputPath,
    string Status,
    int Progress,
    string? Error,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record VideoEditorCapabilities(
    bool Available,
    string Engine,
    string Message);

public sealed class VideoEditorUnavailableException(string message) : Exception(message);

/// <summary>
/// Mutable job state. Status starts as "queued" and Progress as 0; OutputPath stays null until a
/// value is assigned, while the summary record requires a non-null output path.
/// </summary>
public sealed class VideoEditJob
{
    public string Id { get; set; } = string.Empty;
    public string LibraryId { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string OutputName { get; set; } = string.Empty;
    public string Quality { get; set; } = "balanced";
    public string Status { get; set; } = "queued";
    public double StartSeconds { get; set; }
    public double? EndSeconds { get; set; }
    public bool Mute { get; set; }
    public int RotateDegrees { get; set; }
    public int Progress { get; set; }
    public string? Error { get; set; }
    public string? OutputPath { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
