/*
 * Immutable request combining an AutoGenerate flag with username and password strings.
 */
namespace PersonalCloud.Server.Contracts.Relay;

public sealed record RelayPairingProvisionRequest(
    bool AutoGenerate,
    string Username,
    string Password);
