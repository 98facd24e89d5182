using System.Text.Json;
using PersonalCloud.Server.Options;
using QRCoder;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Builds the pairing payloads a phone scans and renders them as QR codes.
/// </summary>
public static class PairingQrBuilder
{
    /// <summary>
    /// Local pairing payload: where to reach this server and the single-use ticket to claim.
    /// PublicBaseUrl wins over the request's own host.
    /// </summary>
    public static string BuildLocalPairingPayload(HttpContext context, IConfiguration configuration, string ticket, DateTimeOffset expiresAt)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        var baseUrl = !string.IsNullOrWhiteSpace(options.PublicBaseUrl)
            ? options.PublicBaseUrl.TrimEnd('/')
            : $"{context.Request.Scheme}://{context.Request.Host.Value}".TrimEnd('/');
        return JsonSerializer.Serialize(new
        {
            service = "personalcloud-pairing",
            protocol = 2,
            flow = "pin-over-tls",
            baseUrl,
            ticket,
            expiresAt,
            deviceName = options.DeviceName
        });
    }

    /// <summary>
    /// Relay pairing payload, or null until the relay URL, pairing user, password and device id
    /// are all set.
    /// </summary>
    public static string? BuildRelayPairingPayload(RemoteRelayOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.RelayUrl) ||
            string.IsNullOrWhiteSpace(options.PairingUsername) ||
            string.IsNullOrWhiteSpace(options.PairingPassword) ||
            string.IsNullOrWhiteSpace(options.DeviceId))
        {
            return null;
        }

        return JsonSerializer.Serialize(new
        {
            service = "personalcloud-relay-pairing",
            protocol = 2,
            relayUrl = options.RelayUrl.TrimEnd('/'),
            username = options.PairingUsername,
            password = options.PairingPassword,
            deviceId = options.DeviceId
        });
    }

    /// <summary>
    /// Bare &lt;svg&gt; markup, 6 pixels per module, dark on white.
    /// </summary>
    public static string CreateQrSvg(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level Q lets the code survive about a quarter of its modules being damaged.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        return new SvgQRCode(data).GetGraphic(6, "#0f172a", "#ffffff");
    }
}
