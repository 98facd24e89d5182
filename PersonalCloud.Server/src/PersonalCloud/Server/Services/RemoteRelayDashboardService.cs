/*
 * Builds a dashboard view of the devices registered on a remote relay server and deletes a chosen
 * device from it. Both public methods read the relay settings fresh from the options monitor and
 * check that relay is enabled and that URL, username and password are set. They then create an
 * HttpClient rooted at the relay URL, log in for a bearer token and send authenticated requests
 * with it. The dashboard path turns every failure into a result message, while cleanup returns
 * messages for validation and HTTP errors but lets login and transport exceptions reach its
 * caller.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

public sealed class RemoteRelayDashboardService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so the private
    /// response records bind to the relay's JSON field names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A device counts as stale only when its tunnel is down and it was last seen at least this
    /// long ago. For example, 13 hours ago is stale, 11 hours ago is not, and a connected device is
    /// never stale.
    /// </summary>
    private static readonly TimeSpan StaleThreshold = TimeSpan.FromHours(12);

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// CurrentValue is read at the start of each call, so configuration changes take effect on the
    /// next request.
    /// </summary>
    private readonly IOptionsMonitor<RemoteRelayOptions> _relayOptionsMonitor;
    private readonly RelayAgentState _relayAgentState;

    public RemoteRelayDashboardService(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor,
        RelayAgentState relayAgentState)
    {
        _httpClientFactory = httpClientFactory;
        _relayOptionsMonitor = relayOptionsMonitor;
        _relayAgentState = relayAgentState;
    }

    public async Task<RemoteRelayDashboardResult> GetDashboardAsync(CancellationToken cancellationToken)
    {
        var relayOptions = _relayOptionsMonitor.CurrentValue;
        // This is computed before the Enabled check so that even the disabled result reports
        // whether credentials are filled in.
        var credentialsReady = !string.IsNullOrWhiteSpace(relayOptions.RelayUrl)
            && !string.IsNullOrWhiteSpace(relayOptions.PairingUsername)
            && !string.IsNullOrWhiteSpace(relayOptions.PairingPassword);

        if (!relayOptions.Enabled)
        {
            return new RemoteRelayDashboardResult(
                relayOptions.Enabled,
                relayOptions.RelayUrl,
                relayOptions.DeviceId,
                credentialsReady,
                relayOptions.PairingUsername,
                _relayAgentState.Snapshot(),
                [],
                "Remote relay devre disi.");
        }

        if (!credentialsReady)
        {
            return new RemoteRelayDashboardResult(
                relayOptions.Enabled,
                relayOptions.RelayUrl,
                relayOptions.DeviceId,
                credentialsReady,
                relayOptions.PairingUsername,
                _relayAgentState.Snapshot(),
                [],
                "Relay dashboard icin relay URL, kullanici ve sifre eksik.");
        }

        try
        {
            // The client and the token live only for this call, so every dashboard load performs a
            // fresh login.
            using var client = CreateClient(relayOptions);
            var token = await LoginAsync(client, relayOptions.PairingUsername, relayOptions.PairingPassword, cancellationToken);
            var devices = await GetDevicesAsync(client, token, relayOptions.DeviceId, cancellationToken);

            return new RemoteRelayDashboardResult(
                relayOptions.Enabled,
                relayOptions.RelayUrl,
                relayOptions.DeviceId,
                credentialsReady,
                relayOptions.PairingUsername,
                _relayAgentState.Snapshot(),
                devices,
                null);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed login, a non-success status or cancellation,
            // becomes a result with an empty device list and the exception message rather than a
            // thrown error.
            return new RemoteRelayDashboardResult(
                relayOptions.Enabled,
                relayOptions.RelayUrl,
                relayOptions.DeviceId,
                credentialsReady,
                relayOptions.PairingUsername,
                _relayAgentState.Snapshot(),
                [],
                ex.Message);
        }
    }

    public async Task<RemoteRelayCleanupResult> CleanupDeviceAsync(string deviceId, CancellationToken cancellationToken)
    {
        var relayOptions = _relayOptionsMonitor.CurrentValue;
        if (!relayOptions.Enabled)
        {
            return new RemoteRelayCleanupResult(false, "Remote relay devre disi.");
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return new RemoteRelayCleanupResult(false, "DeviceId gerekli.");
        }

        // The comparison ignores case, so the configured target cannot be deleted even when the
        // caller writes its id in different casing.
        if (string.Equals(deviceId, relayOptions.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new RemoteRelayCleanupResult(false, "Aktif hedef cihaz temizlenemez.");
        }

        if (string.IsNullOrWhiteSpace(relayOptions.RelayUrl)
            || string.IsNullOrWhiteSpace(relayOptions.PairingUsername)
            || string.IsNullOrWhiteSpace(relayOptions.PairingPassword))
        {
            return new RemoteRelayCleanupResult(false, "Relay cleanup icin relay baglanti bilgileri eksik.");
        }

        using var client = CreateClient(relayOptions);
        // Outside the validation branches above, this method has no try/catch, so a failed login
        // or network error propagates as an exception.
        var token = await LoginAsync(client, relayOptions.PairingUsername, relayOptions.PairingPassword, cancellationToken);
        // Escaping keeps characters such as '/' or '?' in the id from changing the request path.
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/devices/{Uri.EscapeDataString(deviceId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await client.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken);
            return new RemoteRelayCleanupResult(false, error);
        }

        var result = await response.Content.ReadFromJsonAsync<CleanupRelayDeviceResponse>(JsonOptions, cancellationToken);
        // Falls back to the requested id when the response body carries no DeviceId.
        return new RemoteRelayCleanupResult(true, null, result?.DeviceId ?? deviceId);
    }

    private HttpClient CreateClient(RemoteRelayOptions relayOptions)
    {
        var client = _httpClientFactory.CreateClient();
        // The URL is normalized to exactly one trailing slash so that relative paths like
        // "api/devices" are appended to its path instead of replacing its last segment. For
        // example, ".../relay" and ".../relay//" both become ".../relay/". The null-forgiving
        // operator relies on both callers having rejected a blank RelayUrl.
        client.BaseAddress = new Uri(relayOptions.RelayUrl!.TrimEnd('/') + "/");
        return client;
    }

    private static async Task<string> LoginAsync(
        HttpClient client,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(
            "api/auth/login",
            new
            {
                username,
                password
            },
            cancellationToken);
        // A non-2xx status throws HttpRequestException here before the body is read.
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<RelayLoginResponse>(JsonOptions, cancellationToken);
        // A body that is null, or that lacks a non-blank token, is treated as a failed login.
        if (result is null || string.IsNullOrWhiteSpace(result.AccessToken))
        {
            throw new InvalidOperationException("Relay login token alinamadi.");
        }

        return result.AccessToken;
    }

    private static async Task<RemoteRelayDeviceView[]> GetDevicesAsync(
        HttpClient client,
        string token,
        string? currentDeviceId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/devices");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A JSON null body yields an empty array, so no devices are shown.
        var devices = await response.Content.ReadFromJsonAsync<RelayDeviceResponse[]>(JsonOptions, cancellationToken)
            ?? [];

        var now = DateTimeOffset.UtcNow;
        // Each device is marked as the current target when its id matches the configured one,
        // ignoring case. The list puts the current target first, then connected devices, then the
        // rest by most recent LastSeenUtc.
        return devices
            .Select(device => new RemoteRelayDeviceView(
                device.DeviceId,
                device.DeviceName,
                device.TunnelConnected,
                device.IsClaimed,
                device.RegisteredAtUtc,
                device.LastSeenUtc,
                device.Libraries?.Length ?? 0,
                string.Equals(device.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase),
                !device.TunnelConnected && now - device.LastSeenUtc >= StaleThreshold))
            .OrderByDescending(device => device.IsCurrentTarget)
            .ThenByDescending(device => device.TunnelConnected)
            .ThenByDescending(device => device.LastSeenUtc)
            .ToArray();
    }

    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // Parsing failures are swallowed so that a non-JSON or empty error body falls through
            // to the status-code message.
            var error = await response.Content.ReadFromJsonAsync<RelayErrorResponse>(JsonOptions, cancellationToken);
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch
        {
        }

        // Produces text such as "404 Not Found" from the status code and reason phrase.
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    private sealed record RelayLoginResponse(string AccessToken);

    private sealed record RelayErrorResponse(string Error);

    private sealed record CleanupRelayDeviceResponse(string DeviceId);

    /// <summary>
    /// Libraries is bound only so its entries can be counted, which is why its element type is
    /// object.
    /// </summary>
    private sealed record RelayDeviceResponse(
        string DeviceId,
        string DeviceName,
        object[]? Libraries,
        bool IsClaimed,
        DateTimeOffset RegisteredAtUtc,
        DateTimeOffset LastSeenUtc,
        bool TunnelConnected);
}
