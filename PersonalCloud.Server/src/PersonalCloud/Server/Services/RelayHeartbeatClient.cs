/*
 * Both calls build a client whose base address is RelayUrl with one trailing slash, post JSON to a
 * relative route and send the X-Agent-Key header. A non-success response becomes an
 * InvalidOperationException carrying the text from ReadErrorAsync, which the relay worker catches
 * and records. Outbox files are deleted only after the relay returns success.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Sends the relay agent's heartbeat (this device's id, name and libraries) and its outbox,
/// authenticated with the agent key. A refused call throws with the relay's error text.
/// </summary>
public sealed class RelayHeartbeatClient(
    IHttpClientFactory httpClientFactory,
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor)
{
    public async Task SendAsync(RemoteRelayOptions relay, CancellationToken cancellationToken)
    {
        var options = optionsMonitor.CurrentValue;
        using var client = httpClientFactory.CreateClient();
        // The trailing slash makes the relative route append to the URL's path. A RelayUrl ending
        // in "/r" posts to "/r/api/agent/heartbeat" instead of losing the "r" segment.
        client.BaseAddress = new Uri(relay.RelayUrl.TrimEnd('/') + "/");
        // The timeout is the heartbeat interval, but at least five seconds. An interval of 2 gives
        // 5 seconds, and 30 gives 30.
        client.Timeout = TimeSpan.FromSeconds(Math.Max(5, relay.HeartbeatSeconds));
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/agent/heartbeat")
        {
            Content = JsonContent.Create(new
            {
                deviceId = relay.DeviceId.Trim(),
                deviceName = options.DeviceName,
                libraries = options.Libraries.Select(library => new { library.Id, library.Name }).ToArray()
            })
        };
        request.Headers.Add("X-Agent-Key", relay.AgentKey);
        using var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        }
    }

    /// <summary>
    /// Hands the pending relay outbox items to the relay in one batch and removes them once the
    /// relay has accepted them.
    /// </summary>
    public async Task SendOutboxAsync(RemoteRelayOptions relay, CancellationToken cancellationToken)
    {
        // With nothing pending, no request is made at all.
        var files = RemoteOutboxService.ListPending(AppPaths.GetPreferred(nameof(Endpoint)).OperationsLog.RootDirectory);
        if (files.Count == 0)
        {
            return;
        }

        var items = new List<JsonElement>();
        foreach (var file in files)
        {
            // A file that is not valid JSON throws JsonException before anything is sent, so every
            // file stays in place.
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(file, cancellationToken));
            // Clone is needed because the document is disposed at the end of each iteration, while
            // the element must live until the request is serialized.
            items.Add(document.RootElement.Clone());
        }

        // No Timeout is set here, so this call keeps the client's default timeout instead of the
        // heartbeat's.
        using var client = httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(relay.RelayUrl.TrimEnd('/') + "/");
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/agent/outbox")
        {
            Content = JsonContent.Create(new { deviceId = relay.DeviceId.Trim(), items })
        };
        request.Headers.Add("X-Agent-Key", relay.AgentKey);
        using var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        }

        // Reached only after a success status. On any failure above, the files remain for the
        // outbox call that follows a later accepted beat.
        foreach (var file in files)
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Prefers a string "error" property on a JSON object body. A 403 with {"error":"bad key"}
    /// gives "Relay HTTP 403: bad key".
    /// </summary>
    internal static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                return $"Relay HTTP {(int)response.StatusCode}: {error.GetString()}";
            }
        }
        catch (JsonException)
        {
        }

        // Used for non-JSON bodies or JSON without a string error. A 502 gives "Relay HTTP 502 Bad
        // Gateway".
        return $"Relay HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
    }
}
