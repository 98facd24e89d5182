using System.Security.Cryptography;
using System.Text.Json;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

/// <summary>
/// Helpers of the relay routes in Program.cs and Program.Setup.
/// </summary>
public partial class Program
{
    /// <summary>Logger of the relay routes; set when the app is built (MapServer).</summary>
    public static ILogger? RelayLogger { get; set; }

    static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static SyncLibraryOptions ResolveUploadPolicySettings(IConfiguration config) =>
        config.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();

    /// <summary>
    /// Queues, in the relay outbox, the command that tells the relay the viewer device on this
    /// channel is paired with the bearer token until expiresAt.
    /// </summary>
    static void QueuePairingCompletionCommand(
        string channelId,
        string deviceId,
        string deviceName,
        string bearerToken,
        DateTimeOffset expiresAt)
    {
        RemoteOutboxService.Write(
            AppPaths.GetPreferred(nameof(Endpoint)).OperationsLog.RootDirectory,
            new Dictionary<string, object?>
            {
                ["kind"] = "pairing-completion",
                ["channelId"] = channelId,
                ["deviceId"] = deviceId,
                ["deviceName"] = deviceName,
                ["token"] = bearerToken,
                ["expiresAtUtc"] = expiresAt
            });
    }

    /// <summary>
    /// Posts the pairing response to the relay's callback URL. A blank URL sends nothing; a failed
    /// post is logged and not retried, since the outbox holds the same reply.
    /// </summary>
    static async Task SendPairingResponseAsync(string callbackUrl, RelayPairingResponse response, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(callbackUrl, UriKind.Absolute, out var callbackUri))
        {
            return;
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var result = await client.PostAsJsonAsync(callbackUri, response, cancellationToken);
            if (!result.IsSuccessStatusCode)
            {
                RelayLogger?.LogWarning("[relay] Pairing callback answered HTTP {StatusCode}", (int)result.StatusCode);
            }
        }
        catch (HttpRequestException exception)
        {
            RelayLogger?.LogWarning("[relay] Pairing callback failed: {Message}", exception.Message);
        }
    }

    /// <summary>
    /// The gateway a phone reaches this server through directly: the address of the request,
    /// valid for the given lifetime.
    /// </summary>
    static Task<MobileGateway> ResolveGatewayAsync(
        HttpContext context,
        SyncLibraryOptions syncOptions,
        TimeSpan lifetime,
        CancellationToken cancellationToken)
    {
        var baseUrl = $"{context.Request.Scheme}://{context.Request.Host.Value}";
        return Task.FromResult(new MobileGateway("lan", baseUrl, "direct", DateTimeOffset.UtcNow.Add(lifetime)));
    }

    /// <summary>
    /// A local caller reaches this server directly, so it is given the LAN gateway of its own
    /// request address instead of the reverse gateway.
    /// </summary>
    static IResult RelayHttpProxy(
        IConfiguration config,
        HttpContext context,
        SyncLibraryOptions syncOptions,
        MobileBridgeService mobileBridge)
    {
        return Results.Json(new
        {
            gateway = new
            {
                mode = "lan",
                baseUrl = $"{context.Request.Scheme}://{context.Request.Host.Value}"
            }
        });
    }

    /// <summary>Reads the "error" field of a relay's JSON error body; null when there is none.</summary>
    static string? TryReadRelayError(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(error.GetString())
                    ? error.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
