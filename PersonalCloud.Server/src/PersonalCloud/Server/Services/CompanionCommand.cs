/*
 * A plain data record for a command aimed at one device, optionally tied to a notification, whose
 * Status starts as "pending" and which carries optional claimed and completed times plus an error
 * message.
 */
namespace PersonalCloud.Server.Services;

public sealed class CompanionCommand
{
    public string Id { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public string? NotificationId { get; set; }

    public string Type { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string Status { get; set; } = "pending";

    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset? ClaimedAtUtc { get; set; }

    public DateTimeOffset? CompletedAtUtc { get; set; }

    public string? Error { get; set; }
}
