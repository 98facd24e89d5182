/*
 * Immutable records describing server state, where a diagnostics report nests per-area sections
 * alongside recent event summaries and recommendation strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace CloudSelfHost.Server.Models
{
    /// <summary>
    /// As a readonly record struct it is copied by value, and two instances are equal when both
    /// byte counts match.
    /// </summary>
    public readonly record struct DiskUsage(long FreeBytes, long TotalBytes);

    public sealed record DiagnosticsReport(
        DateTimeOffset GeneratedAtUtc,
        string OverallStatus,
        ServerDiagnostics Server,
        SecurityDiagnostics Security,
        RelayDiagnostics Relay,
        StorageDiagnostics Storage,
        IReadOnlyList<DiagnosticEventSummary> RecentEvents,
        IReadOnlyList<string> Recommendations);

    public sealed record ServerDiagnostics(
        string DeviceNamePreview,
        string Runtime,
        string OperatingSystem,
        int LibraryCount);

    /// <summary>
    /// Only flags, lengths, limits and counts are carried, so the key text itself is not part of
    /// this record.
    /// </summary>
    public sealed record SecurityDiagnostics(
        bool ApiKeyConfigured,
        int ApiKeyLength,
        bool ApiKeyLooksWeak,
        bool ApiKeyQueryAllowed,
        int AuthFailureLimit,
        int AuthLockoutMinutes,
        int ActivePairedDeviceCount,
        int RevokedPairedDeviceCount);
}
