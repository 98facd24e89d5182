/*
 * Builds the agent tunnel URL from the relay options and authenticates with the agent key header.
 * Each message is framed as one whole UTF-8 JSON text message. Receiving takes no lock and assumes
 * one reader per socket, while sending waits on a single semaphore that covers every socket this
 * instance writes to.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Opens the agent's tunnel WebSocket to the relay and carries its messages: one JSON
/// RelayTunnelRequest or RelayTunnelResponse per text message. Sends on one socket are serialized,
/// since responses are written by several requests at once.
/// </summary>
public sealed class RelayTunnelConnectionPool
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One gate serves the whole instance rather than one per socket, so a send on one socket also
    /// waits for sends on any other.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public async Task<WebSocket> OpenAsync(RemoteRelayOptions relay, CancellationToken cancellationToken)
    {
        // The device id is trimmed and escaped into the query; https relay URLs become wss and any
        // other scheme becomes ws.
        var relayUri = new Uri(relay.RelayUrl.TrimEnd('/') + "/api/agent/tunnel?deviceId=" + Uri.EscapeDataString(relay.DeviceId.Trim()));
        var builder = new UriBuilder(relayUri) { Scheme = relayUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" };
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("X-Agent-Key", relay.AgentKey);
        // Heartbeat values below 5 are raised to 5; for example, 0 gives a 5-second keep-alive.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(Math.Max(5, relay.HeartbeatSeconds));
        try
        {
            await socket.ConnectAsync(builder.Uri, cancellationToken);
            return socket;
        }
        catch
        {
            // A failed connect disposes the socket, so only a connected socket ever leaves this
            // method.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Reads the next request; null when the relay closed the tunnel.</summary>
    public async Task<RelayTunnelRequest?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        // A message larger than 16 KiB arrives over several reads, which are appended until
        // EndOfMessage.
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(chunk, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            buffer.Write(chunk, 0, result.Count);
            if (result.EndOfMessage)
            {
                // A JSON null message deserializes to null, which the read loop treats the same as
                // a close.
                return JsonSerializer.Deserialize<RelayTunnelRequest>(buffer.ToArray(), JsonOptions);
            }
        }
    }

    public async Task SendAsync(WebSocket socket, RelayTunnelResponse response, CancellationToken cancellationToken)
    {
        // Serializing before taking the gate keeps the lock around the socket write only.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, JsonOptions));
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
