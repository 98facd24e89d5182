/*
 * Tests the server's self-report endpoints, /api/ping and /api/settings, against hosts built with
 * extra configuration such as a strong key, an enabled but unreachable relay, or a library and a
 * disk-space threshold. The With helper layers settings over the shared fixture, so every derived
 * host keeps the fixture's storage root. KeyClient pairs such a host with the key it was
 * configured for. The last test calls the program's entry point directly with command-line
 * arguments instead of using a test host.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PersonalCloud.Server.Tests;

public sealed class SettingsTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// This key is 36 characters long, while the fixture's key is only 12, so a host configured
    /// with it should not be flagged as having a weak key.
    /// </summary>
    private const string StrongKey = "a-long-and-strong-api-key-0123456789";
    private readonly ServerFactory _factory;

    public SettingsTests(ServerFactory factory) => _factory = factory;

    private WebApplicationFactory<Program> With(params (string Key, string Value)[] settings) =>
        _factory.WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });

    private static HttpClient KeyClient(WebApplicationFactory<Program> factory, string key)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return client;
    }

    [Fact]
    public async Task PingReportsIdentityBuildOptionsAndHost()
    {
        var body = await _factory.CreateApiClient().GetFromJsonAsync<JsonElement>("/api/ping");

        Assert.Equal("PhoneToPC", body.GetProperty("service").GetString());
        Assert.False(string.IsNullOrWhiteSpace(body.GetProperty("version").GetString()));
        // The reported receive root must equal the fixture's temporary storage root.
        Assert.Equal(_factory.StorageRoot, body.GetProperty("receiveRoot").GetString());
        Assert.Equal(Environment.MachineName, body.GetProperty("machineName").GetString());
        Assert.Equal(JsonValueKind.Object, body.GetProperty("networkSummary").ValueKind);
        // authConfigured is true because the fixture always sets an API key.
        Assert.True(body.GetProperty("security").GetProperty("authConfigured").GetBoolean());
    }

    [Fact]
    public async Task SettingsReportWarnsAboutAWeakKey()
    {
        // The shared factory's key has fewer than 16 characters.
        var report = await _factory.CreateApiClient().GetFromJsonAsync<JsonElement>("/api/settings");

        Assert.Equal("warning", report.GetProperty("overallStatus").GetString());
        Assert.True(report.GetProperty("security").GetProperty("apiKeyLooksWeak").GetBoolean());
        Assert.Contains(report.GetProperty("recommendations").EnumerateArray(), item => item.GetString()!.Contains("API key"));
        // No relay is configured in the fixture, so the relay section reports disabled.
        Assert.Equal("disabled", report.GetProperty("relay").GetProperty("status").GetString());
    }

    [Fact]
    public async Task SettingsReportIsAnErrorWhenTheEnabledRelayCannotConnect()
    {
        // The relay points at a loopback port where no relay is expected to answer, so the tunnel
        // cannot connect.
        using var factory = With(
            ("PersonalCloud:ApiKey", StrongKey),
            ("RemoteRelay:Enabled", "true"),
            ("RemoteRelay:RelayUrl", "http://127.0.0.1:1"),
            ("RemoteRelay:AgentKey", "agent-key-for-a-relay-that-is-down"));
        var client = KeyClient(factory, StrongKey);

        JsonElement report = default;
        // The tunnel fails in the background after startup, so the report is polled up to 50 times
        // at 100 ms, about 5 seconds, until tunnelStatus reads error.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            report = await client.GetFromJsonAsync<JsonElement>("/api/settings");
            if (report.GetProperty("relay").GetProperty("tunnelStatus").GetString() == "error")
            {
                break;
            }

            await Task.Delay(100);
        }

        Assert.Equal("error", report.GetProperty("relay").GetProperty("tunnelStatus").GetString());
        Assert.Equal("error", report.GetProperty("overallStatus").GetString());
    }

    [Fact]
    public async Task StartupCreatesLibraryFoldersAndWarnsOnLowDiskSpace()
    {
        using var factory = With(
            ("PersonalCloud:Libraries:0:Id", "camera"),
            ("PersonalCloud:Libraries:0:RelativePath", "Camera Roll"),
            ("PersonalCloud:MinFreeDiskBytes", long.MaxValue.ToString()));
        var client = KeyClient(factory, ServerFactory.ApiKey);

        var report = await client.GetFromJsonAsync<JsonElement>("/api/settings");

        // The library folder is created under the fixture's storage root because the derived host
        // inherits it.
        Assert.True(Directory.Exists(Path.Combine(_factory.StorageRoot, "Camera Roll")));
        Assert.Contains(report.GetProperty("recentEvents").EnumerateArray(),
            item => item.GetProperty("type").GetString() == "storage.disk_space_low" && item.GetProperty("severity").GetString() == "warning");
    }

    [Fact]
    public async Task ConfigureModeExitsWithItsCodeBeforeTheHostIsBuilt()
    {
        var entry = typeof(Program).Assembly.EntryPoint!;

        // Main returns int and receives a single string[] argument; the call must end with exit
        // code 1, and the 30-second wait turns a hang into a timeout failure.
        var run = Task.Run(() => (int)entry.Invoke(null, [new[] { "--configure", "camera" }])!);
        var exitCode = await run.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(1, exitCode);
    }
}
