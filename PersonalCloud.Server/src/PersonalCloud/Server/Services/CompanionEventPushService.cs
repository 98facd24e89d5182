namespace PersonalCloud.Server.Services;

/// <summary>
/// Registered as a hosted service; nothing in the program gives it work, so it only starts and stops.
/// </summary>
public sealed class CompanionEventPushService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
