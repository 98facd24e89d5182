using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Brings the smart-media index up to date when the server starts and then every
/// SmartMediaScanIntervalMinutes, while EnableSmartMediaIndex is on. Files unchanged since the last
/// scan keep their earlier results, so a repeat scan only reads new or changed images.
/// </summary>
public sealed class FileMetadataBackfillService(
    SmartMediaIndexService smartMedia,
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var options = optionsMonitor.CurrentValue;
            if (options.EnableSmartMediaIndex) await smartMedia.ScanAsync(force: false, stoppingToken);
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, options.SmartMediaScanIntervalMinutes)), stoppingToken);
        }
    }
}
