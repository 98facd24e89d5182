/*
 * Tests for the password vault API, plus one duplicate-photo scan. Each test builds its own
 * ServerFactory, so the vault starts unconfigured. SetUpAsync configures the vault with Password
 * and two recovery questions and returns a session token. WithSession attaches a token to a
 * request, and UploadAsync stores a file with it. Vault routes are called on clients from
 * CreateApiClient and, except for status, setup, unlock and recover, also carry the session
 * header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Tests;

public sealed class VaultTests
{
    /// <summary>
    /// The request header that carries the vault session token.
    /// </summary>
    private const string Session = "X-PhoneToPC-Vault-Session";
    /// <summary>
    /// 21 characters long; setup accepts it, while "short" is refused later.
    /// </summary>
    private const string Password = "correct horse battery";

    /// <summary>
    /// Each answer is tied to its question by index. The recovery test sends answers by index with
    /// empty question text.
    /// </summary>
    private static readonly object Recovery = new[]
    {
        new { index = 0, question = "First pet?", answer = "Rex" },
        new { index = 1, question = "Home town?", answer = "Izmir" },
    };

    /// <summary>
    /// Asserts 200 and returns vaultSessionToken. The vault is unlocked right after setup.
    /// </summary>
    private static async Task<string> SetUpAsync(HttpClient client)
    {
        var response = await client.PostAsJsonAsync("/api/asxvc/vault/setup", new { password = Password, recovery = Recovery });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("vaultSessionToken").GetString()!;
    }

    /// <summary>
    /// The header goes on the single request, not on the client, so each call can use a different
    /// or stale token.
    /// </summary>
    private static HttpRequestMessage WithSession(HttpMethod method, string url, string token, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Add(Session, token);
        return request;
    }

    /// <summary>
    /// Sends the bytes as the multipart field "file" under the given name. The returned id names
    /// the blob file and the item routes.
    /// </summary>
    private static async Task<string> UploadAsync(HttpClient client, string token, string name, byte[] bytes)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", name);
        var response = await client.SendAsync(WithSession(HttpMethod.Post, "/api/asxvc/vault/items", token, form));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task Setup_reports_status_and_rejects_missing_recovery()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();

        var before = await client.GetFromJsonAsync<JsonElement>("/api/asxvc/vault/status");
        // Before setup, status reports the vault as not configured.
        Assert.False(before.GetProperty("configured").GetBoolean());

        // Setup without recovery questions is refused with 400.
        var missing = await client.PostAsJsonAsync("/api/asxvc/vault/setup", new { password = Password });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        var token = await SetUpAsync(client);
        // Read with the new session, status shows an unlocked vault and lists the two questions in
        // order, without their answers.
        var status = await (await client.SendAsync(WithSession(HttpMethod.Get, "/api/asxvc/vault/status", token))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(status.GetProperty("configured").GetBoolean());
        Assert.False(status.GetProperty("locked").GetBoolean());
        Assert.Equal(["First pet?", "Home town?"], status.GetProperty("recoveryQuestions").EnumerateArray().Select(item => item.GetString()));

        // Setting up a vault that is already configured is refused with 400.
        var again = await client.PostAsJsonAsync("/api/asxvc/vault/setup", new { password = Password, recovery = Recovery });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
    }

    [Fact]
    public async Task Items_are_stored_encrypted_read_back_listed_and_deleted()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var token = await SetUpAsync(client);
        // 1,500,000 bytes of i * 7 cut to one byte, a repeating pattern that the round trip must
        // reproduce exactly.
        var first = Enumerable.Range(0, 1_500_000).Select(i => (byte)(i * 7)).ToArray();
        var firstId = await UploadAsync(client, token, "passport.jpg", first);
        var secondId = await UploadAsync(client, token, "notes.txt", "secret text"u8.ToArray());

        // Each item is stored as .vault/blobs/{id}.vault, and the plaintext must not appear in it.
        var blob = await File.ReadAllBytesAsync(Path.Combine(factory.StorageRoot, ".vault", "blobs", secondId + ".vault"));
        Assert.DoesNotContain("secret text", System.Text.Encoding.UTF8.GetString(blob));

        var content = await client.SendAsync(WithSession(HttpMethod.Get, $"/api/asxvc/vault/items/{firstId}/content", token));
        Assert.Equal(HttpStatusCode.OK, content.StatusCode);
        Assert.Equal(first, await content.Content.ReadAsByteArrayAsync());

        var deleted = await client.SendAsync(WithSession(HttpMethod.Delete, $"/api/asxvc/vault/items/{firstId}", token));
        // Deleting returns 204, removes the blob file, and makes the content route return 404.
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.False(File.Exists(Path.Combine(factory.StorageRoot, ".vault", "blobs", firstId + ".vault")));
        var missing = await client.SendAsync(WithSession(HttpMethod.Get, $"/api/asxvc/vault/items/{firstId}/content", token));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

        // The listing holds only the item that was not deleted.
        var list = await (await client.SendAsync(WithSession(HttpMethod.Get, "/api/asxvc/vault/items", token))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("notes.txt", Assert.Single(list.EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Lock_unlock_and_password_change()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var token = await SetUpAsync(client);

        // Ending the session returns 204. The old token is then refused with 401 both for reading
        // items and for changing the password.
        Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(WithSession(HttpMethod.Delete, "/api/asxvc/vault/session", token))).StatusCode);
        var locked = await client.SendAsync(WithSession(HttpMethod.Get, "/api/asxvc/vault/items", token));
        Assert.Equal(HttpStatusCode.Unauthorized, locked.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(WithSession(HttpMethod.Put, "/api/asxvc/vault/password", token, JsonContent.Create(new { newPassword = "another long password" })))).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/asxvc/vault/unlock", new { password = "wrong password!" })).StatusCode);
        // An unlock with no password is 401 like a wrong one, not 400.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/asxvc/vault/unlock", new { })).StatusCode);
        var unlocked = await client.PostAsJsonAsync("/api/asxvc/vault/unlock", new { password = Password });
        Assert.Equal(HttpStatusCode.OK, unlocked.StatusCode);
        // A successful unlock issues a new token, which the password change below uses.
        token = (await unlocked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("vaultSessionToken").GetString()!;

        // "short" (5 characters) is refused with 400.
        var tooShort = await client.SendAsync(WithSession(HttpMethod.Put, "/api/asxvc/vault/password", token, JsonContent.Create(new { newPassword = "short" })));
        Assert.Equal(HttpStatusCode.BadRequest, tooShort.StatusCode);
        var changed = await client.SendAsync(WithSession(HttpMethod.Put, "/api/asxvc/vault/password", token, JsonContent.Create(new { newPassword = "another long password" })));
        Assert.Equal(HttpStatusCode.NoContent, changed.StatusCode);
        // After the change the new password unlocks the vault and the old one is refused.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/asxvc/vault/unlock", new { password = "another long password" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/asxvc/vault/unlock", new { password = Password })).StatusCode);
    }

    [Fact]
    public async Task Download_started_before_a_lock_reads_to_the_end()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var token = await SetUpAsync(client);
        // 3,500,000 bytes of i * 13 cut to one byte.
        var bytes = Enumerable.Range(0, 3_500_000).Select(i => (byte)(i * 13)).ToArray();
        var id = await UploadAsync(client, token, "video.bin", bytes);

        // ResponseHeadersRead returns once the headers arrive and leaves the body unread. The lock
        // sent next happens while the download is in progress, yet the whole body must still
        // arrive intact.
        var response = await client.SendAsync(WithSession(HttpMethod.Get, $"/api/asxvc/vault/items/{id}/content", token), HttpCompletionOption.ResponseHeadersRead);
        await client.SendAsync(WithSession(HttpMethod.Delete, "/api/asxvc/vault/session", token));
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Recovery_answers_unlock_only_when_right()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var token = await SetUpAsync(client);
        var id = await UploadAsync(client, token, "a.bin", [1, 2, 3]);

        // The first answer is right and the second is wrong, which gives 401, so every answer has
        // to match.
        var wrong = await client.PostAsJsonAsync("/api/asxvc/vault/recover", new { answers = new[] { new { index = 0, question = "", answer = "Rex" }, new { index = 1, question = "", answer = "Ankara" } } });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // An empty body is also 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/asxvc/vault/recover", new { })).StatusCode);

        // Answers are compared trimmed and case-insensitively.
        var right = await client.PostAsJsonAsync("/api/asxvc/vault/recover", new { answers = new[] { new { index = 0, question = "", answer = " rex" }, new { index = 1, question = "", answer = "IZMIR " } } });
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        // Recovery issues a session token that reads stored content like a normal unlock.
        var recovered = (await right.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("vaultSessionToken").GetString()!;
        var content = await client.SendAsync(WithSession(HttpMethod.Get, $"/api/asxvc/vault/items/{id}/content", recovered));
        Assert.Equal(new byte[] { 1, 2, 3 }, await content.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Duplicate_scan_groups_identical_photos_across_the_library()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        // Uses the first library from the options the app itself reads, so the files land where
        // the scan looks.
        var library = factory.Services.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue.Libraries[0];
        var folder = Path.Combine(factory.StorageRoot, library.RelativePath);
        Directory.CreateDirectory(Path.Combine(folder, "copies"));
        // Eight bytes starting with 0xFF 0xD8, the JPEG start-of-image marker.
        byte[] photo = [0xFF, 0xD8, 1, 2, 3, 4, 5, 6];
        await File.WriteAllBytesAsync(Path.Combine(folder, "a.jpg"), photo);
        await File.WriteAllBytesAsync(Path.Combine(folder, "copies", "a copy.jpg"), photo);
        // The same 8-byte size but different content, so size alone does not make a duplicate.
        await File.WriteAllBytesAsync(Path.Combine(folder, "same-size.jpg"), [0xFF, 0xD8, 9, 9, 9, 9, 9, 9]);
        // The same bytes as the photo but a .txt name, so it is not scanned.
        await File.WriteAllBytesAsync(Path.Combine(folder, "not-a-photo.txt"), photo);

        var scan = await client.GetFromJsonAsync<JsonElement>("/api/ioxvo");
        // 3 counts the three .jpg files and leaves out the text file.
        Assert.Equal(3, scan.GetProperty("scannedPhotoCount").GetInt32());
        var group = Assert.Single(scan.GetProperty("groups").EnumerateArray());
        Assert.Equal(2, group.GetProperty("count").GetInt32());
        // The reclaimable space is one extra copy: 8 bytes.
        Assert.Equal(photo.Length, group.GetProperty("reclaimableBytes").GetInt64());
        // Paths use forward slashes and are sorted before comparison.
        Assert.Equal(["a.jpg", "copies/a copy.jpg"], group.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("relativePath").GetString()).Order());
    }
}
