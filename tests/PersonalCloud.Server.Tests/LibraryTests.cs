/*
 * Drives the library, trash, version and upload routes over HTTP and checks both the JSON answers
 * and the files the server writes under the factory's storage root. Every upload goes through
 * SendUpload, which builds one multipart form and PUTs it to a single parts route. Upload and
 * UploadWith wrap SendUpload, fail the test on a non-success status and return the parsed JSON
 * body. LibraryFile maps a library-relative path to its place on disk, so a test can read back
 * what the server stored. xUnit builds a new class instance per test, so the retention test's swap
 * of _client affects only that test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace PersonalCloud.Server.Tests;

// Library files, trash and versions, through the routes of the running app. Each test works in
// its own folder of the "photos" library from appsettings.json.
public sealed class LibraryTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so files, favourites, trash entries
    /// and versions written by one test are still present in later ones.
    /// </summary>
    private readonly ServerFactory _factory;
    /// <summary>
    /// Not readonly because RetentionPrunesVersionsBeyondTheKeepCountAndExpiredTrash reassigns it,
    /// so that the upload helpers reach the reconfigured server.
    /// </summary>
    private HttpClient _client;

    public LibraryTests(ServerFactory factory)
    {
        _factory = factory;
        _client = factory.CreateApiClient();
    }

    [Fact]
    public async Task LibrariesListsTheConfiguredLibrary()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/api/libraries");

        // Contains rather than an exact match, because the test only needs the configured "photos"
        // id to be among the listed libraries.
        Assert.Contains(body.EnumerateArray(), item => item.GetProperty("id").GetString() == "photos");
    }

    [Fact]
    public async Task ListShowsFoldersFirstWithTheFavouriteFlag()
    {
        // Builds list/sub, then two files in list, and marks only b.txt as a favourite.
        await CreateFolder("list", null);
        await CreateFolder("sub", "list");
        await Upload("list", ("a.txt", "one"), ("b.txt", "two"));
        (await _client.PostAsJsonAsync("/api/server/photos/favorite", new { path = "list/b.txt" })).EnsureSuccessStatusCode();

        var items = (await _client.GetFromJsonAsync<JsonElement>("/api/server/photos/list?path=list")).EnumerateArray().ToArray();

        // The folder "sub" must come before both files, and the files must follow in a.txt, b.txt
        // order.
        Assert.Equal(["sub", "a.txt", "b.txt"], items.Select(item => item.GetProperty("name").GetString()));
        // Flags line up with the names above: only b.txt was favourited.
        Assert.Equal([false, false, true], items.Select(item => item.GetProperty("isFavorite").GetBoolean()));
        // An unknown library id gives 404 instead of an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/server/nope/list")).StatusCode);
    }

    [Fact]
    public async Task CreateFolderRefusesUnsafeAndExistingNames()
    {
        await CreateFolder("twice", null);

        // CON is a reserved device name on Windows and must be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostFolder("CON", null)).StatusCode);
        // A slash would make the name a nested path, so it is refused instead of creating two
        // folders.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostFolder("a/b", null)).StatusCode);
        // The folder made above already exists, which must give 409 Conflict rather than 400.
        Assert.Equal(HttpStatusCode.Conflict, (await PostFolder("twice", null)).StatusCode);
    }

    [Fact]
    public async Task RenameCarriesTheFavouriteAlong()
    {
        await CreateFolder("ren", null);
        await Upload("ren", ("old.txt", "x"));
        (await _client.PostAsJsonAsync("/api/server/photos/favorite", new { path = "ren/old.txt" })).EnsureSuccessStatusCode();

        // Rename takes the old path plus a bare new name, so the file stays in the same folder.
        var response = await _client.PostAsJsonAsync("/api/server/photos/rename", new { path = "ren/old.txt", newName = "new.txt" });

        response.EnsureSuccessStatusCode();
        var items = await _client.GetFromJsonAsync<JsonElement>("/api/server/photos/list?path=ren");
        // Assert.Single also proves that old.txt is gone and no second entry was left behind.
        var item = Assert.Single(items.EnumerateArray());
        Assert.Equal("new.txt", item.GetProperty("name").GetString());
        Assert.True(item.GetProperty("isFavorite").GetBoolean());
    }

    [Fact]
    public async Task UploadOverwriteKeepsTheOldFileAsARestorableVersion()
    {
        // The test never creates ver, so it relies on the upload creating the folder.
        await Upload("ver", ("doc.txt", "first"));
        // overwrite is on and skipIfSameSize off, so the file is replaced and its old content
        // should be saved as a version.
        await UploadWith("ver", true, false, ("doc.txt", "second"));
        Assert.Equal("second", await File.ReadAllTextAsync(LibraryFile("ver/doc.txt")));

        var versions = await _client.GetFromJsonAsync<JsonElement>("/api/libraries/photos/files/versions?path=ver/doc.txt");
        // Exactly one version is expected after a single overwrite.
        var versionId = Assert.Single(versions.EnumerateArray()).GetProperty("id").GetString();
        var restore = await _client.PostAsync($"/api/file-versions/{versionId}/restore", null);

        restore.EnsureSuccessStatusCode();
        Assert.Equal("first", await File.ReadAllTextAsync(LibraryFile("ver/doc.txt")));
        var after = await _client.GetFromJsonAsync<JsonElement>("/api/libraries/photos/files/versions?path=ver/doc.txt");
        // One version before the restore and two after it: the restore adds the content it
        // replaced as a version instead of consuming the restored one.
        Assert.Equal(2, after.GetArrayLength());
        // An unknown version id must give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/api/file-versions/missing/restore", null)).StatusCode);
    }

    [Fact]
    public async Task RetentionPrunesVersionsBeyondTheKeepCountAndExpiredTrash()
    {
        // A derived server with two overridden settings: keep at most 2 versions per file and
        // purge trash older than 7 days. It is disposed when the test ends.
        using var factory = _factory.WithWebHostBuilder(builder => builder
            .UseSetting("PersonalCloud:FileVersionKeepPerFile", "2")
            .UseSetting("PersonalCloud:TrashRetentionDays", "7"));
        var client = factory.CreateClient();
        // The derived factory's CreateClient sends no key, so the header is added by hand.
        client.DefaultRequestHeaders.Add("X-Api-Key", ServerFactory.ApiKey);
        // Taken from the base factory, so the test relies on the derived server using the same
        // storage root.
        var trashRoot = Path.Combine(_factory.StorageRoot, ".phonetopc", "trash");
        // Seeds one trash entry by hand: its file sits at items/old/old.txt, and the index entry
        // points there through storedRelativePath "old/old.txt", relative to items. Its
        // trashedAtUtc lies far beyond the 7-day retention.
        Directory.CreateDirectory(Path.Combine(trashRoot, "items", "old"));
        await File.WriteAllTextAsync(Path.Combine(trashRoot, "items", "old", "old.txt"), "x");
        await File.WriteAllTextAsync(Path.Combine(trashRoot, "index.json"),
            """[{"id":"old","libraryId":"photos","originalRelativePath":"keep/old.txt","fileName":"old.txt","size":1,"trashedAtUtc":"2000-01-01T00:00:00Z","storedRelativePath":"old/old.txt"}]""");
        _client = client; // the uploads below go to the server with these settings
        // Four overwriting uploads: round 0 creates k.txt, and rounds 1 to 3 each save the
        // previous content, giving three versions. With a keep count of 2, one must be pruned.
        for (var round = 0; round < 4; round++)
        {
            await UploadWith("keep", true, false, ("k.txt", "v" + round));
        }

        var versions = await client.GetFromJsonAsync<JsonElement>("/api/libraries/photos/files/versions?path=keep/k.txt");
        var trash = await client.GetFromJsonAsync<JsonElement>("/api/eulk/trash");

        // Two versions remain out of the three produced above.
        Assert.Equal(2, versions.GetArrayLength());
        Assert.DoesNotContain(trash.EnumerateArray(), item => item.GetProperty("id").GetString() == "old");
        // The expired entry must be gone both from the listing and from the disk.
        Assert.False(File.Exists(Path.Combine(trashRoot, "items", "old", "old.txt")));
    }

    [Fact]
    public async Task ExpiredTrashIsPurgedInTheBackgroundWithoutAnyTrashRequest()
    {
        // A separate factory: its host only starts at CreateClient, so the expired entry is
        // already on disk when the server comes up. No trash route is ever called.
        using var factory = new ServerFactory();
        var trashRoot = Path.Combine(factory.StorageRoot, ".phonetopc", "trash");
        Directory.CreateDirectory(Path.Combine(trashRoot, "items", "old"));
        await File.WriteAllTextAsync(Path.Combine(trashRoot, "items", "old", "old.txt"), "x");
        await File.WriteAllTextAsync(Path.Combine(trashRoot, "index.json"),
            """[{"id":"old","libraryId":"photos","originalRelativePath":"a/old.txt","fileName":"old.txt","size":1,"trashedAtUtc":"2000-01-01T00:00:00Z","storedRelativePath":"old/old.txt"}]""");

        // The returned client is discarded; the call only starts the host so its background work
        // can run.
        factory.CreateClient();
        // Polls up to 50 times at 100 ms, about five seconds, and stops early once the file has
        // gone.
        for (var attempt = 0; attempt < 50 && File.Exists(Path.Combine(trashRoot, "items", "old", "old.txt")); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.False(File.Exists(Path.Combine(trashRoot, "items", "old", "old.txt")));
    }

    [Fact]
    public async Task UploadWithoutOverwriteRenamesOrSkipsIdenticalFiles()
    {
        await Upload("dup", ("same.txt", "abc"));

        // Same name with different content and no overwrite, so the new file must be stored under
        // a numbered name.
        var renamed = await Upload("dup", ("same.txt", "xyz"));
        // Same three-byte content as same.txt, with skipIfSameSize set, so nothing must be
        // written.
        var skipped = await UploadWith("dup", false, true, ("same.txt", "abc"));

        // The numbered name inserts " (1)" before the extension: same.txt becomes same (1).txt.
        Assert.Equal("same (1).txt", renamed.GetProperty("files")[0].GetProperty("savedFileName").GetString());
        Assert.Equal(1, skipped.GetProperty("skipped").GetInt32());
        // Only same.txt and same (1).txt exist, which shows the skipped upload wrote no third
        // file.
        Assert.Equal(2, Directory.GetFiles(LibraryFile("dup")).Length);
    }

    [Fact]
    public async Task UploadRefusesBlockedExtensionsAndPathsOutsideTheLibrary()
    {
        // overwrite is null, so no overwrite field is sent; the .exe extension alone must cause
        // the 415.
        var blocked = await SendUpload("safe", null, false, ("run.exe", "MZ"));
        // "../outside" climbs out of the library root and must be refused with 400.
        var escaping = await SendUpload("../outside", null, false, ("a.txt", "x"));

        Assert.Equal(HttpStatusCode.UnsupportedMediaType, blocked.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
        // The same escape through the list route's path query is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/server/photos/list?path=../..")).StatusCode);
        // With the library stored in Photos under the storage root, "../outside" would resolve to
        // this path, so the file must not exist there.
        Assert.False(File.Exists(Path.Combine(_factory.StorageRoot, "outside", "a.txt")));
    }

    [Fact]
    public async Task MoveFilesIntoAnExistingFolder()
    {
        await CreateFolder("mv", null);
        await CreateFolder("target", "mv");
        await Upload("mv", ("a.txt", "1"), ("b.txt", "2"));

        // Three paths, one of which was never uploaded, moved into a folder that already exists.
        var response = await _client.PostAsJsonAsync("/api/server/photos/move", new { paths = new[] { "mv/a.txt", "mv/b.txt", "mv/none.txt" }, targetPath = "mv/target" });

        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Only the two existing files count as moved; the missing one is reported back exactly as
        // it was sent.
        Assert.Equal(2, body.GetProperty("moved").GetInt32());
        Assert.Equal("mv/none.txt", body.GetProperty("missing")[0].GetString());
        Assert.True(File.Exists(LibraryFile("mv/target/b.txt")));
    }

    [Fact]
    public async Task DeletedFilesGoToTheTrashAndComeBackRenamedOnAClash()
    {
        // Both files are deleted, then a new gone.txt is uploaded at the same path, so restoring
        // the deleted one must clash.
        await Upload("del", ("gone.txt", "old"), ("also.txt", "x"));
        var deleted = await _client.PostAsJsonAsync("/api/server/photos/delete", new { paths = new[] { "del/gone.txt", "del/also.txt" } });
        deleted.EnsureSuccessStatusCode();
        await Upload("del", ("gone.txt", "new"));

        var trash = await _client.GetFromJsonAsync<JsonElement>("/api/eulk/trash?libraryId=photos");
        // The trash is shared with other tests, so the entry is picked by its original path rather
        // than taken as the only one.
        var entry = trash.EnumerateArray().First(item => item.GetProperty("originalRelativePath").GetString() == "del/gone.txt");
        var restore = await _client.PostAsync($"/api/eulk/trash/{entry.GetProperty("id").GetString()}/restore", null);

        var body = await restore.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("conflictRenamed").GetBoolean());
        // On a clash the restore uses the same numbering as an upload rename: gone.txt comes back
        // as gone (1).txt.
        Assert.Equal("del/gone (1).txt", body.GetProperty("restoredRelativePath").GetString());
        // The restored file carries the deleted content "old", while gone.txt keeps the newer
        // upload.
        Assert.Equal("old", await File.ReadAllTextAsync(LibraryFile("del/gone (1).txt")));
        (await _client.DeleteAsync("/api/eulk/trash")).EnsureSuccessStatusCode();
        Assert.DoesNotContain((await _client.GetFromJsonAsync<JsonElement>("/api/eulk/trash")).EnumerateArray(),
            item => item.GetProperty("originalRelativePath").GetString() == "del/also.txt");
    }

    [Fact]
    public async Task ArchiveZipsChosenFilesAndFolders()
    {
        await CreateFolder("zip", null);
        await CreateFolder("inner", "zip");
        await Upload("zip", ("top.txt", "t"));
        await Upload("zip/inner", ("deep.txt", "d"));

        // Mixes a single file and a folder path in one archive request.
        var response = await _client.PostAsJsonAsync("/api/libraries/photos/files/archive", new { paths = new[] { "zip/top.txt", "zip/inner" } });

        response.EnsureSuccessStatusCode();
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Entries use library-relative paths and the folder is walked down to deep.txt. Order() is
        // applied because only the set of entries is asserted, not their order in the zip.
        Assert.Equal(["zip/inner/deep.txt", "zip/top.txt"], zip.Entries.Select(entry => entry.FullName).Order());
    }

    /// <summary>
    /// The library id is "photos", but its files live in a folder named Photos under the storage
    /// root.
    /// </summary>
    private string LibraryFile(string relativePath) => Path.Combine(_factory.StorageRoot, "Photos", relativePath);

    /// <summary>
    /// A null parentPath is sent as JSON null and creates the folder at the library root.
    /// </summary>
    private Task<HttpResponseMessage> PostFolder(string name, string? parentPath) =>
        _client.PostAsJsonAsync("/api/server/photos/folders", new { name, parentPath });

    private async Task CreateFolder(string name, string? parentPath) => (await PostFolder(name, parentPath)).EnsureSuccessStatusCode();

    /// <summary>
    /// Plain upload: no overwrite field and no skip flag.
    /// </summary>
    private Task<JsonElement> Upload(string path, params (string Name, string Content)[] files) =>
        UploadWith(path, false, false, files);

    private async Task<JsonElement> UploadWith(string path, bool overwrite, bool skipIfSameSize, params (string Name, string Content)[] files)
    {
        // A false overwrite becomes null, so the field is left out entirely and the string "false"
        // is never sent.
        var response = await SendUpload(path, overwrite ? "true" : null, skipIfSameSize, files);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private Task<HttpResponseMessage> SendUpload(string path, string? overwrite, bool skipIfSameSize, params (string Name, string Content)[] files)
    {
        // The target folder goes in the "path" field, and each file becomes its own "files" part
        // that carries its file name.
        var form = new MultipartFormDataContent { { new StringContent(path), "path" } };
        if (overwrite is not null) form.Add(new StringContent(overwrite), "overwrite");
        // "on" is the value an HTML checkbox sends when it is ticked.
        if (skipIfSameSize) form.Add(new StringContent("on"), "skipIfSameSize");
        foreach (var (name, content) in files)
        {
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "files", name);
        }

        // Every upload goes to part 1 of the photos upload route, whatever the number of files.
        return _client.PutAsync("/api/uploads/photos/parts/1", form);
    }
}
