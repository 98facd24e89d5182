namespace PersonalCloud.Server.Services;

using PersonalCloud.Server.Models;

// The app update published in the "AppUpdate" settings section (appsettings.json or user-settings.json, reloaded on change).
// An update with a TargetDeviceId is offered only to that device.
public sealed class AppUpdateService(IConfiguration configuration)
{
    public const string SectionName = "AppUpdate";

    public Task<AppUpdateInfo> GetForRequestAsync(TransferDeviceIdentity device, CancellationToken cancellationToken)
    {
        var published = configuration.GetSection(SectionName).Get<PublishedAppUpdate>() ?? new PublishedAppUpdate();
        // Device ids are compared case-sensitively. A blank TargetDeviceId offers the update to
        // every device.
        var targetsDevice = string.IsNullOrWhiteSpace(published.TargetDeviceId)
            || string.Equals(published.TargetDeviceId, device.DeviceId, StringComparison.Ordinal);
        // Needs both a version and a download URL. Without them nothing is offered, though the
        // other fields are still returned.
        var isAvailable = targetsDevice && !string.IsNullOrWhiteSpace(published.Version) && !string.IsNullOrWhiteSpace(published.DownloadUrl);

        return Task.FromResult(new AppUpdateInfo(
            isAvailable,
            published.Version,
            isAvailable ? published.DownloadUrl : null,
            published.Sha256,
            null,
            published.SizeBytes,
            published.PublishedAt,
            published.TargetDeviceId ?? device.DeviceId,
            published.PackageReferences,
            published.Message));
    }

    private sealed class PublishedAppUpdate
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public DateTimeOffset? PublishedAt { get; set; }
        public string? TargetDeviceId { get; set; }
        public List<string> PackageReferences { get; set; } = [];
        public string? Message { get; set; }
    }
}
