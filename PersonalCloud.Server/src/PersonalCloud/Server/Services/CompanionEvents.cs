/*
 * Immutable records for a companion device's traffic: a batch of one device's notifications with
 * an optional clipboard item, plus request shapes for clipboard pushes, replies, claims limited by
 * count, and completion reports.
 */
namespace PersonalCloud.Server.Services;

public sealed record CompanionNotificationInput(
    string Id,
    string PackageName,
    string AppName,
    string Title,
    string Text,
    DateTimeOffset PostedAtUtc,
    bool CanReply);

public sealed record CompanionClipboardInput(
    string Text,
    string ContentType,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Clipboard is nullable, so a batch can carry notifications alone.
/// </summary>
public sealed record CompanionEventBatch(
    string DeviceId,
    List<CompanionNotificationInput> Notifications,
    CompanionClipboardInput? Clipboard);

public sealed record CompanionClipboardRequest(string Text, string ContentType);
public sealed record CompanionReplyRequest(string Text);

public sealed record CompanionClaimRequest(string DeviceId, int Limit);
public sealed record CompanionCompleteRequest(bool Success, string? Error);

public sealed record CompanionClipboardEntry(
    string Id,
    string DeviceId,
    string Source,
    string Text,
    string ContentType,
    DateTimeOffset CreatedAtUtc);
