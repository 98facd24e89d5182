/*
 * Checks that /api/health answers a plain factory client that sends no API key, and that its JSON
 * body reports the app name and a running status.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PersonalCloud.Server.Tests;

public sealed class HealthTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _factory;

    public HealthTests(ServerFactory factory) => _factory = factory;

    [Fact]
    public async Task HealthAnswersRunningWithoutApiKey()
    {
        var body = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/health");

        Assert.Equal("PersonalCloud.Server", body.GetProperty("app").GetString());
        Assert.Equal("running", body.GetProperty("status").GetString());
    }
}
