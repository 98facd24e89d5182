/*
 * Keeps a JSON-persisted registry of phone inventories and file-transfer commands, with all of its
 * files under a hidden folder in the storage root. Each public method takes the single-slot gate,
 * loads the index on first use, changes the in-memory document, and usually rewrites the whole
 * index through a temporary file before releasing. A push command is recorded only after its file
 * sits in the outbox; the phone claims it, reads it in chunks, then reports completion, which
 * deletes the outbox copy. A pull command is created from an inventory item; once claimed, the
 * phone uploads either one stream or ordered chunks appended to a partial file, which becomes the
 * inbox file when the declared size is reached. Commands left running over 30 minutes go back to
 * pending on load, listing and claiming.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PersonalCloud.Server.Services;

public sealed partial class MobileBridgeService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; indentation keeps
    /// the index file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    // Cloudflare Tunnel çabuk kesilen tek isteklerde kararlı değil. Telefon küçük parçalar halinde
    // indirir/yükler; toplam boyut aktarım sınırıyla yine de uyumluluğu bozmuyor.
    public const int MaxTunnelChunkBytes = 2 * 1024 * 1024;

    private readonly StoragePathService _storagePaths;
    /// <summary>
    /// Serializes every public operation, file I/O included, so the document and the index file
    /// never see interleaved changes; SemaphoreSlim is not reentrant, and the Core helpers run
    /// inside it without taking it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced wholesale when loaded, otherwise mutated in place and written out whole by
    /// SaveCoreAsync.
    /// </summary>
    private MobileBridgeDocument _document = new();
    /// <summary>
    /// Set after the first load; the index file is not reread afterward, so edits made to it on
    /// disk are not seen while this instance lives.
    /// </summary>
    private bool _loaded;

    public MobileBridgeService(StoragePathService storagePaths)
    {
        _storagePaths = storagePaths;
    }

    /// <summary>
    /// All validation runs before the gate is taken, so bad input fails without touching state; the
    /// new snapshot then replaces any stored inventory with the same device ID.
    /// </summary>
    public async Task<MobileDeviceInventory> UpsertInventoryAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        MobileInventoryUpdate request,
        CancellationToken cancellationToken)
    {
        var deviceId = CleanDeviceId(request.DeviceId);
        var deviceName = CleanText(request.DeviceName, 120, "Cihaz adi");
        // Counted before duplicates are removed, so 25,001 entries fail even if many repeat.
        if (request.Items.Count > 25_000)
        {
            throw new InvalidOperationException("Tek cihaz icin en fazla 25000 oge indekslenebilir.");
        }

        // One bad item rejects the whole update; duplicates by exact, case-sensitive Id keep their
        // first occurrence, so ids "a", "A", "a" leave "a" and "A".
        var items = request.Items
            .Select(ValidateInventoryItem)
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            // Status fields are coerced rather than rejected: battery 130 becomes 100 and -5
            // becomes 0, negative byte counts become null, and bad network or app strings become
            // null. Platform, by contrast, must pass CleanText or the call throws.
            var inventory = new MobileDeviceInventory(
                deviceId,
                deviceName,
                CleanText(request.Platform, 80, "Platform"),
                request.BatteryPercent is { } battery ? Math.Clamp(battery, 0, 100) : null,
                request.IsCharging,
                request.AvailableBytes is >= 0 ? request.AvailableBytes : null,
                DateTimeOffset.UtcNow,
                items,
                request.TotalBytes is >= 0 ? request.TotalBytes : null,
                CleanOptionalStatus(request.NetworkType, 40),
                CleanOptionalStatus(request.AppVersion, 40));

            // Device IDs match case-insensitively, so "Phone-1" replaces "phone-1"; the record is
            // rebuilt rather than edited, and list order does not matter because listing sorts by
            // LastSeenAtUtc.
            _document.Devices.RemoveAll(device => device.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            _document.Devices.Add(inventory);
            await SaveCoreAsync(options, cancellationToken);

            return inventory;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns devices most recently seen first, with item counts in place of item lists.
    /// </summary>
    public async Task<IReadOnlyList<MobileDeviceSummary>> ListDevicesAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            return _document.Devices
                .OrderByDescending(device => device.LastSeenAtUtc)
                .Select(device => new MobileDeviceSummary(
                    device.DeviceId,
                    device.DeviceName,
                    device.Platform,
                    device.BatteryPercent,
                    device.IsCharging,
                    device.AvailableBytes,
                    device.LastSeenAtUtc,
                    device.Items.Count,
                    device.TotalBytes,
                    device.NetworkType,
                    device.AppVersion))
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An empty path matches everything; otherwise "DCIM" keeps "DCIM" and "DCIM/a.jpg" but not
    /// "DCIM2/a.jpg". The query matches name or path using the current culture, so results can
    /// depend on server culture settings.
    /// </summary>
    public async Task<MobileDeviceInventory> GetInventoryAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string deviceId,
        string path,
        string? query,
        int limit,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var device = FindDevice(deviceId);
            // Rejects "." or ".." segments and invalid characters exactly as inventory paths are
            // rejected.
            var normalizedPath = NormalizeRelativePath(path);
            var normalizedQuery = query?.Trim() ?? string.Empty;
            var items = device.Items
                .Where(item => normalizedPath.Length == 0
                    || item.RelativePath.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase)
                    || item.RelativePath.StartsWith(normalizedPath + "/", StringComparison.OrdinalIgnoreCase))
                .Where(item => normalizedQuery.Length == 0
                    || item.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase)
                    || item.RelativePath.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(item => item.ModifiedAtUtc)
                .Take(Math.Clamp(limit, 1, 5_000))
                .ToList();

            // The copy carries the filtered items; the stored inventory keeps its full list.
            return device with { Items = items };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The upload is stored before the command is added, so a command only reaches the index once
    /// its file exists with exactly the declared size, which must be between 1 and
    /// MaxUploadFileBytes.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> QueuePushAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string deviceId,
        string fileName,
        string? contentType,
        long declaredSize,
        Stream content,
        CancellationToken cancellationToken)
    {
        var safeName = SanitizeFileName(fileName);
        if (declaredSize <= 0 || declaredSize > options.MaxUploadFileBytes)
        {
            throw new InvalidOperationException("Dosya boyutu telefon aktarim limitini asiyor.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            // Called only to throw for an unknown device; the result is not needed.
            FindDevice(deviceId);
            var command = NewCommand(deviceId, "push-to-phone", null, safeName, contentType, declaredSize);
            // Named by command ID so every later step can find the file from the command alone.
            var storedRelativePath = $"mobile-bridge/outbox/{command.Id}.bin";
            var destination = ResolveInternalPath(options, storedRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Bytes go to a uniquely named temporary file that is renamed into place only after
            // all checks pass, so a failed upload never leaves a partial outbox file.
            var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
            long written = 0;
            string sha256;

            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1024 * 1024];
                    while (true)
                    {
                        var read = await content.ReadAsync(buffer, cancellationToken);
                        if (read == 0)
                        {
                            break;
                        }

                        written += read;
                        // Stops as soon as the running total passes either limit, so an overlong
                        // stream is not written out in full; declared 10 bytes with 12 arriving
                        // throws on the read that reaches 12.
                        if (written > options.MaxUploadFileBytes || written > declaredSize)
                        {
                            throw new InvalidOperationException("Aktarilan dosya bildirilen boyutu asti.");
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        hash.AppendData(buffer, 0, read);
                    }

                    // Catches short streams: declared 10 bytes with only 8 received throws here.
                    if (written != declaredSize)
                    {
                        throw new InvalidDataException("Aktarilan dosya boyutu bildirilen boyutla eslesmiyor.");
                    }

                    await output.FlushAsync(cancellationToken);
                    sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }

                // Runs after the stream is disposed, so the handle is closed before the rename.
                File.Move(temporary, destination, true);
            }
            catch
            {
                TryDelete(temporary);
                throw;
            }

            command.StoredRelativePath = storedRelativePath;
            // Hex in lowercase; the phone can compare it with its own hash of the downloaded file.
            command.Sha256 = sha256;
            _document.Commands.Add(command);
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Item IDs match ordinally and case-sensitively, as in the inventory deduplication. Size, name
    /// and type come from the inventory, and AppendPullChunkAsync later requires a nonzero size to
    /// equal the uploaded total.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> QueuePullAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string deviceId,
        string itemId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var device = FindDevice(deviceId);
            var item = device.Items.FirstOrDefault(entry => entry.Id == itemId)
                ?? throw new KeyNotFoundException("Telefon dosyasi bulunamadi.");
            var command = NewCommand(deviceId, "pull-from-phone", item.Id, item.Name, item.ContentType, item.Size);
            _document.Commands.Add(command);
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stale commands are requeued in memory but not saved here; the change reaches disk with the
    /// next save. A null or blank device ID lists every device's commands, newest first, with the
    /// limit clamped to 1..1000.
    /// </summary>
    public async Task<IReadOnlyList<MobileBridgeCommandSummary>> ListCommandsAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string? deviceId,
        int limit,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            RequeueStaleCommands();
            return _document.Commands
                .Where(command => string.IsNullOrWhiteSpace(deviceId) || command.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(command => command.CreatedAtUtc)
                .Take(Math.Clamp(limit, 1, 1000))
                .Select(ToSummary)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns up to 10 of the device's oldest pending or running commands. Running ones are
    /// returned again so a phone that lost an earlier claim response sees its work again.
    /// </summary>
    public async Task<IReadOnlyList<MobileBridgeCommandSummary>> ClaimAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string deviceId,
        int limit,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            FindDevice(deviceId);
            RequeueStaleCommands();
            var commands = _document.Commands
                .Where(command => command.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)
                    && command.Status is "pending" or "running")
                .OrderBy(command => command.CreatedAtUtc)
                .Take(Math.Clamp(limit, 1, 10))
                .ToArray();
            foreach (var command in commands)
            {
                // Only pending commands get a new start time; a running command keeps its own, so
                // repeated claims do not reset the 30-minute stale clock.
                if (command.Status == "pending")
                {
                    command.Status = "running";
                    command.StartedAtUtc = DateTimeOffset.UtcNow;
                    command.Error = null;
                }
            }

            // Saves whenever anything is returned, even if all were already running; requeue
            // changes made above are written along with it.
            if (commands.Length > 0)
            {
                await SaveCoreAsync(options, cancellationToken);
            }

            return commands.Select(ToSummary).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Completed or canceled commands are returned unchanged, so repeated reports are harmless. A
    /// failed command stays failed, and ClaimAsync only hands out pending or running commands.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> CompleteAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        MobileCommandCompletion request,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            if (command.Status is "completed" or "canceled")
            {
                return ToSummary(command);
            }

            // The error text is checked before anything changes, so a rejected report leaves the
            // command as it was.
            command.Error = request.Success ? null : CleanText(request.Error, 500, "Hata");
            command.Status = request.Success ? "completed" : "failed";
            // Pull commands keep the TransferredBytes set by their uploads.
            if (request.Success && command.Type == "push-to-phone")
            {
                command.TransferredBytes = command.Size;
            }
            command.CompletedAtUtc = DateTimeOffset.UtcNow;
            // The outbox copy is removed on success and on failure alike; ReadPushChunkAsync only
            // serves running commands, so after this report nothing reads the file.
            if (command.Type == "push-to-phone" && !string.IsNullOrWhiteSpace(command.StoredRelativePath))
            {
                TryDelete(ResolveInternalPath(options, command.StoredRelativePath));
                command.StoredRelativePath = null;
            }

            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Single-request alternative to the chunked upload; the command must be a claimed (running)
    /// pull. The hash is optional, but the size is always checked.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> UploadPulledFileAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        long declaredSize,
        string? sha256,
        Stream content,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            // Rejects repeat uploads once a command completes, since its status is no longer
            // running.
            if (command.Type != "pull-from-phone" || command.Status != "running")
            {
                throw new InvalidOperationException("Komut telefon yuklemesi kabul etmiyor.");
            }

            if (declaredSize <= 0 || declaredSize > options.MaxUploadFileBytes)
            {
                throw new InvalidOperationException("Telefon dosyasi boyut limitini asiyor.");
            }

            var storedRelativePath = $"mobile-bridge/inbox/{command.Id}.bin";
            var destination = ResolveInternalPath(options, storedRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
            long written = 0;
            string actualHash;

            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1024 * 1024];
                    while (true)
                    {
                        var read = await content.ReadAsync(buffer, cancellationToken);
                        if (read == 0)
                        {
                            break;
                        }

                        written += read;
                        if (written > declaredSize || written > options.MaxUploadFileBytes)
                        {
                            throw new InvalidDataException("Telefon dosyasi bildirilen boyutu asti.");
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        hash.AppendData(buffer, 0, read);
                    }

                    actualHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                    // A blank sha256 skips the hash check only; comparison ignores case, so
                    // uppercase hex is accepted.
                    if (written != declaredSize
                        || (!string.IsNullOrWhiteSpace(sha256) && !actualHash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException("Telefon dosyasi boyut veya SHA-256 dogrulamasindan gecemedi.");
                    }
                    // Flushed only after validation; a failed check leaves the catch below to
                    // delete the temporary file.
                    await output.FlushAsync(cancellationToken);
                }

                File.Move(temporary, destination, true);
            }
            catch
            {
                TryDelete(temporary);
                throw;
            }

            command.StoredRelativePath = storedRelativePath;
            // Size takes the received byte count; this path does not compare it with the inventory
            // size the way AppendPullChunkAsync does.
            command.Size = written;
            command.TransferredBytes = written;
            command.Sha256 = actualHash;
            command.Status = "completed";
            command.CompletedAtUtc = DateTimeOffset.UtcNow;
            command.Error = null;
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// incoming selects a pulled file for download to the PC; otherwise a push file in the outbox.
    /// Status is not checked, only that a stored file exists. The method returns a path and
    /// metadata rather than an open stream, so the caller reads the file after the gate is
    /// released.
    /// </summary>
    public async Task<MobileBridgeContent> OpenCommandContentAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        bool incoming,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            if (incoming && command.Type != "pull-from-phone")
            {
                throw new InvalidOperationException("Komut PC indirmesi icermiyor.");
            }
            if (!incoming && command.Type != "push-to-phone")
            {
                throw new InvalidOperationException("Komut telefon indirmesi icermiyor.");
            }
            if (string.IsNullOrWhiteSpace(command.StoredRelativePath))
            {
                throw new FileNotFoundException("Komut icerigi henuz hazir degil.");
            }

            var path = ResolveInternalPath(options, command.StoredRelativePath);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Komut icerigi bulunamadi.");
            }

            return new MobileBridgeContent(path, command.FileName, command.ContentType, command.Size, command.Sha256);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Serves one slice of a push file to the phone while the command is running. A push always has
    /// a declared size of at least 1, so offset 0 is always valid for it.
    /// </summary>
    public async Task<MobileBridgeChunk> ReadPushChunkAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        long offset,
        int requestedLength,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            if (command.Type != "push-to-phone" || command.Status != "running")
            {
                throw new InvalidOperationException("Komut telefon indirmesi icin hazir degil.");
            }

            if (offset < 0 || offset >= command.Size)
            {
                throw new InvalidOperationException("Telefon indirme ofseti gecersiz.");
            }

            // With Size 5,000,000, offset 4,194,304 and 4 MiB requested, length clamps to
            // 2,097,152, count becomes min(2,097,152, 805,696) = 805,696, and the final flag is
            // set.
            var length = Math.Clamp(requestedLength, 1, MaxTunnelChunkBytes);
            var count = (int)Math.Min(length, command.Size - offset);
            if (string.IsNullOrWhiteSpace(command.StoredRelativePath))
            {
                throw new FileNotFoundException("Komut icerigi bulunamadi.");
            }

            var path = ResolveInternalPath(options, command.StoredRelativePath);
            var bytes = new byte[count];
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, MaxTunnelChunkBytes, FileOptions.RandomAccess | FileOptions.Asynchronous);
            input.Position = offset;
            // Throws EndOfStreamException if the file on disk is shorter than the command's Size
            // says.
            await input.ReadExactlyAsync(bytes, cancellationToken);

            // The per-chunk hash lets the phone verify each slice; the last flag becomes true once
            // offset plus count reaches Size.
            return new MobileBridgeChunk(
                bytes,
                offset,
                command.Size,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                offset + count >= command.Size);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The body is read and hashed before the gate is taken, so one slow upload does not block
    /// other operations while it transfers; the chunk is at most 2 MiB and must not be empty.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> AppendPullChunkAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        long offset,
        long declaredTotalSize,
        string chunkSha256,
        Stream content,
        CancellationToken cancellationToken)
    {
        if (offset < 0 || declaredTotalSize <= 0 || declaredTotalSize > options.MaxUploadFileBytes)
        {
            throw new InvalidOperationException("Telefon dosyasi boyut veya ofset bilgisi gecersiz.");
        }

        var chunk = await ReadBoundedChunkAsync(content, cancellationToken);
        var chunkHash = Convert.ToHexString(SHA256.HashData(chunk)).ToLowerInvariant();
        if (!chunkHash.Equals(chunkSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Telefon dosya parcasi SHA-256 dogrulamasindan gecemedi.");
        }

        // With a 3 MiB total, a 2 MiB chunk at offset 2 MiB fails here because it would end at 4
        // MiB.
        if (offset + chunk.Length > declaredTotalSize)
        {
            throw new InvalidDataException("Telefon dosya parcasi bildirilen toplam boyutu asti.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            if (command.Type != "pull-from-phone" || command.Status != "running")
            {
                throw new InvalidOperationException("Komut telefon yuklemesi kabul etmiyor.");
            }

            // A command Size of 0, which inventory items may report, skips this match.
            if (command.Size > 0 && command.Size != declaredTotalSize)
            {
                throw new InvalidDataException("Telefon dosyasi envanter boyutuyla eslesmiyor.");
            }

            var partialRelativePath = $"mobile-bridge/inbox/{command.Id}.part";
            var partialPath = ResolveInternalPath(options, partialRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
            // The partial file's length is the resume point; no separate progress record is kept.
            var currentLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
            // A retried chunk is accepted without writing only if it lies wholly inside the
            // existing data and matches it byte for byte: with a 2 MiB file, a 1 MiB chunk at 0
            // returns progress 2 MiB, while a 2 MiB chunk at 1 MiB is rejected. This path returns
            // without saving.
            if (offset < currentLength)
            {
                if (offset + chunk.Length > currentLength
                    || !await ExistingChunkMatchesAsync(partialPath, offset, chunk, cancellationToken))
                {
                    throw new InvalidDataException("Telefon dosya parcasi daha onceki veriyle eslesmiyor.");
                }

                command.TransferredBytes = currentLength;
                return ToSummary(command);
            }
            // Gaps are refused: with 1 MiB on disk, offset 2 MiB fails and the message names
            // 1048576 as the expected offset.
            if (offset != currentLength)
            {
                throw new InvalidDataException($"Telefon dosya parcasi sirasi gecersiz. Beklenen ofset: {currentLength}.");
            }

            await using (var output = new FileStream(partialPath, FileMode.Append, FileAccess.Write, FileShare.None, MaxTunnelChunkBytes, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await output.WriteAsync(chunk, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }

            // Chunks of 2 MiB at 0 and 1 MiB at 2 MiB bring a 3 MiB file to its total, which
            // triggers finalization below.
            command.TransferredBytes = offset + chunk.Length;
            if (command.TransferredBytes == declaredTotalSize)
            {
                var storedRelativePath = $"mobile-bridge/inbox/{command.Id}.bin";
                var destination = ResolveInternalPath(options, storedRelativePath);
                string actualHash;
                // The whole-file hash is recomputed from disk, because each per-chunk hash only
                // covers its own slice.
                await using (var input = File.OpenRead(partialPath))
                {
                    actualHash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
                }
                // After the rename no .part file remains, so CancelAsync's delete of that path
                // finds nothing.
                File.Move(partialPath, destination, true);

                command.StoredRelativePath = storedRelativePath;
                command.Size = declaredTotalSize;
                command.Sha256 = actualHash;
                command.Status = "completed";
                command.CompletedAtUtc = DateTimeOffset.UtcNow;
                command.Error = null;
            }

            // Each newly appended chunk is saved, so listings show transfer progress.
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Any command not completed, including failed or already canceled ones, becomes canceled and
    /// loses its stored file and any partial upload. Completed commands are returned unchanged and
    /// keep their files.
    /// </summary>
    public async Task<MobileBridgeCommandSummary> CancelAsync(
        PersonalCloud.Server.Options.PersonalCloudOptions options,
        string commandId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var command = FindCommand(commandId);
            if (command.Status != "completed")
            {
                command.Status = "canceled";
                command.CompletedAtUtc = DateTimeOffset.UtcNow;
                if (!string.IsNullOrWhiteSpace(command.StoredRelativePath))
                {
                    TryDelete(ResolveInternalPath(options, command.StoredRelativePath));
                }
                TryDelete(ResolveInternalPath(options, $"mobile-bridge/inbox/{command.Id}.part"));
                await SaveCoreAsync(options, cancellationToken);
            }

            return ToSummary(command);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing index leaves the current empty document. An index that fails to parse is replaced
    /// by an empty document, so the next save drops every stored device and command. Other errors
    /// such as I/O failures propagate and leave _loaded false, so the next call tries again.
    /// </summary>
    private async Task EnsureLoadedCoreAsync(PersonalCloud.Server.Options.PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        if (_loaded)
        {
            return;
        }

        var indexPath = ResolveIndexPath(options);
        if (File.Exists(indexPath))
        {
            try
            {
                await using var input = File.OpenRead(indexPath);
                _document = await JsonSerializer.DeserializeAsync<MobileBridgeDocument>(input, JsonOptions, cancellationToken)
                    ?? new MobileBridgeDocument();
            }
            catch (JsonException)
            {
                _document = new MobileBridgeDocument();
            }
        }

        // Requeued in memory only; the result is written by whichever operation saves next.
        RequeueStaleCommands();
        _loaded = true;
    }

    /// <summary>
    /// Writes the whole document to a temporary file and then replaces the index, so a failed write
    /// leaves the previous index intact. Callers hold the gate.
    /// </summary>
    private async Task SaveCoreAsync(PersonalCloud.Server.Options.PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        var path = ResolveIndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, _document, JsonOptions, cancellationToken);
            await output.FlushAsync(cancellationToken);
        }
        File.Move(temporary, path, true);
    }

    private MobileDeviceInventory FindDevice(string deviceId)
    {
        // Case-insensitive, matching how UpsertInventoryAsync replaces inventories.
        return _document.Devices.FirstOrDefault(device => device.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Telefon envanteri bulunamadi.");
    }

    private MobileBridgeCommand FindCommand(string commandId)
    {
        // Ordinal, case-sensitive match; IDs are created as 32 lowercase hex characters.
        return _document.Commands.FirstOrDefault(command => command.Id == commandId)
            ?? throw new KeyNotFoundException("Telefon aktarim komutu bulunamadi.");
    }

    private void RequeueStaleCommands()
    {
        // A running command whose StartedAtUtc is null compares as not earlier than the cutoff, so
        // it is never requeued here.
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-30);
        foreach (var command in _document.Commands.Where(command => command.Status == "running" && command.StartedAtUtc < cutoff))
        {
            command.Status = "pending";
            command.StartedAtUtc = null;
            command.Error = "Telefon islemi yarida kaldi; yeniden denenecek.";
        }
    }

    private string ResolveIndexPath(PersonalCloud.Server.Options.PersonalCloudOptions options)
    {
        return ResolveInternalPath(options, "mobile-bridge/index.json");
    }

    /// <summary>
    /// Every internal file lives under ".phonetopc/" below the storage root; StoragePathService
    /// builds the final child path.
    /// </summary>
    private string ResolveInternalPath(PersonalCloud.Server.Options.PersonalCloudOptions options, string relativePath)
    {
        var root = _storagePaths.ResolveStorageRoot(options);
        return _storagePaths.ResolveChildPath(root, ".phonetopc/" + relativePath);
    }

    /// <summary>
    /// Every command starts pending with a fresh 32-character hex ID; the name is sanitized again,
    /// and a blank content type defaults to application/octet-stream.
    /// </summary>
    private static MobileBridgeCommand NewCommand(string deviceId, string type, string? itemId, string fileName, string? contentType, long size)
    {
        return new MobileBridgeCommand
        {
            Id = Guid.NewGuid().ToString("N"),
            DeviceId = CleanDeviceId(deviceId),
            Type = type,
            ItemId = itemId,
            FileName = SanitizeFileName(fileName),
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType.Trim(),
            Size = size,
            Status = "pending",
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns a copy with cleaned ID, name, path and content type; other fields pass through, and
    /// a size of 0 is allowed.
    /// </summary>
    private static MobileInventoryItem ValidateInventoryItem(MobileInventoryItem item)
    {
        var id = CleanText(item.Id, 200, "Oge ID");
        var name = SanitizeFileName(item.Name);
        var relativePath = NormalizeRelativePath(item.RelativePath);
        if (item.Size < 0)
        {
            throw new InvalidOperationException("Telefon oge boyutu gecersiz.");
        }

        return item with
        {
            Id = id,
            Name = name,
            RelativePath = relativePath,
            ContentType = string.IsNullOrWhiteSpace(item.ContentType) ? "application/octet-stream" : CleanText(item.ContentType, 150, "Icerik turu")
        };
    }

    private static string NormalizeRelativePath(string? value)
    {
        // Backslashes become slashes before trimming, so " \DCIM\Camera\ " becomes "DCIM/Camera";
        // empty segments from "a//b" are skipped by the check but kept in the returned text.
        var normalized = (value ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        // Invalid file-name characters are platform dependent, so the same path can pass on one OS
        // and fail on another.
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(part => part is "." or ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new InvalidOperationException("Telefon goreli yolu gecersiz.");
        }

        return normalized;
    }

    /// <summary>
    /// Accepts 1 to 160 characters of letters, digits, '-', '_' and '.'; char.IsLetterOrDigit also
    /// admits non-ASCII letters and digits.
    /// </summary>
    private static string CleanDeviceId(string value)
    {
        var cleaned = CleanText(value, 160, "Cihaz ID");
        if (cleaned.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_' && character != '.'))
        {
            throw new InvalidOperationException("Cihaz ID gecersiz.");
        }

        return cleaned;
    }

    /// <summary>
    /// Length is measured after trimming and must be 1..maxLength; null or blank input, or any
    /// control character such as a newline or tab, throws with the label in the message.
    /// </summary>
    private static string CleanText(string? value, int maxLength, string label)
    {
        var cleaned = value?.Trim() ?? string.Empty;
        if (cleaned.Length is < 1 || cleaned.Length > maxLength || cleaned.Any(char.IsControl))
        {
            throw new InvalidOperationException($"{label} gecersiz.");
        }

        return cleaned;
    }

    /// <summary>
    /// Lenient counterpart of CleanText for optional status fields: bad input becomes null instead
    /// of throwing.
    /// </summary>
    private static string? CleanOptionalStatus(string? value, int maxLength)
    {
        var cleaned = value?.Trim();
        return string.IsNullOrWhiteSpace(cleaned) || cleaned.Length > maxLength || cleaned.Any(char.IsControl) ? null : cleaned;
    }

    private static string SanitizeFileName(string value)
    {
        // Path.GetFileName drops any directory part, so "photos/../a.jpg" becomes "a.jpg"; which
        // characters count as separators or invalid depends on the platform.
        var name = Path.GetFileName(value.Trim());
        if (name.Length is < 1 or > 180 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidOperationException("Dosya adi gecersiz.");
        }

        return name;
    }

    private static MobileBridgeCommandSummary ToSummary(MobileBridgeCommand command)
    {
        // Only a completed pull with a stored file is flagged as downloadable; push files are
        // never flagged.
        var hasDownload = command.Type == "pull-from-phone"
            && command.Status == "completed"
            && !string.IsNullOrWhiteSpace(command.StoredRelativePath);

        return new MobileBridgeCommandSummary(
            command.Id,
            command.DeviceId,
            command.Type,
            command.ItemId,
            command.FileName,
            command.ContentType,
            command.Size,
            command.Sha256,
            command.Status,
            command.CreatedAtUtc,
            command.StartedAtUtc,
            command.CompletedAtUtc,
            command.Error,
            command.TransferredBytes,
            hasDownload);
    }

    /// <summary>
    /// Checks the limit before each write, so the buffer never grows past 2 MiB: exactly 2 MiB is
    /// accepted and one byte more throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedChunkAsync(Stream content, CancellationToken cancellationToken)
    {
        await using var output = new MemoryStream();
        var buffer = new byte[128 * 1024];
        while (true)
        {
            var read = await content.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            if (output.Length + read > MaxTunnelChunkBytes)
            {
                throw new InvalidDataException("Telefon dosya parcasi 2 MiB limitini asiyor.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }

        if (output.Length == 0)
        {
            throw new InvalidDataException("Telefon dosya parcasi bos olamaz.");
        }

        return output.ToArray();
    }

    private static async Task<bool> ExistingChunkMatchesAsync(string path, long offset, byte[] expected, CancellationToken cancellationToken)
    {
        // The caller has already made sure the range lies inside the file; FixedTimeEquals
        // compares equal-length arrays without exiting early.
        var existing = new byte[expected.Length];
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, MaxTunnelChunkBytes, FileOptions.RandomAccess | FileOptions.Asynchronous);
        input.Position = offset;
        await input.ReadExactlyAsync(existing, cancellationToken);
        return CryptographicOperations.FixedTimeEquals(existing, expected);
    }

    /// <summary>
    /// Errors are swallowed, so cleanup inside catch blocks never replaces the exception being
    /// rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
