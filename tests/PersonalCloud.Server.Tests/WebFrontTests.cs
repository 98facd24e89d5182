/*
 * Integration tests drive the server through a shared ServerFactory fixture. Some requests go over
 * an HttpClient; others are built as raw HttpContext requests for the in-memory test server, so
 * their path and remote address can be set directly. The tests check redirects and cache headers
 * on the web pages, and that ".." segments never escape a resource folder. They check that the
 * companion WebAuthn page is rendered only for loopback callers. They also check how the app
 * download and update endpoints pick an APK from the web root.
 */
using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PersonalCloud.Server.Tests;

public sealed class WebFrontTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _factory;

    public WebFrontTests(ServerFactory factory) => _factory = factory;

    [Fact]
    public async Task FrontRedirectsAndServesEachPage()
    {
        // Auto-redirect is off, so the test sees the 302 response itself and can check its
        // Location and Cache-Control headers.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        foreach (var path in new[] { "/", "/embed" })
        {
            var redirect = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            // Both "/" and "/embed" without a trailing slash must redirect to "/embed/", and the
            // redirect is marked no-store.
            Assert.Equal("/embed/", redirect.Headers.Location?.OriginalString);
            Assert.True(redirect.Headers.CacheControl?.NoStore);
        }

        foreach (var path in new[] { "/embed/", "/webauthn", "/webauthn-admin", "/embed/index.html" })
        {
            var page = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
            // Static pages carry a five-minute max-age, unlike the redirect and the companion
            // page, which are no-store.
            Assert.Equal(TimeSpan.FromMinutes(5), page.Headers.CacheControl?.MaxAge);
        }

        var companion = await client.GetAsync("/companion/webauthn");
        Assert.Equal(HttpStatusCode.OK, companion.StatusCode);
        Assert.True(companion.Headers.CacheControl?.NoStore);
        // The companion page's Content-Security-Policy must block every network connection from
        // the page.
        Assert.Contains("connect-src 'none'", companion.Headers.GetValues("Content-Security-Policy").Single());
        // An unknown file under a served folder answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/webauthn/missing.js")).StatusCode);
    }

    [Fact]
    public async Task ResourcePathsCannotClimbOutOfTheirFolder()
    {
        // SendAsync assigns Request.Path as given, so the ".." segments reach the server
        // unchanged; an HttpClient URI would have collapsed them first.
        foreach (var path in new[] { "/embed/../../PersonalCloud.Server.csproj", "/webauthn/../embed/index.html", "/companion/webauthn/../webauthn/index.html" })
        {
            var context = await _factory.Server.SendAsync(c => c.Request.Path = path);
            Assert.Equal(StatusCodes.Status404NotFound, context.Response.StatusCode);
        }
    }

    [Fact]
    public async Task CompanionPageIsRenderedForLocalCallersAndServedUntilItExpires()
    {
        // Before any page has been rendered, the current companion page is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _factory.CreateClient().GetAsync("/companion/webauthn/current")).StatusCode);

        // A non-loopback caller is refused with 403, even though it sends the valid API key.
        var remote = await PostCompanionPageAsync(IPAddress.Parse("203.0.113.9"));
        Assert.Equal(StatusCodes.Status403Forbidden, remote.Response.StatusCode);

        var local = await PostCompanionPageAsync(IPAddress.Loopback);
        Assert.Equal(StatusCodes.Status200OK, local.Response.StatusCode);
        // The JSON reply carries the page URL, an expiry in Unix milliseconds, and the HTML
        // length.
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(local.Response.Body);
        Assert.Equal("http://localhost/companion/webauthn/current", body.GetProperty("pageUrl").GetString());
        Assert.True(body.GetProperty("expiresAt").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        var page = await _factory.CreateClient().GetAsync("/companion/webauthn/current");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.True(page.Headers.CacheControl?.NoStore);
        // The served body's character count must equal htmlLength, which shows that the page
        // served is the one just rendered.
        Assert.Equal(body.GetProperty("htmlLength").GetInt32(), (await page.Content.ReadAsStringAsync()).Length);
    }

    [Fact]
    public async Task AppDownloadAndUpdateFallBackToTheNewestLocalApk()
    {
        var client = _factory.CreateApiClient();
        // With no APK in the default web root, the download is 404 and the update reports no
        // download URL.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/android/app/latest.apk")).StatusCode);
        var none = await client.GetFromJsonAsync<JsonElement>("/api/app-update");
        Assert.False(none.GetProperty("isAvailable").GetBoolean());
        Assert.Equal(JsonValueKind.Null, none.GetProperty("downloadUrl").ValueKind);

        var webRoot = Path.Combine(_factory.StorageRoot, "webroot");
        Directory.CreateDirectory(Path.Combine(webRoot, "downloads"));
        var older = Path.Combine(webRoot, "downloads", "old.apk");
        await File.WriteAllBytesAsync(older, [1, 2, 3]);
        // old.apk is backdated one day, so app.apk, written now, is the newest file, and its bytes
        // are the ones the download must return.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));
        byte[] apk = [80, 75, 3, 4, 42];
        await File.WriteAllBytesAsync(Path.Combine(webRoot, "app.apk"), apk);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(apk));

        // A derived factory points the "webroot" setting at the new folder and is disposed when
        // the test ends.
        using var withApk = _factory.WithWebHostBuilder(b => b.UseSetting("webroot", webRoot));
        client = withApk.CreateClient();
        // This client comes from the derived factory, so the API key header is added by hand.
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);

        var download = await client.GetAsync("/api/android/app/latest.apk");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(apk, await download.Content.ReadAsByteArrayAsync());
        Assert.Equal(sha256, download.Headers.GetValues("X-PersonalCloud-Android-Sha256").Single());

        var update = await client.GetFromJsonAsync<JsonElement>("/api/app-update");
        Assert.True(update.GetProperty("isAvailable").GetBoolean());
        // The update advertises the relative download route, and its hash and size describe the
        // same five bytes.
        Assert.Equal("/api/android/app/latest.apk", update.GetProperty("downloadUrl").GetString());
        Assert.Equal(sha256, update.GetProperty("sha256").GetString());
        Assert.Equal(apk.Length, update.GetProperty("sizeBytes").GetInt64());
    }

    /// <summary>
    /// A raw context is needed to choose the caller's remote IP address; Host is fixed to
    /// localhost, matching the pageUrl the test expects.
    /// </summary>
    private Task<HttpContext> PostCompanionPageAsync(IPAddress remoteAddress) => _factory.Server.SendAsync(c =>
    {
        c.Request.Method = HttpMethods.Post;
        c.Request.Path = "/api/webauthn/companion-page";
        c.Request.Host = new HostString("localhost");
        c.Request.Headers["X-Api-Key"] = ServerFactory.ApiKey;
        c.Connection.RemoteIpAddress = remoteAddress;
    });
}
