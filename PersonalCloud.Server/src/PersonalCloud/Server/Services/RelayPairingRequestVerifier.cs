/*
 * Checks a pairing request in a fixed order: required fields, then channel, then timestamp window,
 * then signature. The first check that fails sets errorCode and returns false. On success payload
 * holds the trimmed device id and name plus the app version, and errorCode is empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Checks a viewer's signed relay request: it names this channel, is at most five minutes old or
/// ahead, and carries a valid ECDSA P-256 signature by the enclosed public key.
/// </summary>
public static class RelayPairingRequestVerifier
{
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    public static bool TryVerify(
        RelayPairingRequest request,
        string channelId,
        out RelaySignedPayload payload,
        out string errorCode)
    {
        // An out parameter must be assigned before any return, so callers on every failure path
        // get this empty payload.
        payload = new RelaySignedPayload(string.Empty, string.Empty, null);
        if (request is null
            || string.IsNullOrWhiteSpace(request.DeviceId)
            || string.IsNullOrWhiteSpace(request.PublicKey)
            || string.IsNullOrWhiteSpace(request.Signature))
        {
            errorCode = "missing_fields";
            return false;
        }

        // Both ids are trimmed and compared ordinally, so a difference in case counts as a
        // mismatch and a null request channel never matches.
        if (!string.Equals(request.ChannelId?.Trim(), channelId.Trim(), StringComparison.Ordinal))
        {
            errorCode = "channel_mismatch";
            return false;
        }

        // Duration makes the window symmetric: a timestamp ten minutes ahead fails just like one
        // ten minutes old, while four minutes either way passes.
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(request.TimestampMs);
        if (age.Duration() > MaxClockSkew)
        {
            errorCode = "stale_request";
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            // Bad base64 throws FormatException and a malformed key throws CryptographicException;
            // the catch below reports both as invalid_signature.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
            var data = Encoding.UTF8.GetBytes(BuildSignedText(request));
            if (!key.VerifyData(data, Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256))
            {
                errorCode = "invalid_signature";
                return false;
            }
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            errorCode = "invalid_signature";
            return false;
        }

        payload = new RelaySignedPayload(request.DeviceId.Trim(), (request.DeviceName ?? string.Empty).Trim(), request.AppVersion);
        errorCode = string.Empty;
        return true;
    }

    /// <summary>
    /// The client must sign exactly this text: untrimmed fields joined by newlines in this order,
    /// with a null DeviceName or AppVersion as an empty segment.
    /// </summary>
    private static string BuildSignedText(RelayPairingRequest request) =>
        $"{request.ChannelId}\n{request.DeviceId}\n{request.DeviceName}\n{request.AppVersion}\n{request.TimestampMs}";
}
