/*
 * Integration tests for the image and video edit endpoints. Each test builds and disposes its own
 * ServerFactory and gets the first configured library and its folder through Library. The image
 * test writes a PNG, asks for a rotated and cropped copy, and checks both files' sizes. The video
 * test checks the capability probe, then either expects 503 when no engine is available, or makes
 * a clip with ffmpeg, runs a trim-and-mute job alongside a queued job that is canceled, polls the
 * job until it finishes, and inspects the output with ffprobe.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PersonalCloud.Server.Tests;

public sealed class EditingTests
{
    /// <summary>
    /// Reads library 0 from the live options and creates its folder under the storage root, so
    /// tests can place source files before calling the endpoints.
    /// </summary>
    private static (string Id, string Folder) Library(ServerFactory factory)
    {
        var library = factory.Services.GetRequiredService<IOptionsMonitor<PersonalCloudOptions>>().CurrentValue.Libraries[0];
        var folder = Path.Combine(factory.StorageRoot, library.RelativePath);
        Directory.CreateDirectory(folder);
        return (library.Id, folder);
    }

    [Fact]
    public async Task Image_edit_saves_a_cropped_rotated_copy_beside_the_original()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var (libraryId, folder) = Library(factory);
        Directory.CreateDirectory(Path.Combine(folder, "trip"));
        using (var image = new Image<Rgba32>(200, 100)) await image.SaveAsPngAsync(Path.Combine(folder, "trip", "beach.png"));

        var response = await client.PostAsJsonAsync($"/api/libraries/{libraryId}/images/edit", new
        {
            path = "trip/beach.png",
            rotateDegrees = 90,
            crop = new { x = 0.25, y = 0, width = 0.5, height = 0.5 },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The copy is written next to the source with -edited added before the extension. The
        // original is then checked to still be 200×100.
        Assert.Equal("trip/beach-edited.png", result.GetProperty("relativePath").GetString());
        using var edited = await Image.LoadAsync(Path.Combine(folder, "trip", "beach-edited.png"));
        Assert.Equal((50, 100), (edited.Width, edited.Height));
        using var original = await Image.LoadAsync(Path.Combine(folder, "trip", "beach.png"));
        Assert.Equal((200, 100), (original.Width, original.Height));
    }

    [Fact]
    public async Task Edits_reject_paths_outside_the_library_and_unknown_files()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var (libraryId, _) = Library(factory);
        await File.WriteAllBytesAsync(Path.Combine(factory.StorageRoot, "outside.mp4"), [1, 2, 3]);

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/libraries/{libraryId}/images/edit", new { path = "../outside.png" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/libraries/{libraryId}/videos/edit", new { path = "../outside.mp4" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"/api/libraries/{libraryId}/images/edit", new { path = "none.png" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"/api/libraries/{libraryId}/videos/edit", new { path = "none.mp4" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/video-edits/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/video-edits/unknown/cancel", null)).StatusCode);
    }

    // The only test that needs ffmpeg; without it the editor must say so and refuse new jobs with 503.
    [Fact]
    public async Task Video_edit_trims_and_mutes_in_the_background_and_cancels_queued_jobs()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateApiClient();
        var (libraryId, folder) = Library(factory);
        var capabilities = await client.GetFromJsonAsync<JsonElement>("/api/video-edits/capabilities");
        var source = Path.Combine(folder, "clip.mp4");
        // With no engine available, the test only checks that a real source file is refused with
        // 503 rather than 404. The four bytes only need to exist.
        if (!capabilities.GetProperty("available").GetBoolean())
        {
            await File.WriteAllBytesAsync(source, [0, 0, 0, 24]);
            var refused = await client.PostAsJsonAsync($"/api/libraries/{libraryId}/videos/edit", new { path = "clip.mp4" });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
            return;
        }

        Assert.Equal("ffmpeg", capabilities.GetProperty("engine").GetString());
        // Generates a 4-second 320×240 clip from ffmpeg's lavfi test sources with a sine tone for
        // audio, and expects exit code 0.
        Assert.Equal(0, await RunAsync("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=4:size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine=duration=4", "-shortest", "-c:v", "libx264", "-c:a", "aac", source));

        // Trims to seconds 1–3 without audio. outputName has no extension, and the status later
        // reports short.mp4.
        var trim = await client.PostAsJsonAsync($"/api/libraries/{libraryId}/videos/edit", new { path = "clip.mp4", startSeconds = 1, endSeconds = 3, mute = true, outputName = "short" });
        Assert.Equal(HttpStatusCode.Accepted, trim.StatusCode);
        var job = await trim.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal($"/api/video-edits/{job.GetProperty("id").GetString()}", trim.Headers.Location?.OriginalString);

        // One job runs at a time, so the second one is still queued when it is cancelled.
        var queued = await (await client.PostAsJsonAsync($"/api/libraries/{libraryId}/videos/edit", new { path = "clip.mp4", outputName = "never" })).Content.ReadFromJsonAsync<JsonElement>();
        var cancel = await client.PostAsync($"/api/video-edits/{queued.GetProperty("id").GetString()}/cancel", null);
        Assert.Equal("canceled", (await cancel.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        JsonElement status;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Polls every 200 ms for up to 60 seconds while the job is queued or running. On timeout,
        // the status assertion after the loop fails.
        do
        {
            await Task.Delay(200);
            status = await client.GetFromJsonAsync<JsonElement>(trim.Headers.Location!.OriginalString);
        }
        while (status.GetProperty("status").GetString() is "queued" or "running" && DateTime.UtcNow < deadline);
        Assert.Equal("completed", status.GetProperty("status").GetString());
        Assert.Equal(100, status.GetProperty("progress").GetInt32());
        Assert.Equal("short.mp4", status.GetProperty("outputPath").GetString());

        var output = await Probe(Path.Combine(folder, "short.mp4"));
        // ffprobe reports the duration as a string, so it is parsed with the invariant culture.
        // The 1.8–2.2 range allows for cuts that do not land exactly on 2 seconds.
        Assert.InRange(double.Parse(output.GetProperty("format").GetProperty("duration").GetString()!, CultureInfo.InvariantCulture), 1.8, 2.2);
        Assert.DoesNotContain(output.GetProperty("streams").EnumerateArray(), stream => stream.GetProperty("codec_type").GetString() == "audio");
        // The canceled job never wrote its output, and its status stays canceled after the other
        // job has finished.
        Assert.False(File.Exists(Path.Combine(folder, "never.mp4")));
        Assert.Equal("canceled", (await client.GetFromJsonAsync<JsonElement>($"/api/video-edits/{queued.GetProperty("id").GetString()}")).GetProperty("status").GetString());
    }

    /// <summary>
    /// Arguments go through ArgumentList, so no quoting is needed. Stderr is read to the end before
    /// waiting so a full pipe cannot stall the process.
    /// </summary>
    private static async Task<int> RunAsync(string file, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(file) { RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Reads ffprobe's JSON report of format and streams from stdout before waiting for exit, then
    /// parses it.
    /// </summary>
    private static async Task<JsonElement> Probe(string path)
    {
        var startInfo = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var argument in new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path }) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var json = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return JsonDocument.Parse(json).RootElement;
    }
}
