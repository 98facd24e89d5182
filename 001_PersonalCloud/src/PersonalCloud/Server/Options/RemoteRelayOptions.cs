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
}
