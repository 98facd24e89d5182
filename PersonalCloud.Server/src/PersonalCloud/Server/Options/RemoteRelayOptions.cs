namespace PersonalCloud.Server.Options;

/// <summary>
/// Bound from the "RemoteRelay" section; Enabled defaults to false, so the relay stays off unless
/// configured.
/// </summary>
public sealed class RemoteRelayOptions
{
    public const string SectionName = "RemoteRelay";

    public bool Enabled { get; set; }
    public string RelayUrl { get; set; } = string.Empty;
    public string AgentKey { get; set; } = string.Empty;
    public string DeviceId { get; set; } = Environment.MachineName;
    public string PairingUsername { get; set; } = string.Empty;
    public string PairingPassword { get; set; } = string.Empty;
    public int HeartbeatSeconds { get; set; } = 30;
    public string ChannelId { get; set; } = string.Empty;
    public string CustomDomain { get; set; } = string.Empty;
    public string AgentToken { get; set; } = string.Empty;
    public string VersionedControlUrl { get; set; } = string.Empty;
    public string PairingCallbackUrl { get; set; } = string.Empty;
    /// <summary>
    /// The defaults pass the start-up checks: the idle timeout is at least 15 seconds and the poll
    /// timeout stays below min(120, idle timeout - 10).
    /// </summary>
    public int ViewerSessionIdleTimeoutSeconds { get; set; } = 90;
    public int PollTimeoutSeconds { get; set; } = 25;
}
