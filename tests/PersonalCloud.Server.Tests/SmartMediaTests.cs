/*
 * Integration tests for the smart media index. Each test writes photos into a "Photos" library
 * under a test server's storage root and starts the app through WithPhotosLibrary. It then polls
 * GET /api/smart-media with WaitForAsync until the background scan reaches the wanted state, and
 * asserts on that JSON snapshot. SmartMediaTests share one server through SmartMediaFixture, so
 * their assertions have to hold in any test order and must tolerate files or labels that other
 * tests add. SmartMediaStartupTests build a fresh server per test because they seed the index
 * file, change settings or need a first scan of known files. SmartMediaFiles holds the shared
 * helpers for configuration, API clients and test images.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;

namespace PersonalCloud.Server.Tests;

// A library with two photos carrying EXIF date and GPS (Istanbul, Ankara) and one picture of
// printed text, written before the server starts so its start-up scan finds them.
public sealed class SmartMediaFixture : IDisposable
{
    /// <summary>
    /// Owns the storage root. Factory is built from it, so Dispose releases Factory first and this
    /// server after it.
    /// </summary>
    private readonly ServerFactory _server = new();

    public SmartMediaFixture()
    {
        Directory.CreateDirectory(PhotosRoot);
        // Coordinates are EXIF degree, minute and second triples: [41, 0, 50] is 41°0'50" N, about
        // 41.014, and [28, 57, 0] is 28°57' E, about 28.950. The capture years 2024 and 2023 are
        // what the year check and the "2023" album assertion in the first test look for.
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(PhotosRoot, "trip-1.jpg"), "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(PhotosRoot, "trip-2.jpg"), "2023:08:15 18:30:00", [39, 55, 12], [32, 51, 15]);
        // The picture carries no EXIF, so it has no date or place. The search test expects the
        // word "kadikoy" to find it, and that word exists only as drawn pixels.
        SmartMediaFiles.WriteTextPng(Path.Combine(PhotosRoot, "note.png"), "Invoice Kadikoy 2026");
        // No extra settings are passed here, unlike the startup tests that set
        // PersonalCloud:EnableOcr to false. The "kadikoy" search depends on the text picture being
        // read.
        Factory = SmartMediaFiles.WithPhotosLibrary(_server);
    }

    public WebApplicationFactory<Program> Factory { get; }

    /// <summary>
    /// Computed from the server's storage root, so it names the same folder the library setting
    /// "Photos" points to.
    /// </summary>
    public string PhotosRoot => Path.Combine(_server.StorageRoot, "Photos");

    /// <summary>
    /// Each call returns a new client that carries the API key, so tests do not share client state.
    /// </summary>
    public HttpClient CreateApiClient() => SmartMediaFiles.CreateApiClient(Factory);

    public void Dispose()
    {
        Factory.Dispose();
        _server.Dispose();
    }
}

public sealed class SmartMediaTests(SmartMediaFixture fixture) : IClassFixture<SmartMediaFixture>
{
    [Fact]
    public async Task SnapshotListsIndexedPhotosWithPlacesAndAlbums()
    {
        // The snapshot holds every indexed item and album. Later lookups go by file name through
        // Item.
        var snapshot = await SmartMediaFiles.WaitForIdleAsync(fixture.CreateApiClient());

        // Item uses Single, so this also fails if trip-1.jpg is missing or listed twice.
        var trip = Item(snapshot, "trip-1.jpg");
        Assert.Equal("Istanbul", trip.GetProperty("city").GetString());
        Assert.Equal("Turkey", trip.GetProperty("country").GetString());
        Assert.Equal(2024, trip.GetProperty("capturedAt").GetDateTimeOffset().Year);
        // Album titles come both from places and from capture years: "Istanbul, Turkey" comes from
        // trip-1's GPS and "2023" from trip-2's capture date.
        var albums = snapshot.GetProperty("albums").EnumerateArray().Select(album => album.GetProperty("title").GetString()).ToArray();
        Assert.Contains("Istanbul, Turkey", albums);
        Assert.Contains("2023", albums);
    }

    [Fact]
    public async Task SearchFindsPhotosByPlaceTextAndLocation()
    {
        var client = fixture.CreateApiClient();
        await SmartMediaFiles.WaitForIdleAsync(client);

        // The query "istanbul" is lowercase while the city is "Istanbul", so matching is expected
        // to ignore case. SearchNamesAsync sorts the names, so the two-item expectation below
        // holds in any server order.
        Assert.Equal(["trip-1.jpg"], await SearchNamesAsync(client, "query=istanbul"));
        // "Turkey" matches both photos through their country, not through their city.
        Assert.Equal(["trip-1.jpg", "trip-2.jpg"], await SearchNamesAsync(client, "query=Turkey"));
        Assert.Equal(["note.png"], await SearchNamesAsync(client, "query=kadikoy"));
        // Contains checks are used instead of equality because another test on this shared server
        // adds trip-3.jpg, which also has a location.
        var located = await SearchNamesAsync(client, "hasLocation=true");
        Assert.Contains("trip-1.jpg", located);
        Assert.Contains("trip-2.jpg", located);
        Assert.DoesNotContain("note.png", located);
        // With limit=1 a single result comes back and it has to be trip-1.jpg. The sort in
        // SearchNamesAsync plays no part for one name.
        Assert.Equal(["trip-1.jpg"], await SearchNamesAsync(client, "hasLocation=true&limit=1"));
        // Filters combine: "Ankara" alone would match trip-2.jpg, but no person has the id
        // "nobody", so the result is empty.
        Assert.Empty(await SearchNamesAsync(client, "query=Ankara&personId=nobody"));
    }

    [Fact]
    public async Task ScanStartsInTheBackgroundAndPicksUpNewFiles()
    {
        var client = fixture.CreateApiClient();
        await SmartMediaFiles.WaitForIdleAsync(client);
        // Written after the start-up scan has finished, in a new subfolder the scan has to walk
        // into. [52, 31, 0] by [13, 24, 0] is 52°31' N, 13°24' E, which the test expects to
        // resolve to Berlin.
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(fixture.PhotosRoot, "later", "trip-3.jpg"), "2022:01:02 03:04:05", [52, 31, 0], [13, 24, 0]);

        // The POST has no body; the request alone starts the scan.
        var response = await client.PostAsync("/api/smart-media/scan", null);

        // A 202 with a Location header pointing at the snapshot route means the POST returns
        // before the scan ends, so the new file has to be awaited by polling.
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.Equal("/api/smart-media", response.Headers.Location?.OriginalString);
        // relativePath includes the subfolder with a forward slash, "later/trip-3.jpg", while Item
        // below looks the file up by its bare name.
        var snapshot = await SmartMediaFiles.WaitForAsync(client, body =>
            body.GetProperty("items").EnumerateArray().Any(item => item.GetProperty("relativePath").GetString() == "later/trip-3.jpg"));
        Assert.Equal("Berlin", Item(snapshot, "trip-3.jpg").GetProperty("city").GetString());
    }

    [Fact]
    public async Task PlaceLabelIsSavedAndSearchable()
    {
        var client = fixture.CreateApiClient();
        await SmartMediaFiles.WaitForIdleAsync(client);

        // The library id "PHOTOS" differs in case from the configured "photos", and the label has
        // spaces around it. The test expects success and the stored label "Anitkabir visit".
        var response = await client.PutAsJsonAsync("/api/smart-media/place-label",
            new { libraryId = "PHOTOS", path = "trip-2.jpg", label = "  Anitkabir visit " });
        // The library exists but holds no indexed "nothing.jpg", which is expected to give 404.
        var missing = await client.PutAsJsonAsync("/api/smart-media/place-label",
            new { libraryId = "photos", path = "nothing.jpg", label = "x" });
        // A 121-character label is refused with 400 even though the file is indexed.
        var tooLong = await client.PutAsJsonAsync("/api/smart-media/place-label",
            new { libraryId = "photos", path = "trip-2.jpg", label = new string('a', 121) });

        response.EnsureSuccessStatusCode();
        Assert.Equal("Anitkabir visit", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("placeLabel").GetString());
        // The saved label becomes searchable text, matched here in lowercase.
        Assert.Equal(["trip-2.jpg"], await SearchNamesAsync(client, "query=anitkabir"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, tooLong.StatusCode);
    }

    [Fact]
    public async Task RenamingAnUnknownOrBlankPersonIsRefused()
    {
        var client = fixture.CreateApiClient();
        await SmartMediaFiles.WaitForIdleAsync(client);

        // Both requests target the same unknown id. A real name gets 404, while a name of only
        // spaces gets 400, so a blank name is refused as a bad request even when the person does
        // not exist.
        var unknown = await client.PutAsJsonAsync("/api/smart-media/people/nobody/name", new { name = "Ayse" });
        var blank = await client.PutAsJsonAsync("/api/smart-media/people/nobody/name", new { name = "   " });

        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }

    /// <summary>
    /// Single throws unless exactly one item in the snapshot has this name.
    /// </summary>
    private static JsonElement Item(JsonElement snapshot, string name)
        => snapshot.GetProperty("items").EnumerateArray().Single(item => item.GetProperty("name").GetString() == name);

    /// <summary>
    /// The query text is appended as is after "?", so callers pass ready-made parameters such as
    /// "hasLocation=true&amp;limit=1". The names are sorted so that comparisons do not depend on
    /// the order of results.
    /// </summary>
    private static async Task<string[]> SearchNamesAsync(HttpClient client, string query)
    {
        var result = await client.GetFromJsonAsync<JsonElement>("/api/smart-media/search?" + query);
        return result.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("name").GetString()!).Order().ToArray();
    }
}

public sealed class SmartMediaStartupTests
{
    [Fact]
    public async Task IndexIsBuiltAtStartWithoutAScanRequest()
    {
        // A fresh server, so the index starts empty and no other test's files appear.
        using var server = new ServerFactory();
        var photos = Path.Combine(server.StorageRoot, "Photos");
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(photos, "trip.jpg"), "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        // OCR is turned off because only the GPS photo matters here.
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableOcr", "false"));

        var snapshot = await SmartMediaFiles.WaitForIdleAsync(SmartMediaFiles.CreateApiClient(factory));

        // An item count of 1 and an index.json under .phonetopc/smart-media show that the start-up
        // scan both ran and saved its index without any POST to /scan.
        Assert.Equal(1, snapshot.GetProperty("itemCount").GetInt32());
        Assert.True(File.Exists(Path.Combine(server.StorageRoot, ".phonetopc", "smart-media", "index.json")));
    }

    [Fact]
    public async Task StoredFaceGroupKeepsItsIdAcrossScansAndCanBeRenamed()
    {
        using var server = new ServerFactory();
        var photo = Path.Combine(server.StorageRoot, "Photos", "family.jpg");
        SmartMediaFiles.WriteGpsJpeg(photo, "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        // The write time is set to the same instant as modifiedAt in the seeded index below, and
        // size is read from the real file, so the stored entry agrees with the file on disk.
        File.SetLastWriteTimeUtc(photo, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        // An index written by an earlier scan that found one face in the photo.
        var index = Path.Combine(server.StorageRoot, ".phonetopc", "smart-media", "index.json");
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        // The one face embedding [0.6, 0.8] equals the centroid of person p1 and has length 1
        // (0.36 + 0.64). The test expects this group to keep the id p1 and to count one photo.
        File.WriteAllText(index, JsonSerializer.Serialize(new
        {
            items = new[]
            {
                new
                {
                    libraryId = "photos", relativePath = "family.jpg", name = "family.jpg", fullPath = photo,
                    size = new FileInfo(photo).Length, modifiedAt = "2024-01-02T03:04:05+00:00",
                    faceEmbeddings = new[] { new[] { 0.6f, 0.8f } }
                }
            },
            people = new[] { new { id = "p1", name = "Ayse", centroid = new[] { 0.6f, 0.8f } } }
        }));
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableOcr", "false"));
        var client = SmartMediaFiles.CreateApiClient(factory);

        // Kept so that its lastScanAt can be compared with the snapshot after the rescan.
        var started = await SmartMediaFiles.WaitForIdleAsync(client);
        var person = started.GetProperty("people").EnumerateArray().Single();
        // The name is sent with spaces around it and is expected back trimmed as "Ayse Yilmaz".
        var renamed = await client.PutAsJsonAsync("/api/smart-media/people/p1/name", new { name = " Ayse Yilmaz " });
        await client.PostAsync("/api/smart-media/scan", null);
        // The wait requires both idle and a changed lastScanAt, so the snapshot comes from the
        // scan started just above and not from the start-up one.
        var rescanned = await SmartMediaFiles.WaitForAsync(client, body =>
            body.GetProperty("status").GetProperty("state").GetString() == "idle" &&
            body.GetProperty("lastScanAt").GetString() != started.GetProperty("lastScanAt").GetString());

        Assert.Equal("p1", person.GetProperty("id").GetString());
        Assert.Equal(1, person.GetProperty("photoCount").GetInt32());
        renamed.EnsureSuccessStatusCode();
        Assert.Equal("Ayse Yilmaz", rescanned.GetProperty("people")[0].GetProperty("name").GetString());
        // The query and personId filters combine here. "yilmaz" matches only through the renamed
        // person's name, since the file name does not contain it.
        var found = await client.GetFromJsonAsync<JsonElement>("/api/smart-media/search?query=yilmaz&personId=p1");
        Assert.Equal("family.jpg", found.GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task PhotoNearACellEdgeGetsTheNearestCityFromTheNextCell()
    {
        using var server = new ServerFactory();
        // Kadikoy: Bursa shares its one-degree cell, Istanbul across the edge is much nearer.
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(server.StorageRoot, "Photos", "ferry.jpg"), "2024:05:01 10:00:00", [40, 59, 0], [29, 1, 0]);
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableOcr", "false"));

        var snapshot = await SmartMediaFiles.WaitForIdleAsync(SmartMediaFiles.CreateApiClient(factory));

        // The library holds one file, so items[0] is ferry.jpg.
        Assert.Equal("Istanbul", snapshot.GetProperty("items")[0].GetProperty("city").GetString());
    }

    [Fact]
    public async Task PlaceLabelSurvivesAForcedScan()
    {
        using var server = new ServerFactory();
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(server.StorageRoot, "Photos", "trip.jpg"), "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableOcr", "false"));
        var client = SmartMediaFiles.CreateApiClient(factory);
        var started = await SmartMediaFiles.WaitForIdleAsync(client);

        (await client.PutAsJsonAsync("/api/smart-media/place-label", new { libraryId = "photos", path = "trip.jpg", label = "Galata" })).EnsureSuccessStatusCode();
        // With force=true the file is scanned again even though it has not changed. The label set
        // just above is expected to come through.
        await client.PostAsync("/api/smart-media/scan?force=true", null);
        // The wait ends on a new lastScanAt alone; it does not also wait for the idle state.
        var rescanned = await SmartMediaFiles.WaitForAsync(client, body =>
            body.GetProperty("lastScanAt").GetString() != started.GetProperty("lastScanAt").GetString());

        Assert.Equal("Galata", rescanned.GetProperty("items")[0].GetProperty("placeLabel").GetString());
    }

    [Fact]
    public async Task FilesDifferingOnlyInCaseDoNotBreakTheNextScan()
    {
        using var server = new ServerFactory();
        var photos = Path.Combine(server.StorageRoot, "Photos");
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(photos, "trip.jpg"), "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        // Its name differs from the file above only in letter case, and its date and coordinates
        // differ too.
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(photos, "Trip.jpg"), "2023:08:15 18:30:00", [39, 55, 12], [32, 51, 15]);
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableOcr", "false"));
        var client = SmartMediaFiles.CreateApiClient(factory);
        var started = await SmartMediaFiles.WaitForIdleAsync(client);

        await client.PostAsync("/api/smart-media/scan", null);
        // Accepting "failed" ends the wait as soon as the rescan breaks. The state assertion below
        // then reports the failure instead of the wait running into its 90-second timeout.
        var rescanned = await SmartMediaFiles.WaitForAsync(client, body =>
            body.GetProperty("status").GetProperty("state").GetString() == "failed" ||
            body.GetProperty("lastScanAt").GetString() != started.GetProperty("lastScanAt").GetString());

        Assert.Equal("idle", rescanned.GetProperty("status").GetProperty("state").GetString());
        // Two items: the two spellings stay separate entries after the rescan.
        Assert.Equal(2, rescanned.GetProperty("itemCount").GetInt32());
    }

    [Fact]
    public async Task NothingIsIndexedWhileTheIndexIsOff()
    {
        using var server = new ServerFactory();
        SmartMediaFiles.WriteGpsJpeg(Path.Combine(server.StorageRoot, "Photos", "trip.jpg"), "2024:05:01 10:00:00", [41, 0, 50], [28, 57, 0]);
        // With the index turned off, the scan request is still sent, but nothing should be
        // indexed.
        using var factory = SmartMediaFiles.WithPhotosLibrary(server, ("PersonalCloud:EnableSmartMediaIndex", "false"));
        var client = SmartMediaFiles.CreateApiClient(factory);

        await client.PostAsync("/api/smart-media/scan", null);
        // The wait ends only on the "disabled" state, and the item count at that point must be
        // zero.
        var snapshot = await SmartMediaFiles.WaitForAsync(client, body => body.GetProperty("status").GetProperty("state").GetString() == "disabled");

        Assert.Equal(0, snapshot.GetProperty("itemCount").GetInt32());
    }
}

internal static class SmartMediaFiles
{
    /// <summary>
    /// Configures library slot 0 as id "photos" in the "Photos" folder. The extra settings are
    /// applied afterwards, so they can also replace these keys. The returned factory is new, and
    /// the caller disposes it together with the server.
    /// </summary>
    public static WebApplicationFactory<Program> WithPhotosLibrary(ServerFactory server, params (string Key, string Value)[] settings)
        => server.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("PersonalCloud:Libraries:0:Id", "photos");
            builder.UseSetting("PersonalCloud:Libraries:0:Name", "Photos");
            builder.UseSetting("PersonalCloud:Libraries:0:RelativePath", "Photos");
            foreach (var (key, value) in settings) builder.UseSetting(key, value);
        });

    /// <summary>
    /// Every API call in these tests needs ServerFactory.ApiKey in the X-Api-Key header.
    /// </summary>
    public static HttpClient CreateApiClient(WebApplicationFactory<Program> factory)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        return client;
    }

    /// <summary>
    /// lastScanAt must be non-null as well as the state being idle. An idle state reported before
    /// the first scan completes would otherwise end the wait with an empty snapshot.
    /// </summary>
    public static Task<JsonElement> WaitForIdleAsync(HttpClient client)
        => WaitForAsync(client, body =>
            body.GetProperty("status").GetProperty("state").GetString() == "idle" &&
            body.GetProperty("lastScanAt").ValueKind != JsonValueKind.Null);

    /// <summary>
    /// Polls the snapshot every 300 ms. The predicate is checked before the deadline, so one
    /// snapshot fetched after the 90 seconds still gets a chance. On timeout the last snapshot's
    /// JSON becomes the exception message.
    /// </summary>
    public static async Task<JsonElement> WaitForAsync(HttpClient client, Func<JsonElement, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            var snapshot = await client.GetFromJsonAsync<JsonElement>("/api/smart-media");
            if (done(snapshot)) return snapshot;
            if (DateTime.UtcNow > deadline) throw new TimeoutException(snapshot.ToString());
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Writes a 64x48 single-colour JPEG. Each coordinate part becomes a whole-number Rational, so
    /// only whole minutes and seconds can be given. The references are fixed to N and E, so only
    /// northern and eastern positions can be written. takenAt uses the EXIF colon form, for example
    /// "2024:05:01 10:00:00".
    /// </summary>
    public static void WriteGpsJpeg(string path, string takenAt, uint[] latitude, uint[] longitude)
    {
        // Missing folders are created, which lets callers pass paths such as "later/trip-3.jpg".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new Image<Rgb24>(64, 48, new Rgb24(80, 140, 200));
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.DateTimeOriginal, takenAt);
        exif.SetValue(ExifTag.GPSLatitude, latitude.Select(part => new Rational(part, 1)).ToArray());
        exif.SetValue(ExifTag.GPSLatitudeRef, "N");
        exif.SetValue(ExifTag.GPSLongitude, longitude.Select(part => new Rational(part, 1)).ToArray());
        exif.SetValue(ExifTag.GPSLongitudeRef, "E");
        image.Metadata.ExifProfile = exif;
        image.SaveAsJpeg(path);
    }

    /// <summary>
    /// Draws black text at size 64 on a white 900x200 canvas, with the baseline at (40, 120), and
    /// saves it as PNG. Unlike WriteGpsJpeg it creates no folders, so the target folder must
    /// already exist.
    /// </summary>
    public static void WriteTextPng(string path, string text)
    {
        using var bitmap = new SKBitmap(900, 200);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 64))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText(text, 40, 120, font, paint);
        }
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, encoded.ToArray());
    }
}
