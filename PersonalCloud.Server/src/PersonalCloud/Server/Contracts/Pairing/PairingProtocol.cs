namespace PersonalCloud.Server.Contracts.Pairing;

/// <summary>
/// Answer of the protocol discovery route; a client compares its protocol with the range.
/// </summary>
public sealed record ProtocolDiscoveryResponse(
    string App,
    string Version,
    int Protocol,
    int MinimumProtocol,
    string Transport,
    string Encryption);

/// <summary>
/// A phone's pairing request: the protocol it speaks and the single-use ticket it scanned.
/// </summary>
public sealed record PairRequest(
    int Protocol,
    string Token,
    string DeviceId,
    string DeviceName,
    string Platform);

/// <summary>
/// Handed to a paired phone: the protocol in use, the API key and its device record.
/// </summary>
public sealed record PairResponse(
    int Protocol,
    string ApiKey,
    PairedDevice Device);
