namespace PersonalCloud.Server.Contracts.Relay;

/// <summary>
/// Offer the relay hands to a viewer: channel, server identity, a live pairing token and the
/// gateway URL. Sent JSON-serialized and encrypted with the agent token.
/// </summary>
public sealed record RelayPairingOffer(
    string ChannelId,
    string DisplayName,
    string ServerId,
    string DeviceId,
    string PairingToken,
    DateTimeOffset IssuedAt,
    string GatewayUrl);

/// <summary>
/// An encrypted offer: base64 AES-GCM cipher text (with its tag appended) and the base64 nonce.
/// </summary>
public sealed record RelayPairingOfferResponse(string CipherText, string Nonce);

/// <summary>
/// A viewer's pairing request relayed to this server. The viewer signs
/// "ChannelId\nDeviceId\nDeviceName\nAppVersion\nTimestampMs" with the ECDSA P-256 key whose
/// SubjectPublicKeyInfo is PublicKey (both base64). ProofToken is the relay's opaque token for the
/// reply.
/// </summary>
public record RelayPairingRequest(
    string ChannelId,
    string DeviceId,
    string DeviceName,
    string? AppVersion,
    long TimestampMs,
    string PublicKey,
    string Signature,
    string? ProofToken);

/// <summary>
/// A signed request for mobile bridge offers; signed the same way as a pairing request.
/// </summary>
public sealed record BatchOffersRequest(
    string ChannelId,
    string DeviceId,
    string DeviceName,
    string? AppVersion,
    long TimestampMs,
    string PublicKey,
    string Signature,
    string? ProofToken)
    : RelayPairingRequest(ChannelId, DeviceId, DeviceName, AppVersion, TimestampMs, PublicKey, Signature, ProofToken);

/// <summary>
/// What a verified request tells of the viewer device.
/// </summary>
public sealed record RelaySignedPayload(string DeviceId, string DeviceName, string? AppVersion);

/// <summary>
/// The server's answer to a relayed pairing request, posted to the relay's pairing callback.
/// </summary>
public sealed record RelayPairingResponse(
    string Nonce,
    string DeviceId,
    string DeviceName,
    bool Accepted,
    long TimestampMs,
    string ServerId,
    string BearerToken);
