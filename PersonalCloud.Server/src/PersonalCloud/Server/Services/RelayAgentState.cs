namespace PersonalCloud.Server.Services;

/// <summary>
/// Stores background status for the outbound relay agent.
/// </summary>
public sealed class RelayAgentState
{
    /// <summary>
    /// Every read and write of the fields below happens under this lock, so a snapshot never mixes
    /// values from two updates.
    /// </summary>
    private readonly object _lock = new();
    private string _status = "disabled";
    private string? _lastError;
    private string _heartbeatStatus = "disabled";
    private string? _lastHeartbeatError;
    private DateTimeOffset? _lastHeartbeatSuccessUtc;
    private string _tunnelStatus = "disabled";
    private string? _lastTunnelError;
    private DateTimeOffset? _lastTunnelConnectedUtc;
    private DateTimeOffset? _lastTunnelDisconnectedUtc;

    /// <summary>
    /// Returns a snapshot of the current relay status.
    /// </summary>
    /// <returns>The latest relay status snapshot.</returns>
    public RelayAgentSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            return new RelayAgentSnapshot(
                _status,
                _lastError,
                new RelayHeartbeatSnapshot(
                    _heartbeatStatus,
                    _lastHeartbeatError,
                    _lastHeartbeatSuccessUtc),
                new RelayTunnelSnapshot(
                    _tunnelStatus,
                    _lastTunnelError,
                    _lastTunnelConnectedUtc,
                    _lastTunnelDisconnectedUtc));
        }
    }

    /// <summary>
    /// Returns the current relay snapshot as an object.
    /// </summary>
    /// <returns>The latest relay status snapshot.</returns>
    public object Snapshot() => GetSnapshot();

    /// <summary>
    /// Marks the most recent heartbeat attempt as successful.
    /// </summary>
    public void UpdateHeartbeatSuccess()
    {
        lock (_lock)
        {
            _heartbeatStatus = "connected";
            _lastHeartbeatError = null;
            _lastHeartbeatSuccessUtc = DateTimeOffset.UtcNow;
            // The overall status must be recomputed after each component change while still
            // holding the lock.
            RefreshOverallStatus();
        }
    }

    /// <summary>
    /// Records one relay heartbeat failure message.
    /// </summary>
    /// <param name="message">The failure description.</param>
    public void UpdateHeartbeatFailure(string message)
    {
        lock (_lock)
        {
            _heartbeatStatus = "error";
            _lastHeartbeatError = message;
            // The last success time is kept on failure, so a snapshot still shows when the
            // heartbeat last worked.
            RefreshOverallStatus();
        }
    }

    /// <summary>
    /// Marks the outbound tunnel as connected.
    /// </summary>
    public void UpdateTunnelConnected()
    {
        lock (_lock)
        {
            _tunnelStatus = "connected";
            _lastTunnelError = null;
            _lastTunnelConnectedUtc = DateTimeOffset.UtcNow;
            RefreshOverallStatus();
        }
    }

    /// <summary>
    /// Records one outbound tunnel failure message.
    /// </summary>
    /// <param name="message">The failure description.</param>
    public void UpdateTunnelFailure(string message)
    {
        lock (_lock)
        {
            _tunnelStatus = "error";
            _lastTunnelError = message;
            // A failure also counts as a disconnect, stamping the disconnect time just as an
            // orderly disconnect does.
            _lastTunnelDisconnectedUtc = DateTimeOffset.UtcNow;
            RefreshOverallStatus();
        }
    }

    /// <summary>
    /// Records that the outbound tunnel is currently disconnected.
    /// </summary>
    /// <param name="message">The disconnection description.</param>
    public void UpdateTunnelDisconnected(string message)
    {
        lock (_lock)
        {
            _tunnelStatus = "disconnected";
            _lastTunnelError = message;
            _lastTunnelDisconnectedUtc = DateTimeOffset.UtcNow;
            RefreshOverallStatus();
        }
    }

    /// <summary>
    /// Marks heartbeat, tunnel, and overall status as disabled.
    /// </summary>
    public void UpdateDisabled()
    {
        lock (_lock)
        {
            // All fields are reset directly rather than via RefreshOverallStatus, which would
            // otherwise return "disabled" anyway from the ("disabled", _) arm.
            _status = "disabled";
            _lastError = null;
            _heartbeatStatus = "disabled";
            _lastHeartbeatError = null;
            _lastHeartbeatSuccessUtc = null;
            _tunnelStatus = "disabled";
            _lastTunnelError = null;
            _lastTunnelConnectedUtc = null;
            _lastTunnelDisconnectedUtc = null;
        }
    }

    /// <summary>
    /// Recalculates the overall relay status based on heartbeat and tunnel state.
    /// </summary>
    private void RefreshOverallStatus()
    {
        // Arm order matters: the heartbeat "connected" arms come first, so ("connected",
        // "disabled") gives "degraded", while a disabled heartbeat gives "disabled" whatever the
        // tunnel says. ("error", "error") and ("error", "disconnected") fall through to "error".
        _status = (_heartbeatStatus, _tunnelStatus) switch
        {
            ("connected", "connected") => "connected",
            ("connected", "disabled" or "disconnected" or "error") => "degraded",
            ("error", "connected") => "degraded",
            ("disabled", _) => "disabled",
            _ => "error"
        };

        // The tunnel error takes precedence; the heartbeat error is reported only when the tunnel
        // has none, e.g. after UpdateTunnelConnected cleared it.
        _lastError = _status switch
        {
            "connected" => null,
            "degraded" or "error" => _lastTunnelError ?? _lastHeartbeatError,
            _ => null
        };
    }
}

/// <summary>
/// Describes the current outbound relay agent status.
/// </summary>
public sealed record RelayAgentSnapshot(
    string Status,
    string? LastError,
    RelayHeartbeatSnapshot Heartbeat,
    RelayTunnelSnapshot Tunnel);

/// <summary>
/// Describes the most recent heartbeat state for the relay agent.
/// </summary>
public sealed record RelayHeartbeatSnapshot(
    string Status,
    string? LastError,
    DateTimeOffset? LastSuccessUtc);

/// <summary>
/// Describes the current outbound tunnel connection state for the relay agent.
/// </summary>
public sealed record RelayTunnelSnapshot(
    string Status,
    string? LastError,
    DateTimeOffset? LastConnectedUtc,
    DateTimeOffset? LastDisconnectedUtc);
