/*
 * Keeps one JSON document of phone notifications, clipboard history and queued device commands in
 * memory, loading it from disk on first use and rewriting it after each change. Every public
 * method takes the same one-permit semaphore, calls EnsureLoadedAsync, reads or changes the
 * document, and for writes calls Trim and then SaveAsync before releasing. Phones push batches
 * through IngestAsync, fetch work through ClaimAsync and report results through CompleteAsync,
 * while the PC side queues clipboard and reply commands. Commands move from pending to running to
 * completed or failed, and running ones older than five minutes go back to pending on that
 * device's next claim.
 */
namespace PersonalCloud.Server.Services;

using System.Text.Json;
using PersonalCloud.Server.Options;

/// <summary>
/// A notification as stored: DeviceId comes from the batch rather than the item, ReceivedAtUtc is
/// stamped on ingest, and Id is unique only within one device.
/// </summary>
public sealed record CompanionNotification(
    string Id,
    string DeviceId,
    string PackageName,
    string AppName,
    string? Title,
    string? Text,
    DateTimeOffset PostedAtUtc,
    bool CanReply,
    DateTimeOffset ReceivedAtUtc);

public sealed class DeviceCompanionDocument
{
    public List<CompanionNotification> Notifications { get; set; } = [];
    public List<CompanionClipboardEntry> Clipboard { get; set; } = [];
    public List<CompanionCommand> Commands { get; set; } = [];
}

public sealed class DeviceCompanionService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; indentation only
    /// affects how the index file looks.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly StoragePathService storagePaths;
    /// <summary>
    /// One permit, so loading, changes and file writes from concurrent requests never interleave;
    /// document and loaded must only be touched while holding it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Replaced wholesale by loading, Trim and the failure reset, so callers must never keep a
    /// reference to its lists.
    /// </summary>
    private DeviceCompanionDocument document = new();
    /// <summary>
    /// While false, the next call re-reads the index file before doing anything.
    /// </summary>
    private bool loaded;

    public DeviceCompanionService(StoragePathService storagePaths)
    {
        this.storagePaths = storagePaths;
    }

    public async Task IngestAsync(PersonalCloudOptions options, CompanionEventBatch request, CancellationToken cancellationToken)
    {
        // Validated before taking the gate, so a bad device ID throws without touching state.
        var deviceId = Clean(request.DeviceId, 160, "Cihaz ID");
        // WaitAsync sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a permit it did not get.
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Only the first 100 notifications of a batch are read. Any invalid required field
            // throws and aborts the whole batch before saving; the catch below drops what it
            // stored so far.
            foreach (var item in request.Notifications.Take(100))
            {
                // Id, package and app name are required and throw when invalid; title and text
                // instead become null when empty, too long or holding disallowed control
                // characters.
                var notification = new CompanionNotification(
                    Clean(item.Id, 220, "Bildirim ID"),
                    deviceId,
                    Clean(item.PackageName, 180, "Paket"),
                    Clean(item.AppName, 100, "Uygulama"),
                    CleanOptional(item.Title, 240),
                    CleanOptional(item.Text, 1_200),
                    item.PostedAtUtc,
                    item.CanReply,
                    DateTimeOffset.UtcNow);
                // Re-sending an ID from the same device replaces the earlier copy, so there is one
                // entry per device and ID with a fresh ReceivedAtUtc.
                document.Notifications.RemoveAll(existing => existing.DeviceId == deviceId && existing.Id == notification.Id);
                document.Notifications.Add(notification);
            }

            if (request.Clipboard is not null)
            {
                AddClipboardCore(
                    deviceId,
                    "phone",
                    request.Clipboard.Text,
                    request.Clipboard.ContentType,
                    request.Clipboard.CreatedAtUtc);
            }

            // Trimming before saving keeps the file within the caps Trim enforces.
            Trim();
            await SaveAsync(options, cancellationToken);
        }
        catch
        {
            // A rejected batch keeps none of its items: the next call reloads what was saved.
            document = new DeviceCompanionDocument();
            loaded = false;
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<CompanionNotification>> ListNotificationsAsync(
        PersonalCloudOptions options,
        string? deviceId,
        int limit,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Device matching here ignores case, unlike the ordinal comparisons in replace, reply
            // lookup and claim; a blank deviceId lists all devices. A limit of 0 becomes 1, 1000
            // becomes 500.
            return document.Notifications
                .Where(item => string.IsNullOrWhiteSpace(deviceId) ||
                               item.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.PostedAtUtc)
                .Take(Math.Clamp(limit, 1, 500))
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<CompanionClipboardEntry>> ListClipboardAsync(
        PersonalCloudOptions options,
        int limit,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // The clamp ceiling of 100 matches the clipboard cap in Trim.
            return document.Clipboard
                .OrderByDescending(item => item.CreatedAtUtc)
                .Take(Math.Clamp(limit, 1, 100))
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CompanionCommand> QueueClipboardAsync(
        PersonalCloudOptions options,
        string deviceId,
        CompanionClipboardRequest request,
        CancellationToken cancellationToken)
    {
        // Validated outside the gate. Text that parses as an absolute URI with an http or https
        // scheme becomes an open-url command; plain text such as "notes" or other schemes becomes
        // set-clipboard.
        var text = CleanMultiline(request.Text, 20_000, "Pano metni");
        var isUrl = Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "http" or "https";
        var type = isUrl ? "open-url" : "set-clipboard";
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Also recorded in clipboard history with source "pc", alongside the queued command
            // for the device.
            AddClipboardCore(deviceId, "pc", text, request.ContentType, DateTimeOffset.UtcNow);
            var command = CreateCommand(deviceId, type, text, null);
            document.Commands.Add(command);
            Trim();
            await SaveAsync(options, cancellationToken);
            return command;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CompanionCommand> QueueReplyAsync(
        PersonalCloudOptions options,
        string notificationId,
        string? deviceId,
        CompanionReplyRequest request,
        CancellationToken cancellationToken)
    {
        var text = CleanMultiline(request.Text, 2_000, "Yanit");
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Looked up by ID on the given device, or across all devices when none is given, since
            // two devices may post the same ID. The command goes to the device that posted it.
            var notification = document.Notifications.FirstOrDefault(item => item.Id == notificationId &&
                                   (string.IsNullOrWhiteSpace(deviceId) || item.DeviceId == deviceId))
                ?? throw new KeyNotFoundException("Bildirim bulunamadi.");
            // Thrown after lookup and before any change, so nothing is queued or saved.
            if (!notification.CanReply)
            {
                throw new InvalidOperationException("Bu bildirim uzaktan yaniti desteklemiyor.");
            }
            // The command goes to the device stored on the notification, and NotificationId links
            // the reply back to it.
            var command = CreateCommand(notification.DeviceId, "notification-reply", text, notification.Id);
            document.Commands.Add(command);
            Trim();
            await SaveAsync(options, cancellationToken);
            return command;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<CompanionCommand>> ClaimAsync(
        PersonalCloudOptions options,
        CompanionClaimRequest request,
        CancellationToken cancellationToken)
    {
        var deviceId = Clean(request.DeviceId, 160, "Cihaz ID");
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // A five-minute lease: a command claimed at 10:00 and still running at a 10:06 claim
            // returns to pending and is handed out again, so work from a device that stopped
            // midway is retried.
            var staleBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
            foreach (var stale in document.Commands.Where(command =>
                         command.DeviceId == deviceId &&
                         command.Status == "running" &&
                         command.ClaimedAtUtc < staleBefore))
            {
                stale.Status = "pending";
                stale.ClaimedAtUtc = null;
            }

            // Oldest pending first, between 1 and 20 per call; a limit of 0 still yields one.
            var commands = document.Commands
                .Where(command => command.DeviceId == deviceId && command.Status == "pending")
                .OrderBy(command => command.CreatedAtUtc)
                .Take(Math.Clamp(request.Limit, 1, 20))
                .ToArray();
            foreach (var command in commands)
            {
                command.Status = "running";
                command.ClaimedAtUtc = DateTimeOffset.UtcNow;
            }
            // Saved even when nothing was claimed, which also stores any stale commands reset
            // above.
            await SaveAsync(options, cancellationToken);
            return commands;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CompanionCommand> CompleteAsync(
        PersonalCloudOptions options,
        string commandId,
        CompanionCompleteRequest request,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(options, cancellationToken);
            // Found by ID alone, with no device or status check, so a completed command can be
            // marked again.
            var command = document.Commands.FirstOrDefault(item => item.Id == commandId)
                ?? throw new KeyNotFoundException("Eslekci komutu bulunamadi.");
            command.Status = request.Success ? "completed" : "failed";
            // CleanOptional yields null for a missing message or one over 500 characters, so those
            // fall back to the default text.
            command.Error = request.Success ? null : CleanOptional(request.Error, 500) ?? "Komut basarisiz.";
            command.CompletedAtUtc = DateTimeOffset.UtcNow;
            await SaveAsync(options, cancellationToken);
            return command;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The ID is 32 hex digits with no hyphens; the device ID is re-validated here, so an invalid
    /// one throws before the command is added.
    /// </summary>
    private CompanionCommand CreateCommand(string deviceId, string type, string text, string? notificationId)
        => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            DeviceId = Clean(deviceId, 160, "Cihaz ID"),
            Type = type,
            Text = text,
            NotificationId = notificationId,
            Status = "pending",
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

    private void AddClipboardCore(
        string deviceId,
        string source,
        string text,
        string? contentType,
        DateTimeOffset createdAtUtc)
    {
        var normalized = CleanMultiline(text, 20_000, "Pano metni");
        // Trim leaves the list newest-first, so the first element is the latest entry. Only an
        // exact repeat of it from the same device and source is skipped; repeats of older entries
        // are added again.
        var latest = document.Clipboard.FirstOrDefault();
        if (latest is not null &&
            latest.DeviceId == deviceId &&
            latest.Source == source &&
            latest.Text == normalized)
        {
            return;
        }

        document.Clipboard.Add(new CompanionClipboardEntry(
            Guid.NewGuid().ToString("N"),
            Clean(deviceId, 160, "Cihaz ID"),
            source,
            normalized,
            CleanOptional(contentType, 80) ?? "text/plain",
            createdAtUtc));
    }

    /// <summary>
    /// Caps are 500 notifications by PostedAtUtc, 100 clipboard entries and 500 commands by
    /// CreatedAtUtc. Commands are dropped whatever their status, and a notification with an old
    /// phone timestamp can be dropped straight away.
    /// </summary>
    private void Trim()
    {
        document.Notifications = document.Notifications
            .OrderByDescending(item => item.PostedAtUtc)
            .Take(500)
            .ToList();
        document.Clipboard = document.Clipboard
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(100)
            .ToList();
        document.Commands = document.Commands
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(500)
            .ToList();
    }

    /// <summary>
    /// A missing file keeps the current document; unreadable JSON starts empty and is overwritten
    /// on the next save. Other errors propagate with loaded still false, so the next call tries
    /// again.
    /// </summary>
    private async Task EnsureLoadedAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        if (loaded)
        {
            return;
        }
        var path = IndexPath(options);
        if (File.Exists(path))
        {
            try
            {
                await using var input = File.OpenRead(path);
                document = await JsonSerializer.DeserializeAsync<DeviceCompanionDocument>(input, JsonOptions, cancellationToken)
                    ?? new DeviceCompanionDocument();
            }
            catch (JsonException)
            {
                document = new DeviceCompanionDocument();
            }
        }
        loaded = true;
    }

    private async Task SaveAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        var path = IndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temporary file and then moving it over the index means the
        // index is only ever replaced by a fully written file; CreateNew fails rather than reuse
        // an existing name.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, document, JsonOptions, cancellationToken);
            await output.FlushAsync(cancellationToken);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The index sits at a fixed relative path under the storage root resolved from the options.
    /// </summary>
    private string IndexPath(PersonalCloudOptions options)
        => storagePaths.ResolveChildPath(
            storagePaths.ResolveStorageRoot(options),
            ".phonetopc/companion/index.json");

    /// <summary>
    /// Trims, then requires 1 to maxLength characters and no control characters at all, not even
    /// newlines: "  abc  " returns "abc", while an empty or whitespace-only value throws
    /// "&lt;label&gt; gecersiz.".
    /// </summary>
    private static string Clean(string? value, int maxLength, string label)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length < 1 || normalized.Length > maxLength || normalized.Any(char.IsControl))
        {
            throw new InvalidOperationException(label + " gecersiz.");
        }
        return normalized;
    }

    /// <summary>
    /// Never throws and never truncates: a 1,300-character notification text against a 1,200 limit
    /// becomes null. CR, LF and tab are allowed; other control characters give null.
    /// </summary>
    private static string? CleanOptional(string? value, int maxLength)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) || normalized.Length > maxLength ||
               normalized.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t'))
            ? null
            : normalized;
    }

    /// <summary>
    /// Same rules as CleanOptional but required: an empty, too long or disallowed value throws
    /// instead of returning null.
    /// </summary>
    private static string CleanMultiline(string? value, int maxLength, string label)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length < 1 || normalized.Length > maxLength ||
            normalized.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')))
        {
            throw new InvalidOperationException(label + " gecersiz.");
        }
        return normalized;
    }
}
