/*
 * Two immutable request records describing a device by name, platform and identifier.
 */
namespace PersonalCloud.Server.Contracts.Pairing;

public sealed record RegisterPairingRequest(
    string DeviceName,
    string Platform,
    string DeviceId);

/// <summary>
/// Adds a token and base URL to the same device fields.
/// </summary>
public sealed record PairingClaimRequest(
    string Token,
    string BaseUrl,
    string DeviceName,
    string Platform,
    string DeviceId);
