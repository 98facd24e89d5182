/*
 * Immutable result record holding an access token with its expiry, credentials, a device
 * identifier and four boolean flags.
 */
namespace PersonalCloud.Server.Contracts.Relay;

public sealed record RelayProvisionResult(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string Username,
    string Password,
    bool Created,
    bool GeneratedUsername,
    bool GeneratedPassword,
    string DeviceId,
    bool DeviceClaimed);
