/*
 * Opens one tunnel per RunAsync call, then loops reading requests and serves each on a thread-pool
 * task so a slow route does not hold up reading. Serving rebuilds the request as an HTTP call to
 * this server's local address, tagged with TunnelHeader. The reply's status, content type, headers
 * and base64 body are packed into a response that goes back on the shared socket. Forwarding
 * errors become a 502 response carrying the exception message rather than ending the tunnel.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Keeps the agent's tunnel to the relay: every request the relay sends through it is served by
/// this server's own routes (over its local listener) and the answer goes back with the same
/// RequestId. Connection, disconnection and failure are recorded in RelayAgentState.
/// </summary>
public sealed class RelayTunnelClient(
    RelayTunnelConnectionPool pool,
    IHttpClientFactory httpClientFactory,
    IServer server,
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor,
    RelayAgentState state,
    ILogger<RelayTunnelClient> logger)
{
    /// <summary>Marks a request forwarded from the relay, which reaches this server over loopback.</summary>
    public const string TunnelHeader = "X-PhoneToPC-Relay-Tunnel";

    /// <summary>
    /// Connection-level and framing headers are dropped in both directions; ByteArrayContent
    /// supplies its own Content-Length from the body.
    /// </summary>
    private static readonly HashSet<string> SkippedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade", "Proxy-Connection", "TE", "Trailer", "Content-Length"
    };

    /// <summary>Runs until the relay closes the tunnel, it fails, or the token is cancelled.</summary>
    public async Task RunAsync(RemoteRelayOptions relay, CancellationToken cancellationToken)
    {
        WebSocket socket;
        try
        {
            socket = await pool.OpenAsync(relay, cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or HttpRequestException or InvalidOperationException or UriFormatException)
        {
            // A failed connect is recorded and the method returns; it does not retry itself.
            state.UpdateTunnelFailure(exception.Message);
            return;
        }

        using (socket)
        {
            // Recorded only after the socket opens, so a failed handshake is never reported as
            // connected.
            state.UpdateTunnelConnected();
            logger.LogInformation("Relay tunnel connected to {RelayUrl}", relay.RelayUrl);
            try
            {
                while (await pool.ReceiveAsync(socket, cancellationToken) is { } request)
                {
                    // The loop goes straight back to reading without awaiting, so many requests
                    // can be in flight on one socket and their responses may return in any order;
                    // RequestId pairs each response with its request.
                    _ = Task.Run(() => ServeAsync(socket, request, cancellationToken), cancellationToken);
                }

                // Reached when ReceiveAsync returns null, meaning a Close frame or a null message
                // arrived.
                state.UpdateTunnelDisconnected("Relay tunnel closed by the relay.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                state.UpdateTunnelDisconnected("Relay tunnel stopped.");
            }
            catch (Exception exception) when (exception is WebSocketException or System.Text.Json.JsonException)
            {
                state.UpdateTunnelFailure(exception.Message);
            }

            // Only a socket that is still open is closed. CancellationToken.None lets the close
            // handshake run even when the run token is already cancelled.
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "agent stopping", CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
            }
        }
    }

    private async Task ServeAsync(WebSocket socket, RelayTunnelRequest request, CancellationToken cancellationToken)
    {
        RelayTunnelResponse response;
        try
        {
            response = await ForwardAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or FormatException or InvalidOperationException or TaskCanceledException)
        {
            // The error response is still sent below, so each received request gets a reply.
            response = new RelayTunnelResponse(request.RequestId, StatusCodes.Status502BadGateway, "text/plain", string.Empty, exception.Message);
        }

        try
        {
            await pool.SendAsync(socket, response, cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A send failure, such as the socket closing mid-request, is only logged, and that
            // response is lost.
            logger.LogWarning("Relay tunnel response {RequestId} not sent: {Message}", request.RequestId, exception.Message);
        }
    }

    private async Task<RelayTunnelResponse> ForwardAsync(RelayTunnelRequest request, CancellationToken cancellationToken)
    {
        using var client = httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(ResolveLocalBaseUrl().TrimEnd('/') + "/");
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.PathAndQuery.TrimStart('/'));
        // An empty or missing body leaves Content null, so a request such as a GET carries no
        // content unless a content header below needs one.
        var body = string.IsNullOrEmpty(request.BodyBase64) ? [] : Convert.FromBase64String(request.BodyBase64);
        if (body.Length > 0)
        {
            message.Content = new ByteArrayContent(body);
        }

        foreach (var (name, value) in request.Headers ?? [])
        {
            if (SkippedHeaders.Contains(name))
            {
                continue;
            }

            // The request header collection refuses content headers such as Content-Type, so those
            // go onto the content instead. An empty content is created for them when the request
            // had no body.
            if (!message.Headers.TryAddWithoutValidation(name, value))
            {
                message.Content ??= new ByteArrayContent([]);
                message.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        message.Headers.TryAddWithoutValidation(TunnelHeader, "1");
        using var response = await client.SendAsync(message, cancellationToken);
        var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Response and content headers are merged into one case-insensitive dictionary, with
        // multiple values joined by a comma and space.
        var headers = response.Headers
            .Concat(response.Content.Headers)
            .Where(header => !SkippedHeaders.Contains(header.Key))
            .ToDictionary(header => header.Key, header => string.Join(", ", header.Value), StringComparer.OrdinalIgnoreCase);
        return new RelayTunnelResponse(
            request.RequestId,
            (int)response.StatusCode,
            response.Content.Headers.ContentType?.ToString() ?? string.Empty,
            Convert.ToBase64String(responseBody),
            null,
            headers);
    }

    /// <summary>
    /// LocalApiBaseUrl when set; otherwise the first http address this server listens on, with a
    /// wildcard host replaced by the loopback address.
    /// </summary>
    private string ResolveLocalBaseUrl()
    {
        var configured = optionsMonitor.CurrentValue.LocalApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        var address = server.Features.Get<IServerAddressesFeature>()?.Addresses
            .FirstOrDefault(item => item.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            ?? "http://127.0.0.1:9090";
        var uri = new Uri(address.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"));
        var host = uri.Host is "0.0.0.0" or "[::]" or "::" ? "127.0.0.1" : uri.Host;
        return $"{uri.Scheme}://{host}:{uri.Port}";
    }
}
