/*
 * Validates video edit requests, stores each one as a job in memory and queues it on a channel
 * that a single background loop drains in order. Each job is encoded by the ffmpeg found on PATH
 * into a temp .mp4 in a shared work folder, then moved next to the source. Job state is shared
 * between request threads and the loop, and fields that change after enqueue are touched under
 * lock(job). CancelAsync flips the status and trips the token published in _running.
 * VideoTranscodingCleanupService empties that work folder at host start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using PersonalCloud.Server.Options;
using Microsoft.Extensions.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Path is relative to the library, and a null EndSeconds means "to the end of the source". Quality
/// must be a key of QualityCrf. CreateAsync checks every field.
/// </summary>
public sealed record VideoEditRequest(
    string Path,
    double StartSeconds = 0,
    double? EndSeconds = null,
    bool Mute = false,
    int RotateDegrees = 0,
    string Quality = "balanced",
    string? OutputName = null);

/// <summary>
/// A snapshot taken by ToSummary under the job lock. OutputPath is empty until the job completes.
/// </summary>
public sealed record VideoEditJobSummary(
    string Id,
    string LibraryId,
    string SourcePath,
    string OutputPath,
    string Status,
    int Progress,
    string? Error,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

public sealed record VideoEditorCapabilities(
    bool Available,
    string Engine,
    string Message);

/// <summary>
/// Thrown by CreateAsync only when ffmpeg is missing, so callers can tell this apart from the
/// InvalidOperationException raised for bad input.
/// </summary>
public sealed class VideoEditorUnavailableException(string message) : Exception(message);

/// <summary>
/// A mutable job record. Status, Progress, Error, OutputPath and UpdatedAtUtc change after enqueue
/// and are read or written under lock(job).
/// </summary>
public sealed class VideoEditJob
{
    public string Id { get; set; } = string.Empty;
    public string LibraryId { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string OutputName { get; set; } = string.Empty;
    public string Quality { get; set; } = "balanced";
    /// <summary>
    /// Status moves from "queued" to "running" and ends as "completed", "failed" or "canceled".
    /// </summary>
    public string Status { get; set; } = "queued";
    public double StartSeconds { get; set; }
    public double? EndSeconds { get; set; }
    public bool Mute { get; set; }
    public int RotateDegrees { get; set; }
    public int Progress { get; set; }
    public string? Error { get; set; }
    public string? OutputPath { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>
/// Runs queued video edit jobs one at a time with the machine's ffmpeg. The encoder writes into a
/// work folder under the storage root and the finished file is moved beside the source.
/// </summary>
public sealed class VideoEditingService(
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor,
    StoragePathService storagePaths,
    ILogger<VideoEditingService> logger) : BackgroundService
{
    /// <summary>
    /// The source extension is matched ignoring case. The output is always an .mp4 file, whatever
    /// the input format.
    /// </summary>
    private static readonly HashSet<string> EditableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".3gp", ".wmv", ".mpg", ".mpeg", ".ts",
    };

    /// <summary>
    /// These are x264 CRF values, where a lower number gives higher quality and a larger file. The
    /// keys are also the only accepted Quality names.
    /// </summary>
    private static readonly Dictionary<string, string> QualityCrf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["low"] = "28", ["balanced"] = "23", ["high"] = "18",
    };

    /// <summary>
    /// Entries stay for the life of the process, so GetAsync can still report finished jobs.
    /// </summary>
    private readonly ConcurrentDictionary<string, VideoEditJob> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// A job has an entry here only while the loop is handling it, so queued jobs have none.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);
    /// <summary>
    /// The channel is unbounded, so TryWrite never fails for lack of capacity.
    /// </summary>
    private readonly Channel<VideoEditJob> _queue = Channel.CreateUnbounded<VideoEditJob>();

    /// <summary>
    /// When ffmpeg is found, Message carries its full path.
    /// </summary>
    public VideoEditorCapabilities GetCapabilities()
    {
        var ffmpeg = FindFfmpeg();
        return ffmpeg is null
            ? new VideoEditorCapabilities(false, "none", "ffmpeg was not found on this computer's PATH.")
            : new VideoEditorCapabilities(true, "ffmpeg", ffmpeg);
    }

    /// <summary>
    /// All checks run before anything is stored or queued, so a bad request throws to the caller
    /// and leaves no job behind.
    /// </summary>
    public Task<VideoEditJobSummary> CreateAsync(string libraryId, VideoEditRequest request, CancellationToken cancellationToken)
    {
        var options = optionsMonitor.CurrentValue;
        var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("Library not found.");
        if (string.IsNullOrWhiteSpace(request.Path)) throw new InvalidOperationException("Video path is required.");
        var source = storagePaths.ResolveLibraryDirectory(options, library, request.Path);
        if (!File.Exists(source)) throw new FileNotFoundException("Video not found.");
        if (!EditableExtensions.Contains(Path.GetExtension(source))) throw new InvalidOperationException("This video format cannot be edited.");
        // A null EndSeconds makes the lifted comparison false, so it passes. For example, start 5
        // with end 5 is rejected, while start 5 with end null is accepted.
        if (request.StartSeconds < 0 || request.EndSeconds <= request.StartSeconds) throw new InvalidOperationException("The trim range is not valid.");
        if (request.RotateDegrees is not (0 or 90 or 180 or 270)) throw new InvalidOperationException("Rotation must be 0, 90, 180, or 270 degrees.");
        // A null Quality becomes the empty string, which is not a key, so it is rejected here;
        // that is why the null-forgiving Quality! below is fine.
        if (!QualityCrf.ContainsKey(request.Quality ?? string.Empty)) throw new InvalidOperationException("Quality must be low, balanced, or high.");
        // The length is checked before trimming, so padding counts toward the 180-character limit.
        if (request.OutputName?.Length > 180) throw new InvalidOperationException("Output name is too long.");
        if (FindFfmpeg() is null) throw new VideoEditorUnavailableException("Video editing needs ffmpeg, which was not found on this computer.");

        var now = DateTimeOffset.UtcNow;
        var job = new VideoEditJob
        {
            Id = Guid.NewGuid().ToString("N"),
            LibraryId = library.Id,
            RelativePath = storagePaths.GetRelativePath(storagePaths.ResolveLibraryDirectory(options, library, null), source),
            OutputName = request.OutputName?.Trim() ?? string.Empty,
            Quality = request.Quality!,
            StartSeconds = request.StartSeconds,
            EndSeconds = request.EndSeconds,
            Mute = request.Mute,
            RotateDegrees = request.RotateDegrees,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        };
        // The job is stored before it is queued, so GetAsync and CancelAsync can find it even
        // before the loop picks it up.
        _jobs[job.Id] = job;
        _queue.Writer.TryWrite(job);
        return Task.FromResult(ToSummary(job));
    }

    public Task<VideoEditJobSummary?> GetAsync(string id, CancellationToken cancellationToken) =>
        Task.FromResult(_jobs.TryGetValue(id, out var job) ? ToSummary(job) : null);

    /// <summary>
    /// A queued job becomes "canceled" and the loop later skips it. A running job also has its
    /// token tripped, which kills ffmpeg. Finished jobs are returned unchanged.
    /// </summary>
    public Task<VideoEditJobSummary?> CancelAsync(string id, CancellationToken cancellationToken)
    {
        if (!_jobs.TryGetValue(id, out var job)) return Task.FromResult<VideoEditJobSummary?>(null);
        lock (job)
        {
            if (job.Status is "queued" or "running") Update(job, "canceled", job.Progress, null);
        }
        if (_running.TryGetValue(id, out var cancellation)) cancellation.Cancel();
        return Task.FromResult<VideoEditJobSummary?>(ToSummary(job));
    }

    /// <summary>
    /// The cleanup service calls this too, so both agree on the same folder.
    /// </summary>
    internal static string ResolveWorkDirectory(StoragePathService storagePaths, PersonalCloudOptions options) =>
        Path.Combine(storagePaths.ResolveStorageRoot(options), ".phonetopc", "video-edits");

    /// <summary>
    /// There is one consumer, so jobs run one at a time in the order they were created.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var job in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                // The token is published before the job turns running, so a cancel never misses it.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                _running[job.Id] = cancellation;
                try
                {
                    lock (job)
                    {
                        // continue still runs the finally below and disposes the token source, so
                        // a skipped job leaves nothing in _running.
                        if (job.Status != "queued") continue;
                        Update(job, "running", 0, null);
                    }
                    await RunAsync(job, cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    lock (job) Update(job, "canceled", job.Progress, null);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Video edit job {JobId} failed.", job.Id);
                    // The exception message becomes the job's Error, and Progress stays where it
                    // stopped.
                    lock (job) Update(job, "failed", job.Progress, ex.Message);
                }
                finally
                {
                    _running.TryRemove(job.Id, out _);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Options and the library are looked up again, so a library dropped from configuration after
    /// queueing makes the job fail.
    /// </summary>
    private async Task RunAsync(VideoEditJob job, CancellationToken cancellationToken)
    {
        var ffmpeg = FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg was not found on this computer.");
        var options = optionsMonitor.CurrentValue;
        var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, job.LibraryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Library not found.");
        var libraryRoot = storagePaths.ResolveLibraryDirectory(options, library, null);
        var source = storagePaths.ResolveLibraryDirectory(options, library, job.RelativePath);
        if (!File.Exists(source)) throw new IOException("Video not found.");
        var workDirectory = ResolveWorkDirectory(storagePaths, options);
        Directory.CreateDirectory(workDirectory);
        // The temp file is named by the job id, so no two jobs share one.
        var temp = Path.Combine(workDirectory, job.Id + ".mp4");
        try
        {
            // ArgumentList passes each argument separately, so paths with spaces need no manual
            // quoting.
            var startInfo = new ProcessStartInfo(ffmpeg)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in BuildArguments(job, source, temp)) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg could not be started.");
            double? sourceDuration = null;
            // errorTail keeps the last five stderr lines for the failure message.
            var errorTail = new Queue<string>();
            // Stderr is drained on its own task while stdout is read below, so a full stderr pipe
            // cannot stall ffmpeg.
            var errorReader = Task.Run(async () =>
            {
                while (await process.StandardError.ReadLineAsync() is { } line)
                {
                    // This takes the 11 characters after the first "Duration: ". For example,
                    // "00:01:23.45" parses to 83.45 seconds. Math.Min guards short lines, and a
                    // failed parse leaves the duration null.
                    var marker = line.IndexOf("Duration: ", StringComparison.Ordinal);
                    if (sourceDuration is null && marker >= 0
                        && TimeSpan.TryParse(line.AsSpan(marker + 10, Math.Min(11, line.Length - marker - 10)), CultureInfo.InvariantCulture, out var duration))
                        sourceDuration = duration.TotalSeconds;
                    lock (errorTail)
                    {
                        errorTail.Enqueue(line);
                        if (errorTail.Count > 5) errorTail.Dequeue();
                    }
                }
            }, CancellationToken.None);
            try
            {
                // -progress pipe:1 prints key=value lines; out_time_us is the encoded position.
                while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
                {
                    if (!line.StartsWith("out_time_us=", StringComparison.Ordinal)
                        || !long.TryParse(line.AsSpan(12), CultureInfo.InvariantCulture, out var micros)) continue;
                    // Example: start 10, no end, duration 70 gives a length of 60, and
                    // out_time_us=30000000 gives 30/60×100 = 50. When the length is unknown or not
                    // positive, progress is not updated.
                    var length = (job.EndSeconds ?? sourceDuration ?? 0) - job.StartSeconds;
                    if (length <= 0) continue;
                    // The value is clamped to 99, so 100 is reported only once the move has
                    // succeeded.
                    var progress = (int)Math.Clamp(micros / 1_000_000d / length * 100, 0, 99);
                    // The status check stops a progress update from overwriting a cancel.
                    lock (job) if (job.Status == "running") Update(job, "running", progress, null);
                }
                await process.WaitForExitAsync(cancellationToken);
                // The stderr reader is awaited so the tail is complete before the exit code is
                // examined.
                await errorReader;
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed and awaited, so ffmpeg releases the temp file
                // before the finally block deletes it.
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                throw;
            }
            if (process.ExitCode != 0)
            {
                lock (errorTail) throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}: {string.Join(" ", errorTail)}");
            }
            // A cancel that arrives after ffmpeg exits cleanly still stops the move, and the
            // finally block discards the encoded file.
            lock (job) if (job.Status != "running") throw new OperationCanceledException();
            // The target starts from the source path with an .mp4 extension. File.Move throws if
            // the target already exists, which fails the job.
            var target = ImageEditingService.BuildTargetPath(Path.ChangeExtension(source, ".mp4"), job.OutputName);
            File.Move(temp, target);
            lock (job)
            {
                // OutputPath is set relative to the library root, the same base as RelativePath.
                job.OutputPath = storagePaths.GetRelativePath(libraryRoot, target);
                if (job.Status == "running") Update(job, "completed", 100, null);
            }
        }
        finally
        {
            // This cleanup runs on every outcome. After a successful move the temp file is already
            // gone.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Placing -ss before -i seeks the input, and -t is a duration, not an end time: start 10 with
    /// end 25 gives -t 15. -progress pipe:1 feeds the stdout loop in RunAsync.
    /// </summary>
    private static List<string> BuildArguments(VideoEditJob job, string source, string output)
    {
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-y", "-nostats", "-progress", "pipe:1" };
        if (job.StartSeconds > 0) arguments.AddRange(["-ss", job.StartSeconds.ToString(CultureInfo.InvariantCulture)]);
        arguments.AddRange(["-i", source]);
        if (job.EndSeconds is { } end) arguments.AddRange(["-t", (end - job.StartSeconds).ToString(CultureInfo.InvariantCulture)]);
        // transpose=1 turns the picture 90° clockwise and transpose=2 turns it 90°
        // counterclockwise. Flipping both ways gives 180°.
        var filter = job.RotateDegrees switch { 90 => "transpose=1", 180 => "hflip,vflip", 270 => "transpose=2", _ => null };
        if (filter != null) arguments.AddRange(["-vf", filter]);
        // The dictionary lookup depends on the Quality check in CreateAsync. yuv420p keeps the
        // output playable in common players.
        arguments.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", QualityCrf[job.Quality], "-pix_fmt", "yuv420p"]);
        // When Mute is set, -an drops audio; otherwise audio is re-encoded to AAC at 160k.
        arguments.AddRange(job.Mute ? ["-an"] : ["-c:a", "aac", "-b:a", "160k"]);
        // +faststart moves the MP4 index to the front so playback can begin before the whole file
        // arrives.
        arguments.AddRange(["-movflags", "+faststart", output]);
        return arguments;
    }

    /// <summary>
    /// The PATH entries are searched in order for the exact file name, and the first match wins.
    /// Nothing is cached, so every call searches again.
    /// </summary>
    private static string? FindFfmpeg()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Callers hold lock(job). Error is always overwritten, so a non-failure update clears any
    /// earlier error.
    /// </summary>
    private static void Update(VideoEditJob job, string status, int progress, string? error)
    {
        job.Status = status;
        job.Progress = progress;
        job.Error = error;
        job.UpdatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The lock makes all fields come from a single moment.
    /// </summary>
    private static VideoEditJobSummary ToSummary(VideoEditJob job)
    {
        lock (job)
        {
            return new VideoEditJobSummary(job.Id, job.LibraryId, job.RelativePath, job.OutputPath ?? string.Empty,
                job.Status, job.Progress, job.Error, job.CreatedAtUtc, job.UpdatedAtUtc);
        }
    }
}

/// <summary>
/// Deletes what video edit jobs left in their work folder when the server stopped mid-encode.
/// </summary>
public sealed class VideoTranscodingCleanupService(
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor,
    StoragePathService storagePaths) : IHostedService
{
    /// <summary>
    /// Only top-level files are deleted. A file that throws IOException, for example because it is
    /// still open, is skipped rather than failing start-up.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var workDirectory = VideoEditingService.ResolveWorkDirectory(storagePaths, optionsMonitor.CurrentValue);
        if (Directory.Exists(workDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(workDirectory))
            {
                try { File.Delete(file); } catch (IOException) { }
            }
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
