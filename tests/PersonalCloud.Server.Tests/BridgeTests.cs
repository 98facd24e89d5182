/*
 * Integration tests drive the phone bridge, companion and resumable-transfer endpoints over HTTP,
 * against a test server whose first library is configured as id docs at folder Docs. Phone clients
 * come from PhoneAsync, which sets the API key and a client id and makes one devices call before
 * any test step. Transfer tests open an upload with CreateTransferAsync and then send each piece
 * through ChunkAsync, which puts the offset and hash in headers. Replies are read as raw
 * JsonElement values, and the transfer tests also check files on disk under LibraryRoot. Device
 * ids and file names differ from test to test because the ServerFactory fixture and its storage
 * root are shared across the class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PersonalCloud.Server.Tests;

// Phone bridge (Program.Files), command/companion endpoints and resumable transfers (Program.SmartMediaAndTransfers).
public sealed class BridgeTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// A per-instance copy of the shared fixture with one extra setting: library 0 is mapped to id
    /// docs and folder Docs, which the transfer tests send as libraryId.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public BridgeTests(ServerFactory factory)
    {
        // The settings use configuration-key syntax, so index 0 makes this library the first entry
        // in the library list.
        _factory = factory.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("PersonalCloud:Libraries:0:Id", "docs");
            builder.UseSetting("PersonalCloud:Libraries:0:RelativePath", "Docs");
        });
        // Has to use the same folder name as the RelativePath setting above, because the transfer
        // tests read and write real files under this path.
        LibraryRoot = Path.Combine(factory.StorageRoot, "Docs");
    }

    private string LibraryRoot { get; }

    // A phone: API key plus its client id; the first call records the device as paired.
    private async Task<HttpClient> PhoneAsync(string deviceId)
    {
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        // Only the client id header separates one device from another.
        // DeviceRoutesNeedAPairedDevice shows that the key alone is refused on device routes.
        client.DefaultRequestHeaders.Add("X-PhoneToPC-Client-Id", deviceId);
        (await client.GetAsync("/api/mobile-bridge/devices")).EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>
    /// Holds a single item, img1 under DCIM. The push test finds it with path=DCIM and the pull
    /// test asks for it by itemId. Its size of 5 matches the five bytes uploaded in the pull test.
    /// </summary>
    private static object Inventory(string deviceId) => new
    {
        deviceId,
        deviceName = "Pixel",
        platform = "Android",
        batteryPercent = 80,
        isCharging = false,
        availableBytes = 1000,
        items = new[]
        {
            new { id = "img1", name = "a.jpg", relativePath = "DCIM/a.jpg", contentType = "image/jpeg", size = 5, modifiedAtUtc = DateTimeOffset.UtcNow, kind = "image" }
        }
    };

    /// <summary>
    /// Produces lowercase hex of SHA-256. It is used for whole-file hashes in transfer creation and
    /// for per-chunk hashes in query strings and headers.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Push path: the PC queues a file for the phone, the phone claims the command, reads the
    /// content in ranges, and reports completion.
    /// </summary>
    [Fact]
    public async Task PhoneReportsInventoryAndReceivesPushedFileInChunks()
    {
        var phone = await PhoneAsync("phone-push");
        (await phone.PostAsJsonAsync("/api/mobile-bridge/inventory", Inventory("phone-push"))).EnsureSuccessStatusCode();
        var devices = await phone.GetFromJsonAsync<JsonElement>("/api/mobile-bridge/devices");
        // itemCount is 1 here because the inventory just posted holds one item.
        Assert.Contains(devices.EnumerateArray(), d => d.GetProperty("deviceId").GetString() == "phone-push" && d.GetProperty("itemCount").GetInt32() == 1);
        var inventory = await phone.GetFromJsonAsync<JsonElement>("/api/mobile-bridge/devices/phone-push/inventory?path=DCIM");
        Assert.Equal("img1", inventory.GetProperty("items")[0].GetProperty("id").GetString());

        var bytes = "hello phone"u8.ToArray();
        using var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "note.txt" } };
        var pushed = await (await phone.PostAsync("/api/mobile-bridge/devices/phone-push/push", form)).Content.ReadFromJsonAsync<JsonElement>();
        var id = pushed.GetProperty("id").GetString();

        // A claim returns an array of commands. The pushed file is the only pending command for
        // this device, so it comes first.
        var claimed = await (await phone.PostAsJsonAsync("/api/mobile-bridge/claim", new { deviceId = "phone-push" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(id, claimed[0].GetProperty("id").GetString());
        // "hello phone" is 11 bytes, so offset 0 with length 6 returns "hello ".
        var first = await phone.GetByteArrayAsync($"/api/mobile-bridge/commands/{id}/content?offset=0&length=6");
        // The length of 100 goes past the 5 remaining bytes. The two reads only add up to the
        // original bytes if the server returns what is left instead of failing.
        var rest = await phone.GetByteArrayAsync($"/api/mobile-bridge/commands/{id}/content?offset=6&length=100");
        Assert.Equal(bytes, first.Concat(rest).ToArray());

        // Completion goes through the general commands route, not a mobile-bridge route.
        var done = await (await phone.PostAsJsonAsync($"/api/commands/{id}/complete", new { success = true })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("completed", done.GetProperty("status").GetString());
    }

    /// <summary>
    /// Pull path: the PC asks for img1, the phone claims the request and uploads the bytes in
    /// chunks, each with its own hash.
    /// </summary>
    [Fact]
    public async Task PcPullsFileThatPhoneUploadsInChunks()
    {
        var phone = await PhoneAsync("phone-pull");
        (await phone.PostAsJsonAsync("/api/mobile-bridge/inventory", Inventory("phone-pull"))).EnsureSuccessStatusCode();
        var pull = await (await phone.PostAsJsonAsync("/api/mobile-bridge/devices/phone-pull/pull", new { deviceId = "phone-pull", itemId = "img1" })).Content.ReadFromJsonAsync<JsonElement>();
        var id = pull.GetProperty("id").GetString();
        // Claims the pull command for the phone before any chunk is sent. The response is not
        // checked.
        await phone.PostAsJsonAsync("/api/mobile-bridge/claim", new { deviceId = "phone-pull" });

        byte[] bytes = [1, 2, 3, 4, 5];
        // Each chunk is hashed on its own. bytes[..3] covers offsets 0–2, so the next chunk has to
        // start at offset 3.
        var part1 = await phone.PostAsync($"/api/commands/{id}/pull-chunk?offset=0&totalSize=5&sha256={Sha(bytes[..3])}", new ByteArrayContent(bytes[..3]));
        Assert.Equal("running", (await part1.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        var part2 = await phone.PostAsync($"/api/commands/{id}/pull-chunk?offset=3&totalSize=5&sha256={Sha(bytes[3..])}", new ByteArrayContent(bytes[3..]));
        // 3 + 2 bytes reaches totalSize 5, which is when the status changes from running to
        // completed.
        Assert.Equal("completed", (await part2.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        Assert.Equal(bytes, await phone.GetByteArrayAsync($"/api/commands/{id}/content"));
        // A negative offset is rejected with 400 as a problem-details body, even after the command
        // has completed.
        var negative = await phone.PostAsync($"/api/commands/{id}/pull-chunk?offset=-1&totalSize=5&sha256=aa", new ByteArrayContent(bytes));
        Assert.Equal(HttpStatusCode.BadRequest, negative.StatusCode);
        Assert.Equal("application/problem+json", negative.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// One companion batch carries a notification and a clipboard entry. PC-side actions on them
    /// then become commands the phone claims.
    /// </summary>
    [Fact]
    public async Task CompanionMirrorsNotificationsClipboardAndReplies()
    {
        var phone = await PhoneAsync("phone-comp");
        var batch = new
        {
            deviceId = "phone-comp",
            notifications = new[] { new { id = "n1", packageName = "com.chat", appName = "Chat", title = "Ali", text = "Selam", postedAtUtc = DateTimeOffset.UtcNow, canReply = true } },
            clipboard = new { text = "copied", contentType = "text/plain", createdAtUtc = DateTimeOffset.UtcNow }
        };
        (await phone.PostAsJsonAsync("/api/companion/events", batch)).EnsureSuccessStatusCode();
        var notifications = await phone.GetFromJsonAsync<JsonElement>("/api/device/phone-comp/notifications");
        Assert.Equal("Selam", notifications[0].GetProperty("text").GetString());
        var clipboard = await phone.GetFromJsonAsync<JsonElement>("/api/device/clipboard/latest");
        // The latest-clipboard route returns an array, so the test only asks that it contains the
        // entry.
        Assert.Contains(clipboard.EnumerateArray(), e => e.GetProperty("text").GetString() == "copied");

        (await phone.PostAsJsonAsync("/api/device/notifications/n1/reply", new { text = "Merhaba" })).EnsureSuccessStatusCode();
        (await phone.PostAsJsonAsync("/api/device/phone-comp/clipboard", new { text = "https://example.org", contentType = "text/plain" })).EnsureSuccessStatusCode();
        // The reply and the clipboard push each queue one command. A limit of 5 is enough to claim
        // both at once.
        var commands = await (await phone.PostAsJsonAsync("/api/companion/commands/claim", new { deviceId = "phone-comp", limit = 5 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, commands.GetArrayLength());
        // Order() sorts the types, so the check does not depend on the order the server returns
        // them in. The text pushed to the clipboard is expected to come back as an open-url
        // command.
        Assert.Equal(["notification-reply", "open-url"], commands.EnumerateArray().Select(c => c.GetProperty("type").GetString()).Order());

        // A claimed command is not handed out a second time.
        var again = await (await phone.PostAsJsonAsync("/api/companion/commands/claim", new { deviceId = "phone-comp", limit = 5 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, again.GetArrayLength());
        // Any of the claimed commands can be completed. The first one is used.
        var id = commands[0].GetProperty("id").GetString();
        var done = await phone.PostAsJsonAsync($"/api/companion/commands/{id}/complete", new { success = true });
        Assert.Equal("completed", (await done.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
    }

    /// <summary>
    /// The phone-r1 client also posts events for phone-r2. phone-r2 is posted first and phone-r1
    /// last, so the reply reaching phone-r2 shows the deviceId query chose the device, not the most
    /// recent notification.
    /// </summary>
    [Fact]
    public async Task ReplyGoesToTheNamedDeviceWhenTwoShareANotificationId()
    {
        var phone = await PhoneAsync("phone-r1");
        foreach (var deviceId in new[] { "phone-r2", "phone-r1" })
        {
            var batch = new { deviceId, notifications = new[] { new { id = "shared", packageName = "com.chat", appName = "Chat", title = "Ali", text = "Selam", postedAtUtc = DateTimeOffset.UtcNow, canReply = true } } };
            (await phone.PostAsJsonAsync("/api/companion/events", batch)).EnsureSuccessStatusCode();
        }

        var reply = await phone.PostAsJsonAsync("/api/device/notifications/shared/reply?deviceId=phone-r2", new { text = "Merhaba" });
        Assert.Equal("phone-r2", (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("deviceId").GetString());
    }

    /// <summary>
    /// Three callers are compared: no key gives 401, a key without a client id gives 403, and a
    /// paired phone gets 200.
    /// </summary>
    [Fact]
    public async Task DeviceRoutesNeedAPairedDevice()
    {
        var keyOnly = _factory.CreateClient();
        keyOnly.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        Assert.Equal(HttpStatusCode.Forbidden, (await keyOnly.GetAsync("/api/device/clipboard/latest")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/api/device/clipboard/latest")).StatusCode);

        var phone = await PhoneAsync("phone-roles");
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync("/api/device/clipboard/latest")).StatusCode);
    }

    /// <summary>
    /// Opens an upload of the given bytes into folder "in" of library docs, with 256 KiB chunks and
    /// a whole-file hash. It checks the 201 and its Location, then returns the keyed client so the
    /// chunk calls that follow use the same credentials.
    /// </summary>
    private async Task<(HttpClient Client, string Id)> CreateTransferAsync(string name, byte[] bytes, bool overwrite = false)
    {
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        var created = await client.PostAsJsonAsync("/api/transfers", new
        {
            libraryId = "docs", fileName = name, totalBytes = bytes.Length, relativePath = "in", chunkSize = 256 * 1024, sha256 = Sha(bytes), overwrite
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        Assert.Equal("/api/transfers/" + id, created.Headers.Location?.OriginalString);
        return (client, id);
    }

    /// <summary>
    /// The offset and chunk hash travel in headers. A sha argument replaces the real hash so a test
    /// can send a mismatching one.
    /// </summary>
    private static Task<HttpResponseMessage> ChunkAsync(HttpClient client, string id, long offset, byte[] chunk, string? sha = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/transfers/{id}/chunks") { Content = new ByteArrayContent(chunk) };
        request.Headers.Add("X-PhoneToPC-Offset", offset.ToString());
        request.Headers.Add("X-PhoneToPC-Chunk-Sha256", sha ?? Sha(chunk));
        return client.SendAsync(request);
    }

    /// <summary>
    /// 600 KiB split at 256 KiB gives chunks of 262144, 262144 and 90112 bytes. An existing "old"
    /// file with overwrite true checks that the replaced content is kept as a version.
    /// </summary>
    [Fact]
    public async Task TransferUploadsInThreeChunksWithPauseAndVersionsOldFile()
    {
        var bytes = RandomNumberGenerator.GetBytes(600 * 1024);
        Directory.CreateDirectory(Path.Combine(LibraryRoot, "in"));
        await File.WriteAllTextAsync(Path.Combine(LibraryRoot, "in", "big.txt"), "old");
        var (client, id) = await CreateTransferAsync("big.txt", bytes, overwrite: true);

        (await ChunkAsync(client, id, 0, bytes[..(256 * 1024)])).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/transfers/{id}/pause", null)).EnsureSuccessStatusCode();
        // While the transfer is paused, the second chunk is refused with 400. After resume, the
        // same chunk at the same offset is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await ChunkAsync(client, id, 256 * 1024, bytes[(256 * 1024)..(512 * 1024)])).StatusCode);
        (await client.PostAsync($"/api/transfers/{id}/resume", null)).EnsureSuccessStatusCode();
        (await ChunkAsync(client, id, 256 * 1024, bytes[(256 * 1024)..(512 * 1024)])).EnsureSuccessStatusCode();
        (await ChunkAsync(client, id, 512 * 1024, bytes[(512 * 1024)..])).EnsureSuccessStatusCode();

        var done = await (await client.PostAsync($"/api/transfers/{id}/complete", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("completed", done.GetProperty("status").GetString());
        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(LibraryRoot, "in", "big.txt")));
        // Versions are stored in .phonetopc beside the library folder, under the storage root, and
        // the search goes through all subfolders.
        var versions = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(LibraryRoot)!, ".phonetopc"), "*", SearchOption.AllDirectories);
        Assert.Contains(versions, path => File.ReadAllText(path) == "old");
        var list = await client.GetFromJsonAsync<JsonElement>("/api/transfers");
        Assert.Contains(list.EnumerateArray(), t => t.GetProperty("id").GetString() == id);
    }

    /// <summary>
    /// The upload is 300 KiB, but only the first 2000 bytes are ever sent before the cancel.
    /// </summary>
    [Fact]
    public async Task TransferRejectsWrongOffsetBadHashAndCancels()
    {
        var bytes = RandomNumberGenerator.GetBytes(300 * 1024);
        var (client, id) = await CreateTransferAsync("rej.txt", bytes);
        (await ChunkAsync(client, id, 0, bytes[..1000])).EnsureSuccessStatusCode();

        var wrongOffset = await ChunkAsync(client, id, 5000, bytes[5000..6000]);
        Assert.Equal(HttpStatusCode.Conflict, wrongOffset.StatusCode);
        // The 409 body reports the offset the server expects next: the 1000 bytes already
        // received.
        Assert.Equal(1000, (await wrongOffset.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("expectedOffset").GetInt64());

        // Sha([1]) is the hash of a different byte array, so the server answers 422. The retry
        // with the real hash that follows is accepted at offset 1000, which shows the bad chunk
        // did not move the offset forward.
        var badHash = await ChunkAsync(client, id, 1000, bytes[1000..2000], Sha([1]));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, badHash.StatusCode);
        (await ChunkAsync(client, id, 1000, bytes[1000..2000])).EnsureSuccessStatusCode();

        var canceled = await (await client.PostAsync($"/api/transfers/{id}/cancel", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("canceled", canceled.GetProperty("status").GetString());
        // A canceled transfer leaves no file at its destination.
        Assert.False(File.Exists(Path.Combine(LibraryRoot, "in", "rej.txt")));
    }

    /// <summary>
    /// Resume after cancel still returns success, but the transfer does not take data again: the
    /// next chunk is refused with 400.
    /// </summary>
    [Fact]
    public async Task TransferResumedAfterCancelRejectsTheNextChunk()
    {
        var bytes = RandomNumberGenerator.GetBytes(2000);
        var (client, id) = await CreateTransferAsync("resumed.txt", bytes);
        (await ChunkAsync(client, id, 0, bytes[..1000])).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/transfers/{id}/cancel", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"/api/transfers/{id}/resume", null)).EnsureSuccessStatusCode();

        Assert.Equal(HttpStatusCode.BadRequest, (await ChunkAsync(client, id, 1000, bytes[1000..])).StatusCode);
    }
}
