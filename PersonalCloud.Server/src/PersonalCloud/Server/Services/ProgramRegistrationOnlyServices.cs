namespace PersonalCloud.Server.Services;

// Services that Program.cs only registers: nothing calls a member of them, so each holds only what its registration needs.
public sealed class MediaMetadataService;

public sealed class UserSettingsService;

public sealed class MetadataPatchService;

public sealed class PhotoHandoffService;

public sealed class PasskeyService;

public sealed class VideoEditingSessionService;

public sealed class BackupJobService;

public sealed class RestoreJobService;

// Also the log category of the relay redirect routes.
public sealed class AblyRelayService;

public sealed class AblyRealtimeClientManager;

public sealed class SubtitleCleanupService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

// The update services keep nothing of their own (the APK lives under wwwroot, the update in settings), so there is
// nothing to clean up.
public sealed class AppUpdateCleanupService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
