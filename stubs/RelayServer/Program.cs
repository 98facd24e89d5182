// Stand-in for the remote relay server (RemoteRelayOptions.RelayUrl), which this project does not
// hold. Written from the server's calls to it alone. It keeps its state in memory and serves:
//   POST   api/auth/login        {username,password} -> {accessToken, expiresAtUtc}
//   POST   api/auth/provision    X-Agent-Key, {username?, password?, deviceId} -> provision result
//   GET    api/devices           Bearer -> the devices the user has claimed
//   DELETE api/devices/{id}      Bearer -> {deviceId}
//   POST   api/agent/heartbeat   X-Agent-Key, {deviceId, deviceName, libraries}
//   GET    api/agent/tunnel      X-Agent-Key, ?deviceId= ; WebSocket carrying tunnel requests and responses
//   POST   api/agent/outbox      X-Agent-Key, {deviceId, items} -> {accepted}
//   ANY    api/devices/{id}/tunnel/{**path}  Bearer -> relayed to the device's agent through its tunnel
//   POST   api/pairing/callback  a server's pairing response; GET api/pairing/callback/{deviceId}
// Start: RelayServer --port <port> --agent-key <key> [--agent-key <key> ...]  (listens on 127.0.0.1)
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = 0;
var agentKeys = new HashSet<string>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--agent-key") agentKeys.Add(args[i + 1]);
}

if (port <= 0)
{
    Console.Error.WriteLine("Usage: RelayServer --port <port> --agent-key <key> [--agent-key <key> ...]");
    return 2;
}

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var users = new ConcurrentDictionary<string, RelayUser>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, (string Username, DateTimeOffset ExpiresAtUtc)>();
var devices = new ConcurrentDictionary<string, RelayDevice>(StringComparer.OrdinalIgnoreCase);
var pairingResponses = new ConcurrentDictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

string NewToken(string username)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    tokens[token] = (username, DateTimeOffset.UtcNow.AddHours(12));
    return token;
}

string? UserOf(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    return tokens.TryGetValue(header[7..].Trim(), out var entry) && entry.ExpiresAtUtc > DateTimeOffset.UtcNow ? entry.Username : null;
}

// An agent key must be one the relay was started with; a device belongs to the first key it was
// seen with and no other key may speak for it.
(RelayDevice? Device, IResult? Failure) AgentDevice(HttpContext context, string? deviceId)
{
    var key = context.Request.Headers["X-Agent-Key"].ToString();
    if (string.IsNullOrEmpty(key) || !agentKeys.Contains(key)) return (null, Error(401, "Agent key rejected."));
    if (string.IsNullOrWhiteSpace(deviceId)) return (null, Error(400, "deviceId required."));
    var device = devices.GetOrAdd(deviceId.Trim(), id => new RelayDevice(id, key));
    return device.AgentKey == key ? (device, null) : (null, Error(403, "Device belongs to another agent key."));
}

app.MapPost("/api/auth/login", (LoginRequest request) =>
{
    if (!users.TryGetValue(request.Username ?? "", out var user) || !user.Matches(request.Password ?? ""))
        return Error(401, "Invalid username or password.");
    var token = NewToken(user.Username);
    return Results.Ok(new { accessToken = token, expiresAtUtc = tokens[token].ExpiresAtUtc });
});

app.MapPost("/api/auth/provision", (HttpContext context, ProvisionRequest request) =>
{
    var (device, failure) = AgentDevice(context, request.DeviceId);
    if (failure is not null) return failure;
    var generatedUsername = string.IsNullOrWhiteSpace(request.Username);
    var generatedPassword = string.IsNullOrEmpty(request.Password);
    var username = generatedUsername ? "user-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() : request.Username!.Trim();
    var password = generatedPassword ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)) : request.Password!;
    if (!generatedUsername && generatedPassword) return Error(400, "Password required for an own username.");
    var created = false;
    var user = users.GetOrAdd(username, name => { created = true; return new RelayUser(name, password); });
    if (!created && !user.Matches(password)) return Error(401, "Invalid username or password.");
    lock (device!)
    {
        if (device.ClaimedBy is not null && !string.Equals(device.ClaimedBy, username, StringComparison.OrdinalIgnoreCase))
            return Error(409, "Device is claimed by another user.");
        device.ClaimedBy = username;
    }
    var token = NewToken(username);
    return Results.Ok(new
    {
        accessToken = token,
        expiresAtUtc = tokens[token].ExpiresAtUtc,
        username,
        password,
        created,
        generatedUsername,
        generatedPassword,
        deviceId = device.DeviceId,
        deviceClaimed = true
    });
});

app.MapGet("/api/devices", (HttpContext context) =>
{
    var user = UserOf(context);
    if (user is null) return Error(401, "Login required.");
    return Results.Ok(devices.Values
        .Where(device => string.Equals(device.ClaimedBy, user, StringComparison.OrdinalIgnoreCase))
        .Select(device => new
        {
            device.DeviceId,
            device.DeviceName,
            device.Libraries,
            isClaimed = device.ClaimedBy is not null,
            device.RegisteredAtUtc,
            device.LastSeenUtc,
            tunnelConnected = device.Tunnel is not null
        }));
});

app.MapDelete("/api/devices/{deviceId}", async (HttpContext context, string deviceId) =>
{
    var user = UserOf(context);
    if (user is null) return Error(401, "Login required.");
    if (!devices.TryGetValue(deviceId, out var device) || !string.Equals(device.ClaimedBy, user, StringComparison.OrdinalIgnoreCase))
        return Error(404, "Device not found.");
    devices.TryRemove(deviceId, out _);
    if (device.Tunnel is { } tunnel) await tunnel.CloseAsync();
    return Results.Ok(new { deviceId = device.DeviceId });
});

app.MapPost("/api/agent/heartbeat", (HttpContext context, HeartbeatRequest request) =>
{
    var (device, failure) = AgentDevice(context, request.DeviceId);
    if (failure is not null) return failure;
    device!.DeviceName = string.IsNullOrWhiteSpace(request.DeviceName) ? device.DeviceId : request.DeviceName.Trim();
    device.Libraries = request.Libraries ?? [];
    device.LastSeenUtc = DateTimeOffset.UtcNow;
    return Results.Ok(new { deviceId = device.DeviceId, lastSeenUtc = device.LastSeenUtc, tunnelConnected = device.Tunnel is not null });
});

app.MapPost("/api/agent/outbox", (HttpContext context, OutboxRequest request) =>
{
    var (_, failure) = AgentDevice(context, request.DeviceId);
    if (failure is not null) return failure;
    return Results.Ok(new { accepted = request.Items?.Length ?? 0 });
});

app.Map("/api/agent/tunnel", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Error(400, "WebSocket required.");
    var (device, failure) = AgentDevice(context, context.Request.Query["deviceId"]);
    if (failure is not null) return failure;
    var socket = await context.WebSockets.AcceptWebSocketAsync();
    var tunnel = new Tunnel(socket, json);
    var previous = Interlocked.Exchange(ref device!.Tunnel, tunnel);
    if (previous is not null) await previous.CloseAsync();
    device.LastSeenUtc = DateTimeOffset.UtcNow;
    await tunnel.ReceiveLoopAsync(context.RequestAborted);
    Interlocked.CompareExchange(ref device.Tunnel, null, tunnel);
    return Results.Empty;
});

// Relays a request to the device's agent. The relay's own Authorization header is not passed on.
app.Map("/api/devices/{deviceId}/tunnel/{**path}", async (HttpContext context, string deviceId, string? path) =>
{
    var user = UserOf(context);
    if (user is null) return Error(401, "Login required.");
    if (!devices.TryGetValue(deviceId, out var device) || !string.Equals(device.ClaimedBy, user, StringComparison.OrdinalIgnoreCase))
        return Error(404, "Device not found.");
    if (device.Tunnel is not { } tunnel) return Error(502, "Device tunnel is not connected.");
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body, context.RequestAborted);
    var headers = context.Request.Headers
        .Where(header => !header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
        .ToDictionary(header => header.Key, header => header.Value.ToString());
    var request = new TunnelRequest(Guid.NewGuid().ToString("N"), context.Request.Method, "/" + path + context.Request.QueryString, headers, Convert.ToBase64String(body.ToArray()));
    TunnelResponse response;
    try
    {
        response = await tunnel.SendAsync(request, TimeSpan.FromSeconds(100), context.RequestAborted);
    }
    catch (Exception exception) when (exception is TimeoutException or WebSocketException or InvalidOperationException)
    {
        return Error(504, "Tunnel request failed: " + exception.Message);
    }
    if (response.Error is not null && response.StatusCode == 0) return Error(502, response.Error);
    context.Response.StatusCode = response.StatusCode;
    foreach (var (name, value) in response.Headers ?? [])
    {
        if (name is "Content-Length" or "Transfer-Encoding" or "Content-Type") continue;
        context.Response.Headers[name] = value;
    }
    if (!string.IsNullOrEmpty(response.ContentType)) context.Response.ContentType = response.ContentType;
    var bytes = Convert.FromBase64String(response.BodyBase64 ?? "");
    await context.Response.Body.WriteAsync(bytes, context.RequestAborted);
    return Results.Empty;
});

app.MapPost("/api/pairing/callback", (JsonElement response) =>
{
    if (response.ValueKind != JsonValueKind.Object
        || !response.TryGetProperty("deviceId", out var deviceId) || string.IsNullOrWhiteSpace(deviceId.GetString())
        || !response.TryGetProperty("nonce", out var nonce) || string.IsNullOrWhiteSpace(nonce.GetString())
        || !response.TryGetProperty("serverId", out var serverId) || string.IsNullOrWhiteSpace(serverId.GetString()))
        return Error(400, "deviceId, nonce and serverId required.");
    pairingResponses[deviceId.GetString()!] = response.Clone();
    return Results.Ok(new { received = true });
});

app.MapGet("/api/pairing/callback/{deviceId}", (string deviceId) =>
    pairingResponses.TryGetValue(deviceId, out var response) ? Results.Ok(response) : Error(404, "No pairing response."));

await app.RunAsync();
return 0;

sealed record LoginRequest(string? Username, string? Password);
sealed record ProvisionRequest(string? Username, string? Password, string? DeviceId);
sealed record HeartbeatRequest(string? DeviceId, string? DeviceName, JsonElement[]? Libraries);
sealed record OutboxRequest(string? DeviceId, JsonElement[]? Items);
sealed record TunnelRequest(string RequestId, string Method, string PathAndQuery, Dictionary<string, string> Headers, string BodyBase64);
sealed record TunnelResponse(string RequestId, int StatusCode, string? ContentType, string? BodyBase64, string? Error, Dictionary<string, string>? Headers);

sealed class RelayUser
{
    private readonly byte[] _salt = RandomNumberGenerator.GetBytes(16);
    private readonly byte[] _hash;

    public RelayUser(string username, string password)
    {
        Username = username;
        _hash = Hash(password);
    }

    public string Username { get; }

    public bool Matches(string value) => CryptographicOperations.FixedTimeEquals(Hash(value), _hash);

    private byte[] Hash(string value) => SHA256.HashData([.. _salt, .. Encoding.UTF8.GetBytes(value)]);
}

sealed class RelayDevice(string deviceId, string agentKey)
{
    public string DeviceId { get; } = deviceId;
    public string AgentKey { get; } = agentKey;
    public string DeviceName { get; set; } = deviceId;
    public JsonElement[] Libraries { get; set; } = [];
    public string? ClaimedBy { get; set; }
    public DateTimeOffset RegisteredAtUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public Tunnel? Tunnel;
}

sealed class Tunnel(WebSocket socket, JsonSerializerOptions json)
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TunnelResponse>> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public async Task<TunnelResponse> SendAsync(TunnelRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<TunnelResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[request.RequestId] = completion;
        try
        {
            await _sendGate.WaitAsync(cancellationToken);
            try
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(request, json), WebSocketMessageType.Text, true, cancellationToken);
            }
            finally
            {
                _sendGate.Release();
            }
            return await completion.Task.WaitAsync(timeout, cancellationToken);
        }
        finally
        {
            _pending.TryRemove(request.RequestId, out _);
        }
    }

    public async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var chunk = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(chunk, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(chunk, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var response = JsonSerializer.Deserialize<TunnelResponse>(message.ToArray(), json);
                message.SetLength(0);
                if (response is not null && _pending.TryGetValue(response.RequestId, out var completion)) completion.TrySetResult(response);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        foreach (var completion in _pending.Values) completion.TrySetException(new InvalidOperationException("Tunnel closed."));
    }

    public async Task CloseAsync()
    {
        try
        {
            if (socket.State == WebSocketState.Open) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by relay", CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }
}
