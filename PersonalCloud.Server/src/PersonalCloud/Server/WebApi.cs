/*
 * Defines records for paired devices, revocation results and security events, plus a view that
 * hides remote addresses from event details unless they are to be shown. SecurityEventView.From
 * copies an event field by field; without address inclusion it nulls the address, rewrites the
 * detail through RedactSensitiveDetail, and still signals through a fixed hint that a source was
 * recorded.
 */
using System.Text.RegularExpressions;

namespace PersonalCloud.Server;

public sealed record PairedDevice(
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset PairedAtUtc,
    DateTimeOffset LastSeenUtc,
    string LastRemoteAddress,
    DateTimeOffset? RevokedAtUtc,
    string DisplayName);

public sealed record RevokeDevicesResult(int RevokedCount, int ActiveRemainingCount);

public sealed record SecurityEvent(
    string Id,
    DateTimeOffset TimestampUtc,
    string Severity,
    string Type,
    string Title,
    string Detail,
    string DeviceId,
    string RemoteAddress);

public sealed record SecurityEventView(
    string Id,
    DateTimeOffset TimestampUtc,
    string Severity,
    string Type,
    string Title,
    string Detail,
    string DeviceId,
    string RemoteAddress,
    string RemoteAddressHint)
{
    public static SecurityEventView From(SecurityEvent securityEvent, bool includeRemoteAddress)
    {
        var hasRemoteAddress = !string.IsNullOrWhiteSpace(securityEvent.RemoteAddress);
        return new SecurityEventView(
            securityEvent.Id,
            securityEvent.TimestampUtc,
            securityEvent.Severity,
            securityEvent.Type,
            securityEvent.Title,
            includeRemoteAddress ? securityEvent.Detail : RedactSensitiveDetail(securityEvent.Detail, securityEvent.RemoteAddress),
            securityEvent.DeviceId,
            includeRemoteAddress ? securityEvent.RemoteAddress : null!,
            hasRemoteAddress ? "Kaynak kayitli" : null!);
    }

    private static string RedactSensitiveDetail(string detail, string remoteAddress)
    {
        var redacted = detail;
        if (!string.IsNullOrWhiteSpace(remoteAddress))
        {
            // The exact stored address is replaced first, ignoring case, which catches forms the
            // patterns below miss, such as a compressed IPv6 address like ::1.
            redacted = redacted.Replace(remoteAddress.Trim(), "kaynak", StringComparison.OrdinalIgnoreCase);
        }

        redacted = Regex.Replace(redacted, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "kaynak", RegexOptions.CultureInvariant);
        // Three or more colon-joined hex groups are replaced, for example fe80:0:0:1, but this can
        // also rewrite clock times like 12:30:45.
        redacted = Regex.Replace(redacted, @"\b(?:[0-9a-fA-F]{1,4}:){2,}[0-9a-fA-F]{1,4}\b", "kaynak", RegexOptions.CultureInvariant);
        return redacted;
    }
}
