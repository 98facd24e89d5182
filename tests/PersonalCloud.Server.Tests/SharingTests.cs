/*
 * Exercises family members, albums and share links through the authenticated API, and the public
 * share pages under /s/{token}, on a host that adds a "photos" library. The constructor runs once
 * per test and rewrites two known files whose bytes later downloads are compared with. The sharing
 * index lives under the shared fixture's storage root, so members and shares created in one test
 * remain visible to later tests. The RemoteAddressFilter lets a request pose as another sender
 * through a header. Two tests edit or corrupt the index file on disk and then read it through a
 * fresh host.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace PersonalCloud.Server.Tests;

// Family profiles, albums and share links (CommandEndpoints) and the public /s/{token} pages.
public sealed class SharingTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// The plain fixture, used for its storage root and to build a new host that reloads the index
    /// from disk.
    /// </summary>
    private readonly ServerFactory _root;
    /// <summary>
    /// The host with the "photos" library and the header-driven remote address filter, used by most
    /// requests.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public SharingTests(ServerFactory factory)
    {
        _root = factory;
        _factory = WithLibrary(factory);
        var photos = Path.Combine(factory.StorageRoot, "Photos");
        Directory.CreateDirectory(photos);
        // a.jpg holds the 3 bytes 1, 2, 3 and b.jpg the 4 bytes 4, 5, 6, 7, which the download
        // assertions below expect.
        File.WriteAllBytes(Path.Combine(photos, "a.jpg"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(photos, "b.jpg"), [4, 5, 6, 7]);
    }

    // TestServer leaves the remote address empty (this machine); X-Test-Remote-Ip poses as another
    // sender.
    private static WebApplicationFactory<Program> WithLibrary(WebApplicationFactory<Program> factory) =>
        factory.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("PersonalCloud:Libraries:0:Id", "photos");
            builder.UseSetting("PersonalCloud:Libraries:0:RelativePath", "Photos");
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, RemoteAddressFilter>());
        });

    private sealed class RemoteAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                // Without the header the remote address is left as the test server sets it, which
                // is what lets Computer() act as this machine.
                if (context.Request.Headers.TryGetValue("X-Test-Remote-Ip", out var ip))
                    context.Connection.RemoteIpAddress = IPAddress.Parse(ip.ToString());
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    private HttpClient Computer()
    {
        // Cookie handling is off so an unlock cookie set for one request never rides along on a
        // later one; cookies are only sent when added by hand.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        return client;
    }

    private async Task<JsonElement> PostAsync(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        // On failure the response body is shown as the assertion message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<(string Token, string Url)> ShareAsync(object request)
    {
        var created = await PostAsync(Computer(), "/api/shares", request);
        var url = created.GetProperty("url").GetString()!;
        // The token is whatever follows the last slash of the returned URL; for example
        // ".../s/abc" gives "abc".
        return (url[(url.LastIndexOf('/') + 1)..], url);
    }

    private async Task<string> AlbumAsync()
    {
        var pc = Computer();
        var album = await PostAsync(pc, "/api/albums", new { name = "Tatil", description = "Yaz", ownerMemberId = "" });
        var id = album.GetProperty("id").GetString()!;
        await PostAsync(pc, $"/api/albums/{id}/items", new { libraryId = "photos", relativePath = "a.jpg" });
        // Adding both files gives the album the two items that FamilyProfilesAndAlbums checks for.
        await PostAsync(pc, $"/api/albums/{id}/items", new { libraryId = "photos", relativePath = "b.jpg" });
        return id;
    }

    [Fact]
    public async Task FamilyProfilesAndAlbums()
    {
        var pc = Computer();
        var anne = await PostAsync(pc, "/api/family", new { name = "Anne", role = "adult" });
        await PostAsync(pc, "/api/family", new { name = "Can", role = "child" });
        var id = anne.GetProperty("id").GetString();
        var patched = await pc.PatchAsJsonAsync($"/api/family/{id}", new { name = "Annem", role = "adult", canUpload = true, canDelete = false, active = true });
        Assert.Equal("Annem", (await patched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());
        var members = await pc.GetFromJsonAsync<JsonElement>("/api/family");
        // The owner member comes first in the list, ahead of the members added here.
        Assert.Equal("owner", members[0].GetProperty("role").GetString());
        // At least three entries are expected: owner, Anne and Can; members added by other tests
        // on the same storage root can make the count higher.
        Assert.True(members.GetArrayLength() >= 3);

        var albumId = await AlbumAsync();
        var access = await pc.PatchAsJsonAsync($"/api/albums/{albumId}/access", new { memberId = id, accessLevel = "view" });
        Assert.Equal(HttpStatusCode.OK, access.StatusCode);
        var albums = await pc.GetFromJsonAsync<JsonElement>("/api/albums");
        var album = albums.EnumerateArray().Single(a => a.GetProperty("id").GetString() == albumId);
        Assert.Equal(2, album.GetProperty("items").GetArrayLength());
        Assert.Contains(album.GetProperty("memberAccess").EnumerateArray(), a => a.GetProperty("accessLevel").GetString() == "view");

        // The computer role comes only from this machine.
        var remote = Computer();
        remote.DefaultRequestHeaders.Add("X-Test-Remote-Ip", "192.168.1.20");
        // The API key is valid, yet the request claiming a LAN sender is refused, so the key alone
        // does not grant the computer role.
        Assert.Equal(HttpStatusCode.Forbidden, (await remote.GetAsync("/api/family")).StatusCode);
    }

    [Fact]
    public async Task RefusedMemberUpdateChangesNothing()
    {
        var pc = Computer();
        var id = (await PostAsync(pc, "/api/family", new { name = "Dayi", role = "adult" })).GetProperty("id").GetString();
        // Promoting a member to owner is rejected with 400.
        var owner = await pc.PatchAsJsonAsync($"/api/family/{id}", new { name = "Dayim", role = "owner", canUpload = true, canDelete = true, active = true });
        Assert.Equal(HttpStatusCode.BadRequest, owner.StatusCode);
        var members = await pc.GetFromJsonAsync<JsonElement>("/api/family");
        var member = members.EnumerateArray().Single(m => m.GetProperty("id").GetString() == id);
        // Neither the new name nor the new role from the refused request is stored, so a refused
        // update leaves the member as it was.
        Assert.Equal(("Dayi", "adult"), (member.GetProperty("name").GetString(), member.GetProperty("role").GetString()));
    }

    [Fact]
    public async Task MalformedIndexIsKept()
    {
        // A separate factory with its own storage root, so the corrupted index cannot affect the
        // class fixture's tests.
        using var server = new ServerFactory();
        var index = Path.Combine(server.StorageRoot, ".phonetopc", "sharing", "index.json");
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        // The index is written as truncated JSON that cannot be parsed.
        await File.WriteAllTextAsync(index, "{\"members\": [");
        Assert.Equal(HttpStatusCode.InternalServerError, (await server.CreateApiClient().GetAsync("/api/family")).StatusCode);
        // The server answers 500 but leaves the unreadable index exactly as it was instead of
        // overwriting it.
        Assert.Equal("{\"members\": [", await File.ReadAllTextAsync(index));
    }

    [Fact]
    public async Task PasswordAlbumShareUnlocksPageItemsAndDownload()
    {
        var albumId = await AlbumAsync();
        // An album share has empty library and path fields, and its password guards both the page
        // and its items.
        var (token, url) = await ShareAsync(new { name = "Tatil", libraryId = "", relativePath = "", albumId, expiresInHours = 24, password = "parola123" });
        Assert.StartsWith("http://localhost/s/", url);
        var browser = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });

        var locked = await browser.GetStringAsync($"/s/{token}");
        Assert.Contains("type=\"password\"", locked);
        // Items of a locked share answer 401 until the password has been accepted.
        var items = await browser.GetAsync($"/s/{token}/file");
        Assert.Equal(HttpStatusCode.Unauthorized, items.StatusCode);

        var wrong = await browser.PostAsync($"/s/{token}", new FormUrlEncodedContent([new("password", "yanlis-parola")]));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // A wrong password yields 401 and no unlock cookie.
        Assert.False(wrong.Headers.Contains("Set-Cookie"));

        var unlocked = await browser.PostAsync($"/s/{token}", new FormUrlEncodedContent([new("password", "parola123")]));
        var page = await unlocked.Content.ReadAsStringAsync();
        Assert.Contains("a.jpg", page);
        // Only the name=value part before the first ';' is kept, which is the form a Cookie
        // request header expects.
        var cookie = unlocked.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        // The regex takes the href of the a.jpg link up to any query string; the path is relative
        // to /s/.
        var itemHref = System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"?]+)\">a.jpg").Groups[1].Value;

        var download = new HttpRequestMessage(HttpMethod.Get, $"/s/{itemHref}");
        download.Headers.Add("Cookie", cookie);
        Assert.Equal(new byte[] { 1, 2, 3 }, await (await browser.SendAsync(download)).Content.ReadAsByteArrayAsync());

        // download=1 returns the whole album as a zip, whose entry names are sorted before
        // comparing.
        var zipRequest = new HttpRequestMessage(HttpMethod.Get, $"/s/{token}?download=1");
        zipRequest.Headers.Add("Cookie", cookie);
        var zipResponse = await browser.SendAsync(zipRequest);
        using var zip = new ZipArchive(await zipResponse.Content.ReadAsStreamAsync());
        Assert.Equal(["a.jpg", "b.jpg"], zip.Entries.Select(e => e.Name).Order());
    }

    [Fact]
    public async Task FileShareWithoutPasswordHonoursDownloadLimitAndRevocation()
    {
        var (token, _) = await ShareAsync(new { name = "", libraryId = "photos", relativePath = "b.jpg", albumId = (string?)null, expiresInHours = 1, password = (string?)null, maxDownloads = 1 });
        var browser = _factory.CreateClient();
        // Viewing the page does not use up the single allowed download, since the first file
        // request below still succeeds.
        Assert.Contains("b.jpg", await browser.GetStringAsync($"/s/{token}"));
        Assert.Equal(new byte[] { 4, 5, 6, 7 }, await browser.GetByteArrayAsync($"/s/{token}/file"));
        // With maxDownloads set to 1, the second download is answered with 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, (await browser.GetAsync($"/s/{token}/file")).StatusCode);

        var pc = Computer();
        var shares = await pc.GetFromJsonAsync<JsonElement>("/api/shares");
        // The share list holds every share on this storage root, so this share is picked out by
        // its path.
        var shareId = shares.EnumerateArray().First(s => s.GetProperty("relativePath").GetString() == "b.jpg").GetProperty("id").GetString();
        (await pc.DeleteAsync($"/api/shares/{shareId}")).EnsureSuccessStatusCode();
        // Once the share is deleted, even its page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/s/{token}")).StatusCode);
    }

    [Fact]
    public async Task DeletedSharedFileShowsNotFound()
    {
        File.WriteAllBytes(Path.Combine(_root.StorageRoot, "Photos", "gone.jpg"), [8]);
        var (token, _) = await ShareAsync(new { name = "", libraryId = "photos", relativePath = "gone.jpg", expiresInHours = 1 });
        // The file is deleted after the share exists, so the share points at a missing file.
        File.Delete(Path.Combine(_root.StorageRoot, "Photos", "gone.jpg"));
        var browser = _factory.CreateClient();
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/s/{token}/file")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/s/{token}?download=1")).StatusCode);
        // The password post also answers 404 for a share whose file is gone, even though no
        // password was set.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.PostAsync($"/s/{token}", new FormUrlEncodedContent([new("password", "x")]))).StatusCode);
    }

    [Fact]
    public async Task ExpiredLinkShowsNotFound()
    {
        var (token, _) = await ShareAsync(new { name = "eski", libraryId = "photos", relativePath = "a.jpg", expiresInHours = 1 });
        var index = Path.Combine(_root.StorageRoot, ".phonetopc", "sharing", "index.json");
        var document = JsonNode.Parse(await File.ReadAllTextAsync(index))!;
        foreach (var share in document["shares"]!.AsArray())
        {
            // Every share in the index is set to have expired one minute ago, not only the one
            // just created.
            share!["expiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1);
        }
        await File.WriteAllTextAsync(index, document.ToJsonString());

        // A new host built on the same storage root loads the edited index from disk.
        await using var restarted = WithLibrary(_root);
        var response = await restarted.CreateClient().GetAsync($"/s/{token}");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await restarted.CreateClient().GetAsync($"/s/{token}/file")).StatusCode);
    }

    [Fact]
    public async Task CrossSitePostsAreRefused()
    {
        var (token, _) = await ShareAsync(new { name = "x", libraryId = "photos", relativePath = "a.jpg", expiresInHours = 1, password = "parola123" });
        var browser = _factory.CreateClient();
        var page = new HttpRequestMessage(HttpMethod.Post, $"/s/{token}") { Content = new FormUrlEncodedContent([new("password", "parola123")]) };
        page.Headers.Add("Origin", "https://evil.example");
        // A password post with a foreign Origin is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.SendAsync(page)).StatusCode);

        var item = new HttpRequestMessage(HttpMethod.Post, $"/s/{token}/file") { Content = new FormUrlEncodedContent([new("password", "parola123")]) };
        item.Headers.Add("Sec-Fetch-Site", "cross-site");
        // A Sec-Fetch-Site value of cross-site is enough for a 403 even when no Origin header is
        // sent.
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.SendAsync(item)).StatusCode);

        var sameSite = new HttpRequestMessage(HttpMethod.Post, $"/s/{token}/file") { Content = new FormUrlEncodedContent([new("password", "parola123")]) };
        sameSite.Headers.Add("Origin", "http://localhost");
        // With an Origin that matches the test host, posting the right password straight to the
        // file route returns 200.
        Assert.Equal(HttpStatusCode.OK, (await browser.SendAsync(sameSite)).StatusCode);
    }
}
