/*
 * Tests for library thumbnails, file streaming by path or by file id, region crops, folder
 * previews, storage summaries, the thumbnail cache with its warm-up queue and clean-up, and the
 * start-up access-token check. Every test in ThumbnailTests shares one ThumbnailServer and its
 * on-disk cache under .phonetopc/thumbnails. Tests that inspect the cache therefore clear it first
 * or assert ">= 1" rather than exact counts. Image responses are decoded with ImageSharp through
 * ReadImage, and checks compare pixel size and detected format.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PersonalCloud.Server.Tests;

// One server for the class: library "photos" (Photos/, synced) and library "root" (the whole
// storage root, not synced) so the vault folder is reachable through a library path.
public sealed class ThumbnailServer : IDisposable
{
    /// <summary>
    /// Holds the storage root. App is derived from it, and Dispose releases App before Inner.
    /// </summary>
    public ServerFactory Inner { get; } = new();
    public WebApplicationFactory<Program> App { get; }
    public string Photos => Path.Combine(Inner.StorageRoot, "Photos");

    public ThumbnailServer()
    {
        // Layout: Photos/a.jpg at 800x600 (4:3), Photos/Trip/b.png at 400x300 (also 4:3), a
        // non-image Photos/notes.txt, and .vault/config.json in the storage root to check that the
        // vault stays hidden.
        Directory.CreateDirectory(Path.Combine(Photos, "Trip"));
        Directory.CreateDirectory(Path.Combine(Inner.StorageRoot, ".vault"));
        SaveImage(Path.Combine(Photos, "a.jpg"), 800, 600);
        SaveImage(Path.Combine(Photos, "Trip", "b.png"), 400, 300);
        File.WriteAllText(Path.Combine(Photos, "notes.txt"), "not an image");
        File.WriteAllText(Path.Combine(Inner.StorageRoot, ".vault", "config.json"), "{\"secret\":true}");
        // Library "root" is given no RelativePath, and the class comment above takes it to be the
        // whole storage root, so ".vault/..." is a path that can be asked for through it.
        App = Inner.WithWebHostBuilder(builder => builder
            .UseSetting("PersonalCloud:Libraries:0:Id", "photos")
            .UseSetting("PersonalCloud:Libraries:0:RelativePath", "Photos")
            .UseSetting("PersonalCloud:Libraries:1:Id", "root")
            .UseSetting("PersonalCloud:Libraries:1:Sync", "false"));
    }

    /// <summary>
    /// Each call returns a new client carrying the API key.
    /// </summary>
    public HttpClient Client()
    {
        var client = App.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        return client;
    }

    /// <summary>
    /// ImageSharp chooses the encoder from the file extension, so ".jpg" writes JPEG and ".png"
    /// writes PNG. The image is one solid colour.
    /// </summary>
    public static void SaveImage(string path, int width, int height)
    {
        using var image = new Image<Rgb24>(width, height, new Rgb24(200, 80, 40));
        image.Save(path);
    }

    public void Dispose()
    {
        App.Dispose();
        Inner.Dispose();
    }
}

public sealed class ThumbnailTests(ThumbnailServer server) : IClassFixture<ThumbnailServer>
{
    private readonly HttpClient _client = server.Client();

    /// <summary>
    /// The status is checked first, so an error response fails here rather than as a decode error.
    /// The MIME type returned is the one ImageSharp detects from the bytes, not the Content-Type
    /// header.
    /// </summary>
    private static async Task<(int Width, int Height, string Format)> ReadImage(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        using var image = Image.Load(bytes, out var format);
        return (image.Width, image.Height, format.DefaultMimeType);
    }

    /// <summary>
    /// Also the folder that the clear and retention tests expect to be emptied.
    /// </summary>
    private string CacheRoot => Path.Combine(server.Inner.StorageRoot, ".phonetopc", "thumbnails");

    /// <summary>
    /// Returns 0 when the folder does not exist yet or has just been removed.
    /// </summary>
    private int CacheFileCount => Directory.Exists(CacheRoot) ? Directory.GetFiles(CacheRoot, "*", SearchOption.AllDirectories).Length : 0;

    [Fact]
    public async Task LibraryThumbnailIsClampedCachedAndRevalidated()
    {
        var url = "/api/libraries/photos/files/thumbnail?path=a.jpg&width=10&quality=5";
        var first = await _client.GetAsync(url);
        // The requested width of 10 is raised to 48, and a 4:3 source gives height 48 * 600 / 800
        // = 36.
        Assert.Equal((48, 36, "image/jpeg"), await ReadImage(first));
        var etag = first.Headers.ETag!.ToString();
        // Width 10 is clamped to 48 (0x30) and quality 5 to 20 (0x14); both are in the weak ETag.
        Assert.EndsWith("-30-14\"", etag);
        Assert.StartsWith("W/", etag);
        // ">= 1" because other tests on this shared server may already have cached entries.
        Assert.True(CacheFileCount >= 1);

        var again = await _client.GetAsync(url);
        // A repeat request returns byte-identical content.
        Assert.Equal(await first.Content.ReadAsByteArrayAsync(), await again.Content.ReadAsByteArrayAsync());

        var conditional = new HttpRequestMessage(HttpMethod.Get, url);
        conditional.Headers.TryAddWithoutValidation("If-None-Match", etag);
        // Sending the weak ETag back in If-None-Match gets 304 Not Modified instead of the image
        // again.
        Assert.Equal(HttpStatusCode.NotModified, (await _client.SendAsync(conditional)).StatusCode);
    }

    [Fact]
    public async Task LibraryThumbnailRejectsNonImagesAndUnknownPlaces()
    {
        // Each failure has its own status: a non-image gets 400, an unknown library gets 404, and
        // a path climbing out of the library gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/libraries/photos/files/thumbnail?path=notes.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/libraries/nope/files/thumbnail?path=a.jpg")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/libraries/photos/files/thumbnail?path=../../x.jpg")).StatusCode);
    }

    [Fact]
    public async Task FileStreamingServesLibraryFilesAndHidesTheVault()
    {
        // The response body must equal the file on disk, and caching is private for one day.
        var response = await _client.GetAsync("/api/asxvc?libraryId=photos&path=a.jpg");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Photos, "a.jpg")), await response.Content.ReadAsByteArrayAsync());
        Assert.Equal((true, TimeSpan.FromDays(1)), (response.Headers.CacheControl!.Private, response.Headers.CacheControl.MaxAge));
        // Adding v=1 makes the response cacheable as immutable.
        var pinned = await _client.GetAsync("/api/asxvc?libraryId=photos&path=a.jpg&v=1");
        Assert.Contains("immutable", pinned.Headers.CacheControl!.ToString());

        // This form puts the path in the URL and gives no libraryId. The 400x300 PNG comes back
        // unchanged, so Trip/b.png is resolved inside Photos.
        Assert.Equal((400, 300, "image/png"), await ReadImage(await _client.GetAsync("/api/asxvc/Trip/b.png")));

        // Through "root" the same photo is reached as Photos/a.jpg. The vault file is 404 both
        // when named directly and when reached through "..".
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/api/asxvc?libraryId=root&path=Photos/a.jpg")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/asxvc?libraryId=root&path=.vault/config.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/asxvc?libraryId=root&path=Photos/../.vault/config.json")).StatusCode);
    }

    [Fact]
    public async Task PhotoByIdIsStreamedAndThumbnailed()
    {
        // File ids are built from the full path with BackupMetadataService.CreateFileId.
        var id = BackupMetadataService.CreateFileId(Path.Combine(server.Photos, "a.jpg"));
        Assert.Equal((800, 600, "image/jpeg"), await ReadImage(await _client.GetAsync($"/api/tasji/{id}")));
        // The 800x600 original fitted into 100x100 keeps 4:3 and becomes 100x75.
        Assert.Equal((100, 75, "image/jpeg"), await ReadImage(await _client.GetAsync($"/api/etjtm?id={id}&maxWidth=100&maxHeight=100&quality=80")));
        // An id that no file produces gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/tasji/0123456789abcdef")).StatusCode);
    }

    [Fact]
    public async Task PhotoByIdHidesTheVaultOfALibraryKeptInTheStorageRoot()
    {
        // A second app on the same storage root whose only library, "root", has an empty
        // RelativePath, so every file under the root, the vault included, lies inside a library.
        using var rootLibrary = server.Inner.WithWebHostBuilder(builder => builder
            .UseSetting("PersonalCloud:Libraries:0:Id", "root")
            .UseSetting("PersonalCloud:Libraries:0:RelativePath", ""));
        var client = rootLibrary.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);

        var photo = BackupMetadataService.CreateFileId(Path.Combine(server.Photos, "a.jpg"));
        var vaultConfig = BackupMetadataService.CreateFileId(Path.Combine(server.Inner.StorageRoot, ".vault", "config.json"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/tasji/{photo}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/tasji/{vaultConfig}")).StatusCode);

        // A real image placed in the shared .vault folder. The 404 below therefore comes from its
        // location, not from its format.
        ThumbnailServer.SaveImage(Path.Combine(server.Inner.StorageRoot, ".vault", "kept.png"), 40, 30);
        var vaultImage = BackupMetadataService.CreateFileId(Path.Combine(server.Inner.StorageRoot, ".vault", "kept.png"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/etjtm?id={vaultImage}&maxWidth=100&maxHeight=100&quality=80")).StatusCode);
    }

    [Fact]
    public async Task LibraryAndRegionThumbnailsFitAndCrop()
    {
        // The 400x300 PNG fitted into 100x100 becomes 100x75, and it is returned as JPEG even
        // though the source is a PNG.
        Assert.Equal((100, 75, "image/jpeg"), await ReadImage(await _client.GetAsync("/api/hehkq?libraryId=photos&path=Trip/b.png&maxWidth=100&maxHeight=100&quality=50")));
        // The region 100,100 with size 200x100 lies inside the 800x600 photo and is under the 1600
        // bounds, so it comes back unscaled at 200x100.
        Assert.Equal((200, 100, "image/jpeg"), await ReadImage(await _client.GetAsync("/api/niclf?x=100&y=100&width=200&height=100&maxWidth=1600&maxHeight=1600&quality=80&libraryId=photos&path=a.jpg")));
        // A region reaching past the picture is cut at its edge: 800-700 by 600-500.
        Assert.Equal((100, 100, "image/jpeg"), await ReadImage(await _client.GetAsync("/api/waypv?x=700&y=500&width=5000&height=5000&maxWidth=1600&maxHeight=1600&quality=80")));
        // A non-image is 404 on this route, where the library thumbnail route answers 400.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/hehkq?libraryId=photos&path=notes.txt&maxWidth=100&maxHeight=100&quality=50")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/hehkq?libraryId=root&path=.vault/config.json&maxWidth=100&maxHeight=100&quality=50")).StatusCode);
    }

    [Fact]
    public async Task FolderPreviewsAreWebp()
    {
        // Previews are WebP. 200x150 is a 4:3 image fitted into 200x200, and the result is the
        // same for the bare route and for the folder photos/Trip.
        Assert.Equal((200, 150, "image/webp"), await ReadImage(await _client.GetAsync("/api/rhsbg?maxWidth=200&maxHeight=200&quality=60")));
        Assert.Equal((200, 150, "image/webp"), await ReadImage(await _client.GetAsync("/api/rhsbg/photos/Trip?maxWidth=200&maxHeight=200&quality=60")));
        // A library with no folder gives 400, and so does an unknown library.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/rhsbg/photos?maxWidth=200&maxHeight=200&quality=60")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/rhsbg/nolib/Trip?maxWidth=200&maxHeight=200&quality=60")).StatusCode);
    }

    [Fact]
    public async Task StorageSummariesCountFilesAndTheCacheCanBeCleared()
    {
        // Makes sure at least one cache file exists before the summary is read.
        await _client.GetAsync("/api/libraries/photos/files/thumbnail?path=Trip/b.png");
        var summary = await _client.GetFromJsonAsync<JsonElement>("/api/azil");
        var photos = summary.GetProperty("libraries").EnumerateArray().Single(item => item.GetProperty("id").GetString() == "photos");
        // 3 counts a.jpg, Trip/b.png and notes.txt, so the count includes files in subfolders and
        // non-images.
        Assert.Equal(3, photos.GetProperty("fileCount").GetInt64());
        Assert.True(summary.GetProperty("thumbnailCacheFileCount").GetInt64() >= 1);
        Assert.True(summary.GetProperty("diskTotalBytes").GetInt64() > 0);

        var policy = await _client.GetFromJsonAsync<JsonElement>("/api/oasvc");
        Assert.True(policy.GetProperty("supportsDuplicateSkip").GetBoolean());

        // The DELETE reports how many files it removed, and no cache file is left afterwards.
        var cleared = await (await _client.DeleteAsync("/api/bodthumbnails")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(cleared.GetProperty("deletedCount").GetInt32() >= 1);
        Assert.Equal(0, CacheFileCount);
    }

    [Fact]
    public async Task PlainStorageSummaryReportsTheThumbnailCache()
    {
        // A thumbnail with width 80 guarantees a cache entry. The plain summary must report the
        // same cache byte total as the full one.
        await _client.GetAsync("/api/libraries/photos/files/thumbnail?path=a.jpg&width=80");
        var summary = await _client.GetFromJsonAsync<JsonElement>("/api/azil");
        var plain = await _client.GetFromJsonAsync<JsonElement>("/api/eulk");
        Assert.True(plain.GetProperty("thumbnailCacheFileCount").GetInt64() >= 1);
        Assert.Equal(summary.GetProperty("thumbnailCacheBytes").GetInt64(), plain.GetProperty("thumbnailCacheBytes").GetInt64());
    }

    [Fact]
    public async Task QueuedFilesGetTheirThumbnailInTheBackground()
    {
        // The cache is cleared first, so any cache file that appears later was made by the queue.
        await _client.DeleteAsync("/api/bodthumbnails");
        server.App.Services.GetRequiredService<ThumbnailWarmupQueue>().Queue(new ThumbnailWarmupItem(Path.Combine(server.Photos, "a.jpg")));
        // Polls up to 100 times with 100 ms pauses, about 10 seconds.
        for (var attempt = 0; attempt < 100 && CacheFileCount == 0; attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(CacheFileCount >= 1);
    }

    [Fact]
    public async Task QueuedImageStillOpenForWritingGetsItsThumbnailOnceClosed()
    {
        await _client.DeleteAsync("/api/bodthumbnails");
        var path = Path.Combine(server.Photos, "Trip", "b.png");
        // The image is opened with FileShare.None and held for 500 ms while it is queued. The
        // thumbnail must still appear after the handle closes, so a file that is busy when first
        // tried does not lose its queue item.
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            server.App.Services.GetRequiredService<ThumbnailWarmupQueue>().Queue(new ThumbnailWarmupItem(path));
            await Task.Delay(500);
        }

        for (var attempt = 0; attempt < 100 && CacheFileCount == 0; attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(CacheFileCount >= 1);
    }

    [Fact]
    public async Task CacheEntriesPastRetentionAreRemoved()
    {
        await _client.GetAsync("/api/libraries/photos/files/thumbnail?path=a.jpg&width=64");
        // Reads the same "PersonalCloud" configuration section the app uses, so the retention days
        // match the server's.
        var options = server.App.Services.GetRequiredService<IConfiguration>().GetSection("PersonalCloud").Get<PersonalCloudOptions>()!;
        var cache = server.App.Services.GetRequiredService<ThumbnailCacheService>();
        // A freshly written entry is within retention, so nothing is deleted.
        Assert.Equal(0, cache.CleanupExpired(options).DeletedCount);

        foreach (var file in Directory.GetFiles(CacheRoot, "*", SearchOption.AllDirectories))
        {
            // Back-dating every entry by the retention period plus one day puts them all past the
            // limit.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-(options.ThumbnailCacheRetentionDays + 1)));
        }

        Assert.True(cache.CleanupExpired(options).DeletedCount >= 1);
        Assert.Equal(0, CacheFileCount);
    }

    [Fact]
    public void StartFailsWhenAnAccessTokenIsRequiredButNoneExists()
    {
        // A GUID in the name ensures the token file does not exist yet.
        var tokenFile = Path.Combine(server.Inner.StorageRoot, "token-" + Guid.NewGuid().ToString("N"));
        using var missing = server.Inner.WithWebHostBuilder(builder => builder
            .UseSetting("PersonalCloud:RequireAccessToken", "true")
            .UseSetting("PersonalCloud:AccessTokenPath", tokenFile));
        // The host starts on CreateClient, which is expected to throw with "RequireAccessToken" in
        // its text. If no exception is thrown, Record.Exception returns null, the text is null and
        // Contains fails.
        Assert.Contains("RequireAccessToken", Record.Exception(() => missing.CreateClient())?.ToString());

        // Once the token file exists, the same settings let the host start.
        File.WriteAllText(tokenFile, "a-token\n");
        using var present = server.Inner.WithWebHostBuilder(builder => builder
            .UseSetting("PersonalCloud:RequireAccessToken", "true")
            .UseSetting("PersonalCloud:AccessTokenPath", tokenFile));
        Assert.NotNull(present.CreateClient());
    }
}
