using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Protocol-checked pairing: a phone that speaks a supported protocol and holds a valid
/// single-use ticket becomes a paired device and receives the API key.
/// </summary>
public sealed class PairingService(
    PairingTokenService pairingTokens,
    PairingStateService pairingState,
    SecurityEventLogService securityEvents)
{
    public const int ExpectedProtocol = 2;
    public const int MinimumProtocol = 2;
    public const string Transport = "http";

    public PairResponse Pair(PersonalCloudOptions options, PairRequest request)
    {
        if (request.Protocol < MinimumProtocol || request.Protocol > ExpectedProtocol)
        {
            throw new PairingProtocolException(
                $"Pairing protocol {request.Protocol} is not supported; this server speaks {MinimumProtocol} to {ExpectedProtocol}.");
        }

        if (string.IsNullOrWhiteSpace(request.DeviceName))
        {
            throw new PairingProtocolException("Device name is required.");
        }

        if (!pairingTokens.TryConsume(request.Token ?? string.Empty))
        {
            throw new PairingProtocolException("Pairing token is invalid, expired, or already used.");
        }

        var device = pairingState.Register(options, request.DeviceId, request.DeviceName, request.Platform, null);
        securityEvents.Append(options, "info", "device.paired", "Cihaz eslesti", $"{device.DeviceName} ({device.Platform}) guvenilen cihaz olarak kaydedildi.", device.DeviceId, null);
        return new PairResponse(ExpectedProtocol, options.ApiKey, device);
    }
}

/// <summary>
/// A pairing request the server refuses; its message goes back to the client.
/// </summary>
public sealed class PairingProtocolException(string message) : Exception(message);
