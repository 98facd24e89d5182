/*
 * ExecuteAsync keeps the running tunnel task, its cancellation source and the settings it was
 * started with as locals, and the local StopTunnelAsync cancels, awaits and clears them. Each pass
 * reads the options, stops or starts the tunnel, sends a heartbeat, sends the outbox only after an
 * accepted beat, then waits. Wake and WaitAsync share one semaphore, so an options change cuts the
 * current wait short.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// The outbound relay agent. While the relay is enabled it sends a heartbeat every
/// HeartbeatSeconds and keeps the tunnel open, reopening it on the next beat after it drops or
/// when the relay settings change; each outcome goes to RelayAgentState. A disabled relay is
/// recorded as disabled. A settings change wakes the loop at once.
/// </summary>
public sealed class RelayAgentWorker(
    IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor,
    RelayHeartbeatClient heartbeatClient,
    RelayTunnelClient tunnelClient,
    RelayAgentState state,
    ILogger<RelayAgentWorker> logger) : BackgroundService
{
    /// <summary>
    /// The wait used while the relay is disabled or its settings fail validation. A settings change
    /// ends it early through Wake.
    /// </summary>
    private static readonly TimeSpan DisabledPollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Starts at zero, so waits block until released. A maximum of one folds several settings
    /// changes that arrive during one pass into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disposing the registration when ExecuteAsync returns stops further change callbacks from
        // releasing the semaphore.
        using var changeRegistration = relayOptionsMonitor.OnChange(_ => Wake());
        Task? tunnel = null;
        CancellationTokenSource? tunnelCancellation = null;
        // The fingerprint of the settings the current tunnel was opened with, compared on every
        // pass to decide whether to reopen it.
        string? tunnelSettings = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                RemoteRelayOptions relay;
                try
                {
                    // With options validation registered, reading CurrentValue throws
                    // OptionsValidationException rather than returning invalid settings.
                    relay = relayOptionsMonitor.CurrentValue;
                }
                catch (OptionsValidationException exception)
                {
                    // Settings changed while running are validated on read; invalid ones leave
                    // the agent idle until they are corrected.
                    await StopTunnelAsync();
                    state.UpdateHeartbeatFailure(exception.Message);
                    await WaitAsync(DisabledPollInterval, stoppingToken);
                    continue;
                }

                if (!relay.Enabled)
                {
                    await StopTunnelAsync();
                    state.UpdateDisabled();
                    await WaitAsync(DisabledPollInterval, stoppingToken);
                    continue;
                }

                // Only the URL, agent key and device id decide whether the tunnel is reopened. For
                // example, "a", "b" and "c" give "a\nb\nc". A change to HeartbeatSeconds alone
                // keeps the tunnel and only alters the wait.
                var settings = string.Join('\n', relay.RelayUrl, relay.AgentKey, relay.DeviceId);
                // A tunnel that has ended, or that was opened with other settings, is stopped
                // here, so the block below opens a fresh one on this same pass.
                if (tunnel is not null && (tunnel.IsCompleted || settings != tunnelSettings))
                {
                    await StopTunnelAsync();
                }

                if (tunnel is null)
                {
                    // Linked to the host's token, so either host shutdown or StopTunnelAsync
                    // cancels this tunnel alone.
                    tunnelCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    tunnelSettings = settings;
                    // Not awaited: the tunnel runs alongside the loop until it ends or is
                    // cancelled.
                    tunnel = tunnelClient.RunAsync(relay, tunnelCancellation.Token);
                }

                // Set only after the relay accepts the heartbeat. A failed beat skips the outbox
                // until a later pass.
                var beatAccepted = false;
                try
                {
                    // Uses the host token, not the tunnel's, so reopening the tunnel does not cut
                    // a beat short.
                    await heartbeatClient.SendAsync(relay, stoppingToken);
                    state.UpdateHeartbeatSuccess();
                    beatAccepted = true;
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or UriFormatException
                    || (exception is TaskCanceledException && !stoppingToken.IsCancellationRequested))
                {
                    logger.LogWarning("Relay heartbeat failed: {Message}", exception.Message);
                    state.UpdateHeartbeatFailure(exception.Message);
                }

                try
                {
                    if (beatAccepted)
                    {
                        await heartbeatClient.SendOutboxAsync(relay, stoppingToken);
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or IOException or JsonException
                    || (exception is TaskCanceledException && !stoppingToken.IsCancellationRequested))
                {
                    // Items stay in the outbox and go with a later beat.
                    logger.LogWarning("Relay outbox not delivered: {Message}", exception.Message);
                }

                // At least one second between passes. HeartbeatSeconds of 0 or below gives 1
                // second, and 15 gives 15. A settings change can end the wait sooner.
                await WaitAsync(TimeSpan.FromSeconds(Math.Max(1, relay.HeartbeatSeconds)), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit from the loop, including shutdown, so the tunnel is never left
            // running after the worker stops.
            await StopTunnelAsync();
        }

        async Task StopTunnelAsync()
        {
            if (tunnel is null)
            {
                return;
            }

            // Cancel first, then await, so the tunnel has finished before its source is disposed.
            tunnelCancellation!.Cancel();
            try
            {
                await tunnel;
            }
            catch (OperationCanceledException)
            {
            }

            // Clearing both locals makes the next pass start a new tunnel and makes a repeated
            // call return at once.
            tunnelCancellation.Dispose();
            tunnel = null;
            tunnelCancellation = null;
        }
    }

    private void Wake()
    {
        try
        {
            // When the count is already one, Release throws SemaphoreFullException. That is
            // ignored because a wake-up is already pending.
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Returns true when woken and false when the delay runs out; the loop carries on either way.
    /// Host cancellation throws OperationCanceledException, which the catch in ExecuteAsync
    /// swallows.
    /// </summary>
    private Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _wake.WaitAsync(delay, cancellationToken);
}
