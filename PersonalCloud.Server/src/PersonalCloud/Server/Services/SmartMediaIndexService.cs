/*
 * Keeps a JSON index of the image files in the configured libraries, with EXIF date, GPS position,
 * camera model, tags, OCR text and face embeddings for each file, and answers snapshot, search and
 * edit requests from it. ScanAsync walks the libraries, reuses entries whose size and modification
 * time have not changed, and sends the rest through AnalyzeAsync. It then regroups every face
 * embedding into people with RebuildPeople and writes the whole document to disk. The document is
 * loaded lazily by EnsureLoadedAsync, and every read or write of it happens while holding
 * _indexGate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using TesseractOCR;
using TesseractOCR.Enums;
using FaceAiSharp;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Readers and editors wait on _indexGate, and only one scan runs at a time through _scanGate. The
/// scan status is replaced wholesale, as an immutable record, so Status can be read without a lock.
/// </summary>
public sealed class SmartMediaIndexService(
    StoragePathService storagePaths,
    IOptionsMonitor<PersonalCloudOptions> optionsMonitor,
    LocalImageClassifier imageClassifier,
    OfflinePlaceResolver placeResolver,
    ILogger<SmartMediaIndexService> logger) : IDisposable
{
    /// <summary>
    /// Checked against Path.GetExtension, so ".JPG" and ".jpg" both qualify.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff"
    };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Held for a whole scan; a second ScanAsync call does not wait for it.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// SemaphoreSlim is not reentrant, so code that holds this gate must not call EnsureLoadedAsync
    /// or any public method of this class.
    /// </summary>
    private readonly SemaphoreSlim _indexGate = new(1, 1);
    private SmartMediaIndexDocument _document = new();
    /// <summary>
    /// Set only after a load attempt that either read the file, found none, or hit corrupt JSON;
    /// any other failure leaves it false so the next call tries again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Fields are State, Processed, Total, CurrentFile, LastCompletedAt and Error, in that order,
    /// as the later `with` expressions show.
    /// </summary>
    private SmartMediaScanStatus _status = new("idle", 0, 0, null, null, null);
    /// <summary>
    /// Created on first use and reused for every later image; disposed in Dispose.
    /// </summary>
    private Engine? _ocrEngine;
    private IFaceDetectorWithLandmarks? _faceDetector;
    private IFaceEmbeddingsGenerator? _faceEmbeddingsGenerator;

    public SmartMediaScanStatus Status => _status;

    /// <summary>
    /// Builds the snapshot under the gate so it sees a consistent People and Items pair, even
    /// mid-scan after a progress save.
    /// </summary>
    public async Task<SmartMediaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(optionsMonitor.CurrentValue, cancellationToken);
        await _indexGate.WaitAsync(cancellationToken);
        try { return BuildSnapshot(_document, _status); }
        finally { _indexGate.Release(); }
    }

    public async Task<SmartMediaSearchResult> SearchAsync(
        string? query, string? personId, bool requireLocation, int limit, CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(optionsMonitor.CurrentValue, cancellationToken);
        // Splits on spaces only; an empty or null query gives no terms, so every item that passes
        // the person and location filters matches.
        var terms = (query ?? string.Empty).Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            // Maps person ids to names so that searching a renamed person's name finds their
            // photos.
            var people = _document.People.ToDictionary(item => item.Id, item => item.Name, StringComparer.Ordinal);
            // Each term must appear somewhere in the joined text, ignoring case with the current
            // culture. For example, "beach 2019" needs both words, whether they come from tags,
            // the path, OCR text or a place. Results are newest first by capture time, falling
            // back to modification time.
            var matches = _document.Items
                .Where(item => string.IsNullOrWhiteSpace(personId) || item.PersonIds.Contains(personId))
                .Where(item => !requireLocation || item.Latitude.HasValue && item.Longitude.HasValue)
                .Select(item => new
                {
                    Item = item,
                    Text = string.Join(' ', item.Name, item.RelativePath, item.OcrText, item.CameraModel, item.PlaceLabel, item.City, item.Country,
                        string.Join(' ', item.Tags), string.Join(' ', item.PersonIds.Select(id => people.GetValueOrDefault(id, string.Empty))))
                })
                .Where(candidate => terms.All(term => candidate.Text.Contains(term, StringComparison.CurrentCultureIgnoreCase)))
                .OrderByDescending(candidate => candidate.Item.CapturedAt ?? candidate.Item.ModifiedAt)
                .Take(Math.Clamp(limit, 1, 1000))
                .Select(candidate => ToPublicItem(candidate.Item))
                .ToArray();
            // The count is the number of returned rows after the limit, not the total number of
            // matches.
            return new SmartMediaSearchResult(query ?? string.Empty, matches.Length, matches);
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// The name is validated before loading, so an invalid name fails without touching the gate.
    /// Because RebuildPeople carries an old person's id and name over to a matching new cluster, a
    /// rename survives later scans.
    /// </summary>
    public async Task<SmartPerson> RenamePersonAsync(string personId, string name, CancellationToken cancellationToken)
    {
        var cleanedName = name.Trim();
        if (cleanedName.Length is < 1 or > 80)
            throw new InvalidOperationException("Kisi adi 1-80 karakter olmalidir.");
        var options = optionsMonitor.CurrentValue;
        await EnsureLoadedAsync(options, cancellationToken);
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            var index = _document.People.FindIndex(item => item.Id == personId);
            if (index < 0) throw new KeyNotFoundException("Kisi grubu bulunamadi.");
            // People entries are records, so the list slot is replaced with a changed copy.
            _document.People[index] = _document.People[index] with { Name = cleanedName };
            await SaveCoreAsync(options, cancellationToken);
            return ToPublicPerson(_document.People[index], _document.Items);
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// An empty label is allowed and clears the user's label; BuildAlbums then falls back to the
    /// resolved city and country.
    /// </summary>
    public async Task<SmartMediaItem> SetPlaceLabelAsync(
        string libraryId, string relativePath, string label, CancellationToken cancellationToken)
    {
        var cleanedLabel = label.Trim();
        if (cleanedLabel.Length > 120) throw new InvalidOperationException("Konum etiketi en fazla 120 karakter olabilir.");
        var options = optionsMonitor.CurrentValue;
        await EnsureLoadedAsync(options, cancellationToken);
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            // The library id matches ignoring case; the path matches exactly, like the scan's item
            // keys, since two files may differ only in case.
            var item = _document.Items.FirstOrDefault(entry =>
                entry.LibraryId.Equals(libraryId, StringComparison.OrdinalIgnoreCase) &&
                entry.RelativePath.Equals(relativePath, StringComparison.Ordinal))
                ?? throw new KeyNotFoundException("Medya bulunamadi.");
            // Items are mutable and shared with the list, so this edit shows up directly in the
            // document that SaveCoreAsync writes.
            item.PlaceLabel = cleanedLabel;
            await SaveCoreAsync(options, cancellationToken);
            return ToPublicItem(item);
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// Returns the final status instead of throwing, except on cancellation, which is rethrown
    /// after the status is reset.
    /// </summary>
    public async Task<SmartMediaScanStatus> ScanAsync(bool force, CancellationToken cancellationToken)
    {
        // A zero timeout makes a concurrent call return the running scan's status at once instead
        // of queueing a second scan.
        if (!await _scanGate.WaitAsync(0, cancellationToken)) return _status;
        try
        {
            var options = optionsMonitor.CurrentValue;
            // The disabled status is returned without loading or touching the stored index.
            if (!options.EnableSmartMediaIndex)
                return _status = new SmartMediaScanStatus("disabled", 0, 0, null, DateTimeOffset.UtcNow, null);
            await EnsureLoadedAsync(options, cancellationToken);
            // Materialised up front so that the total is known for progress reporting.
            var files = EnumerateImages(options).ToArray();
            _status = new SmartMediaScanStatus("scanning", 0, files.Length, null, _status.LastCompletedAt, null);
            // Keyed by library id plus the exact relative path, ordinal, so paths that differ only
            // in case stay separate entries.
            var existing = _document.Items.ToDictionary(ItemKey, StringComparer.Ordinal);
            var next = new List<SmartMediaIndexItem>(files.Length);
            var processed = 0;
            foreach (var candidate in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _status = _status with { Processed = processed, CurrentFile = candidate.RelativePath };
                var key = ItemKey(candidate.LibraryId, candidate.RelativePath);
                // An unchanged entry, including one that previously failed with AnalysisError, is
                // kept as is and not analysed again until the file changes or force is set.
                if (!force && existing.TryGetValue(key, out var old) &&
                    old.Size == candidate.Size && old.ModifiedAt == candidate.ModifiedAt)
                {
                    next.Add(old);
                }
                else
                {
                    // The user's place label outlives a new analysis.
                    if (existing.TryGetValue(key, out var previous)) candidate.PlaceLabel = previous.PlaceLabel;
                    try { next.Add(await AnalyzeAsync(options, candidate, cancellationToken)); }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        logger.LogWarning(error, "Smart media analysis failed for {Path}", candidate.FullPath);
                        // The entry is still indexed, with its file facts and the error message,
                        // so the scan goes on and the failure is visible to clients.
                        next.Add(candidate with { AnalysisError = error.Message, IndexedAt = DateTimeOffset.UtcNow });
                    }
                }
                processed++;
                // Every tenth file (the 10th, 20th, and so on) the partial list replaces the
                // stored items, so readers and the file on disk hold only the entries processed so
                // far until the scan finishes.
                if (processed % 10 == 0) await SaveProgressAsync(options, next, cancellationToken);
            }
            // The final swap, people rebuild and save happen together under the gate, so no reader
            // sees new items with stale person ids.
            await _indexGate.WaitAsync(cancellationToken);
            try
            {
                _document.Items = next;
                // Clears and reassigns every item's PersonIds from scratch, so it must run after
                // Items holds the full new list.
                RebuildPeople(options);
                _document.LastScanAt = DateTimeOffset.UtcNow;
                _status = new SmartMediaScanStatus("idle", files.Length, files.Length, null, _document.LastScanAt, null);
                await SaveCoreAsync(options, cancellationToken);
            }
            finally { _indexGate.Release(); }
            return _status;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the counters reached so far but clears the current file; the
            // stored index keeps whatever the last progress save wrote.
            _status = _status with { State = "idle", CurrentFile = null };
            throw;
        }
        catch (Exception error)
        {
            logger.LogError(error, "Smart media scan failed");
            // Failure is reported only through the status; the gate is still released by the
            // finally block.
            return _status = _status with { State = "failed", CurrentFile = null, Error = error.Message };
        }
        finally { _scanGate.Release(); }
    }

    /// <summary>
    /// Returns a copy of the candidate filled with metadata; OCR and face failures are absorbed
    /// inside their helpers, while oversize and decode errors propagate to ScanAsync.
    /// </summary>
    private async Task<SmartMediaIndexItem> AnalyzeAsync(
        PersonalCloudOptions options, SmartMediaIndexItem candidate, CancellationToken cancellationToken)
    {
        // The size is read from the header before decoding, so an oversized image is never
        // decoded; a file no decoder knows fails in the load below.
        var info = await Image.IdentifyAsync(candidate.FullPath, cancellationToken);
        // For example, a 6000 by 4000 image is 24 MP. The configured limit is clamped to 5 to 200,
        // so a setting of 0 still allows 5 MP.
        var megapixels = info is null ? 0 : (long)info.Width * info.Height / 1_000_000.0;
        if (megapixels > Math.Clamp(options.SmartMediaMaxImageMegapixels, 5, 200))
            throw new InvalidDataException($"Gorsel guvenli analiz sinirini asiyor: {megapixels:F1} MP");
        using var image = await Image.LoadAsync<Rgb24>(candidate.FullPath, cancellationToken);

        var exif = image.Metadata.ExifProfile;
        // Falls back to the file's modification time when EXIF has no parseable original date.
        var captured = ReadExifDate(exif) ?? candidate.ModifiedAt;
        var (latitude, longitude) = ReadGps(exif);
        var cameraModel = ReadExifText(exif, ExifTag.Model);
        var tags = BuildMetadataTags(candidate, image.Width, image.Height);
        tags.AddRange(imageClassifier.Classify(image, options));
        // Distinct keeps the first spelling of each tag and drops later ones that differ only in
        // case.
        tags = tags.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();

        // Place lookup runs only when both coordinates are present.
        var place = latitude.HasValue && longitude.HasValue ? placeResolver.Resolve(latitude.Value, longitude.Value) : null;
        var ocrText = options.EnableOcr ? AnalyzeOcr(options, image) : string.Empty;
        var embeddings = options.EnableFaceGrouping ? AnalyzeFaces(options, image) : new List<float[]>();
        return candidate with
        {
            Width = image.Width,
            Height = image.Height,
            CapturedAt = captured,
            Latitude = latitude,
            Longitude = longitude,
            City = place?.City ?? string.Empty,
            Country = place?.Country ?? string.Empty,
            CountryCode = place?.CountryCode ?? string.Empty,
            PlaceDistanceKm = place?.DistanceKm,
            CameraModel = cameraModel,
            Tags = tags,
            OcrText = NormalizeOcr(ocrText),
            FaceEmbeddings = embeddings,
            IndexedAt = DateTimeOffset.UtcNow,
            AnalysisError = null
        };
    }

    /// <summary>
    /// Returns an empty string for low-confidence pages and for any failure, so OCR problems never
    /// fail the image's analysis.
    /// </summary>
    private string AnalyzeOcr(PersonalCloudOptions options, Image<Rgb24> source)
    {
        try
        {
            // If engine creation throws, for example when the tessdata files are missing, the
            // field stays null and creation is retried on the next image.
            _ocrEngine ??= CreateOcrEngine();
            using var resized = ResizeClone(source, Math.Clamp(options.SmartMediaOcrMaxDimension, 640, 4000));
            using var stream = new MemoryStream();
            resized.SaveAsPng(stream);
            using var pix = TesseractOCR.Pix.Image.LoadFromMemory(stream.ToArray());
            using var page = _ocrEngine.Process(pix);
            // Pages whose mean confidence is under 0.25 are treated as having no text.
            return page.MeanConfidence >= 0.25f ? page.Text : string.Empty;
        }
        catch (Exception error)
        {
            logger.LogDebug(error, "OCR is unavailable for this image");
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns one embedding per accepted face, or an empty list on any error, so a missing model
    /// does not fail the scan.
    /// </summary>
    private List<float[]> AnalyzeFaces(PersonalCloudOptions options, Image<Rgb24> source)
    {
        try
        {
            _faceDetector ??= FaceAiSharpBundleFactory.CreateFaceDetectorWithLandmarks();
            _faceEmbeddingsGenerator ??= FaceAiSharpBundleFactory.CreateFaceEmbeddingsGenerator();
            using var resized = ResizeClone(source, Math.Clamp(options.SmartMediaFaceMaxDimension, 640, 2600));
            var embeddings = new List<float[]>();
            // Only faces with confidence of at least 0.65 are used, capped at 20 per image; faces
            // without landmarks are skipped.
            foreach (var face in _faceDetector.DetectFaces(resized).Where(face => face.Confidence >= 0.65f).Take(20))
            {
                if (face.Landmarks is null) continue;
                // Alignment changes the image it is given, so each face works on its own copy of
                // the resized image.
                using var aligned = resized.Clone();
                _faceEmbeddingsGenerator.AlignFaceUsingLandmarks(aligned, face.Landmarks);
                embeddings.Add(_faceEmbeddingsGenerator.GenerateEmbedding(aligned));
            }
            return embeddings;
        }
        catch (Exception error)
        {
            logger.LogDebug(error, "Face analysis is unavailable for this image");
            return new List<float[]>();
        }
    }

    /// <summary>
    /// Groups all face embeddings greedily, in item order. Each embedding joins the cluster whose
    /// centroid gives the highest dot product, if that score reaches the configured threshold;
    /// otherwise it starts a new cluster. New clusters are then matched to the previous people so
    /// that ids and names carry over.
    /// </summary>
    private void RebuildPeople(PersonalCloudOptions options)
    {
        var oldPeople = _document.People.ToArray();
        var clusters = new List<PersonCluster>();
        foreach (var item in _document.Items)
        {
            item.PersonIds = new List<string>();
            foreach (var embedding in item.FaceEmbeddings)
            {
                var match = clusters
                    .Select(cluster => (cluster, score: Dot(cluster.Centroid, embedding)))
                    .OrderByDescending(value => value.score)
                    .FirstOrDefault();
                // With no clusters yet, FirstOrDefault yields a default tuple whose cluster is
                // null, which also starts a new cluster.
                if (match.cluster is null || match.score < options.SmartMediaFaceSimilarityThreshold)
                {
                    // The embedding is copied because Add rewrites the centroid array in place,
                    // which would otherwise alter the item's stored embedding. The score of 1 is
                    // not read again.
                    match = (new PersonCluster(Guid.NewGuid().ToString("N"), embedding.ToArray(), 0, new HashSet<string>()), 1);
                    clusters.Add(match.cluster);
                }
                // With a count of 0, Add turns the seed centroid into the embedding scaled to unit
                // length.
                match.cluster.Add(embedding, ItemKey(item));
                // Two faces in one image that fall into the same cluster add the person id only
                // once.
                if (!item.PersonIds.Contains(match.cluster.Id)) item.PersonIds.Add(match.cluster.Id);
            }
        }

        var assignedOld = new HashSet<string>(StringComparer.Ordinal);
        // Each previous person can be claimed by at most one cluster, in cluster order, so an
        // earlier cluster takes the best old match first.
        _document.People = clusters.Select((cluster, index) =>
        {
            var previous = oldPeople
                .Where(person => !assignedOld.Contains(person.Id))
                .Select(person => (person, score: Dot(person.Centroid, cluster.Centroid)))
                .OrderByDescending(value => value.score)
                .FirstOrDefault();
            // A match keeps the old id and name and rewrites the new cluster id in every item. For
            // example, with a threshold of 0.5, an old centroid scoring 0.7 against the cluster is
            // reused.
            if (previous.person is not null && previous.score >= options.SmartMediaFaceSimilarityThreshold)
            {
                assignedOld.Add(previous.person.Id);
                ReplacePersonId(cluster.Id, previous.person.Id);
                return new SmartPersonIndex(previous.person.Id, previous.person.Name, cluster.Centroid);
            }
            // The default number is the cluster's position among all clusters, so matched clusters
            // still use up numbers; the third cluster gets 3 even if the first two kept old names.
            return new SmartPersonIndex(cluster.Id, $"Kisi {index + 1}", cluster.Centroid);
        }).ToList();
    }

    /// <summary>
    /// Rewrites in place every occurrence of the id in all items' PersonIds lists.
    /// </summary>
    private void ReplacePersonId(string from, string to)
    {
        foreach (var item in _document.Items)
            for (var index = 0; index < item.PersonIds.Count; index++)
                if (item.PersonIds[index] == from) item.PersonIds[index] = to;
    }

    /// <summary>
    /// Lazily yields one candidate for each image file, with only file-system facts filled in;
    /// analysis fields are left at their defaults.
    /// </summary>
    private IEnumerable<SmartMediaIndexItem> EnumerateImages(PersonalCloudOptions options)
    {
        foreach (var library in options.Libraries)
        {
            var root = storagePaths.ResolveLibraryDirectory(options, library);
            if (!Directory.Exists(root)) continue;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var relative = storagePaths.GetRelativePath(root, file);
                // A file is skipped when any segment of its relative path, split on '/', starts
                // with a dot. This covers hidden files, hidden folders and the index's own
                // ".phonetopc" folder if it lies under a library.
                if (relative.Split('/').Any(part => part.StartsWith('.')) || !ImageExtensions.Contains(Path.GetExtension(file))) continue;
                var info = new FileInfo(file);
                yield return new SmartMediaIndexItem
                {
                    LibraryId = library.Id,
                    RelativePath = relative,
                    Name = info.Name,
                    FullPath = info.FullName,
                    Size = info.Length,
                    ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)
                };
            }
        }
    }

    /// <summary>
    /// Double-checked: the first flag test avoids the gate once loaded, and the second stops two
    /// waiting callers from both loading.
    /// </summary>
    private async Task EnsureLoadedAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        if (_loaded) return;
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            if (_loaded) return;
            var path = ResolveIndexPath(options);
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                // A file containing JSON null also yields an empty document.
                _document = await JsonSerializer.DeserializeAsync<SmartMediaIndexDocument>(stream, JsonOptions, cancellationToken)
                    ?? new SmartMediaIndexDocument();
            }
            _loaded = true;
        }
        catch (JsonException error)
        {
            // Only JSON errors are absorbed; the corrupt file stays on disk until the next save
            // overwrites it.
            logger.LogWarning(error, "Smart media index is corrupt; a new scan will rebuild it");
            _document = new SmartMediaIndexDocument();
            _loaded = true;
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// Stores a copy of the list, so the scan can keep appending to its own list without changing
    /// the document.
    /// </summary>
    private async Task SaveProgressAsync(
        PersonalCloudOptions options, List<SmartMediaIndexItem> items, CancellationToken cancellationToken)
    {
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            // This also replaces any edits made to the document's item list since the previous
            // save with the scan's in-progress copy.
            _document.Items = items.ToList();
            await SaveCoreAsync(options, cancellationToken);
        }
        finally { _indexGate.Release(); }
    }

    /// <summary>
    /// Callers must hold _indexGate. The document is written to a unique temporary file in the same
    /// folder and then moved over the index, so readers of the path never see a half-written file.
    /// </summary>
    private async Task SaveCoreAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        var path = ResolveIndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew with a random name means two writers never share a temporary file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, _document, JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(temporary, path, overwrite: true);
    }

    private string ResolveIndexPath(PersonalCloudOptions options)
        => storagePaths.ResolveChildPath(storagePaths.ResolveStorageRoot(options), ".phonetopc/smart-media/index.json");

    private Engine CreateOcrEngine()
    {
        var dataPath = Path.Combine(AppContext.BaseDirectory, "tessdata");
        if (!File.Exists(Path.Combine(dataPath, "eng.traineddata")) ||
            !File.Exists(Path.Combine(dataPath, "tur.traineddata")))
            throw new FileNotFoundException("OCR dil dosyalari bulunamadi.");
        return new Engine(dataPath, "eng+tur", EngineMode.Default);
    }

    /// <summary>
    /// Always returns a new image that the caller must dispose, even when no resize is needed. For
    /// example, 4000 by 3000 with a maximum of 2000 gives a scale of 0.5 and a 2000 by 1500 result.
    /// </summary>
    private static Image<Rgb24> ResizeClone(Image<Rgb24> source, int maxDimension)
    {
        // The scale is capped at 1, so smaller images are never enlarged.
        var scale = Math.Min(1.0, (double)maxDimension / Math.Max(source.Width, source.Height));
        var clone = source.Clone();
        if (scale < 1) clone.Mutate(context => context.Resize(
            Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale))));
        return clone;
    }

    /// <summary>
    /// EXIF stores the original capture time as text such as "YYYY:MM:DD hh:mm:ss" with no zone, so
    /// the server's local zone is applied.
    /// </summary>
    internal static DateTimeOffset? ReadExifDate(ExifProfile? profile)
    {
        var raw = ReadExifText(profile, ExifTag.DateTimeOriginal);
        // A missing tag gives an empty string, which fails the exact parse and returns null.
        return DateTime.TryParseExact(raw, "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value)
            ? new DateTimeOffset(value)
            : null;
    }

    /// <summary>
    /// Returns an empty string when the profile or tag is absent, so callers never get null.
    /// </summary>
    private static string ReadExifText<T>(ExifProfile? profile, ExifTag<T> tag)
        => profile?.GetValue(tag) is { } value
            ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Returns nulls unless both coordinates are present; a missing reference tag leaves the value
    /// positive.
    /// </summary>
    private static (double? Latitude, double? Longitude) ReadGps(ExifProfile? profile)
    {
        if (profile is null ||
            profile.GetValue(ExifTag.GPSLatitude) is not { } latitude ||
            profile.GetValue(ExifTag.GPSLongitude) is not { } longitude)
            return (null, null);
        if (latitude.Value is null || longitude.Value is null) return (null, null);

        var latitudeValue = DmsToDecimal(latitude.Value);
        var longitudeValue = DmsToDecimal(longitude.Value);
        var latitudeReference = ReadExifText(profile, ExifTag.GPSLatitudeRef);
        var longitudeReference = ReadExifText(profile, ExifTag.GPSLongitudeRef);
        // South latitudes and west longitudes are negated, matched ignoring case.
        return (latitudeReference.Equals("S", StringComparison.OrdinalIgnoreCase) ? -latitudeValue : latitudeValue,
            longitudeReference.Equals("W", StringComparison.OrdinalIgnoreCase) ? -longitudeValue : longitudeValue);
    }

    /// <summary>
    /// Converts degrees, minutes and seconds to decimal degrees; fewer than three parts give 0.
    /// </summary>
    private static double DmsToDecimal(SixLabors.ImageSharp.Rational[] values)
    {
        if (values.Length < 3) return 0;
        // For example, 12, 30 and 36 give 12 + 30/60 + 36/3600 = 12.51.
        return values[0].ToDouble() + values[1].ToDouble() / 60 + values[2].ToDouble() / 3600;
    }

    /// <summary>
    /// Adds one orientation tag (width at least height versus taller than wide), a pair of
    /// screenshot tags when the file name contains "screenshot" or "ekran" ignoring case, and one
    /// extra tag for square images.
    /// </summary>
    private static List<string> BuildMetadataTags(SmartMediaIndexItem item, int width, int height)
    {
        var tags = new List<string> { width >= height ? "yatay" : "dikey" };
        var lowerName = item.Name.ToLowerInvariant();
        if (lowerName.Contains("screenshot") || lowerName.Contains("ekran"))
            tags.AddRange(["ekran goruntusu", "screenshot"]);
        if (width == height) tags.Add("kare");
        return tags;
    }

    private static string NormalizeOcr(string value)
    {
        // A null separator splits on any whitespace, so runs of spaces, tabs and line breaks
        // collapse to single spaces. The result is capped at 12,000 characters.
        var normalized = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
        return normalized[..Math.Min(normalized.Length, 12_000)];
    }

    /// <summary>
    /// Used as the similarity score between embeddings and centroids; -1 is returned for empty or
    /// mismatched arrays so they fall below any positive threshold.
    /// </summary>
    private static double Dot(float[] left, float[] right)
    {
        if (left.Length == 0 || left.Length != right.Length) return -1;
        double result = 0;
        for (var index = 0; index < left.Length; index++) result += left[index] * right[index];
        return result;
    }

    private static string ItemKey(SmartMediaIndexItem item) => ItemKey(item.LibraryId, item.RelativePath);
    private static string ItemKey(string libraryId, string path) => libraryId + ":" + path;

    /// <summary>
    /// People with no photos after the latest grouping are left out, and the rest are ordered by
    /// photo count so that the people albums take the largest groups.
    /// </summary>
    private static SmartMediaSnapshot BuildSnapshot(SmartMediaIndexDocument document, SmartMediaScanStatus status)
    {
        var people = document.People
            .Select(person => ToPublicPerson(person, document.Items))
            .Where(person => person.PhotoCount > 0)
            .OrderByDescending(person => person.PhotoCount)
            .ToArray();
        var items = document.Items.Select(ToPublicItem).ToArray();
        var albums = BuildAlbums(document.Items, people);
        return new SmartMediaSnapshot(status, document.Items.Count, document.LastScanAt, people, items, albums);
    }

    /// <summary>
    /// Builds the recent and screenshot albums, one album per year, up to 20 person albums and up
    /// to 30 place albums, then drops any that are empty.
    /// </summary>
    private static SmartAutoAlbum[] BuildAlbums(
        IReadOnlyCollection<SmartMediaIndexItem> items, IReadOnlyCollection<SmartPerson> people)
    {
        // Recent means captured, or modified when there is no capture time, within 30 days of the
        // current time.
        var now = DateTimeOffset.Now;
        var albums = new List<SmartAutoAlbum>
        {
            new("recent", "Son 30 gun", "date", items.Count(item => (item.CapturedAt ?? item.ModifiedAt) >= now.AddDays(-30))),
            new("screenshots", "Ekran goruntuleri", "tag", items.Count(item => item.Tags.Contains("screenshot")))
        };
        albums.AddRange(items.GroupBy(item => (item.CapturedAt ?? item.ModifiedAt).Year).OrderByDescending(group => group.Key)
            .Select(group => new SmartAutoAlbum($"year-{group.Key}", group.Key.ToString(CultureInfo.InvariantCulture), "year", group.Count())));
        albums.AddRange(people.Take(20).Select(person => new SmartAutoAlbum("person-" + person.Id, person.Name, "person", person.PhotoCount)));
        // Only items with coordinates form place albums. The grouping key is the user's label,
        // else "City, Country", else the city, else the coordinates rounded to one decimal, such
        // as "12.5, -3.1".
        albums.AddRange(items.Where(item => item.Latitude.HasValue && item.Longitude.HasValue)
            .GroupBy(item => item.PlaceLabel.Length > 0 ? item.PlaceLabel :
                item.City.Length > 0 && item.Country.Length > 0 ? item.City + ", " + item.Country :
                item.City.Length > 0 ? item.City :
                FormattableString.Invariant($"{Math.Round(item.Latitude!.Value, 1):F1}, {Math.Round(item.Longitude!.Value, 1):F1}"))
            .OrderByDescending(group => group.Count()).Take(30)
            .Select(group => new SmartAutoAlbum($"place-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(group.Key)).AsSpan(0, 8))}", group.Key, "place", group.Count())));
        // The place album id is the first 8 bytes of the key's SHA-256 hash as 16 lowercase hex
        // characters, so the same key always gives the same id.
        return albums.Where(album => album.ItemCount > 0).ToArray();
    }

    /// <summary>
    /// The cover photo is the first matching item in document order.
    /// </summary>
    private static SmartPerson ToPublicPerson(SmartPersonIndex person, IEnumerable<SmartMediaIndexItem> items)
    {
        var indexed = items.Where(item => item.PersonIds.Contains(person.Id)).ToArray();
        return new SmartPerson(person.Id, person.Name, indexed.Length, indexed.FirstOrDefault() is { } first ? ToPublicItem(first) : null);
    }

    /// <summary>
    /// The full path and face embeddings are not exposed; OCR text over 240 characters is cut to
    /// 240 and followed by "...".
    /// </summary>
    private static SmartMediaItem ToPublicItem(SmartMediaIndexItem item) => new(
        item.LibraryId, item.RelativePath, item.Name, item.Size, item.ModifiedAt, item.CapturedAt,
        item.Width, item.Height, item.Latitude, item.Longitude, item.PlaceLabel, item.City, item.Country,
        item.CountryCode, item.CameraModel, item.Tags,
        item.PersonIds, item.OcrText.Length > 240 ? item.OcrText[..240] + "..." : item.OcrText, item.AnalysisError);

    /// <summary>
    /// The face components are disposed only if they implement IDisposable.
    /// </summary>
    public void Dispose()
    {
        _ocrEngine?.Dispose();
        (_faceDetector as IDisposable)?.Dispose();
        (_faceEmbeddingsGenerator as IDisposable)?.Dispose();
        _scanGate.Dispose();
        _indexGate.Dispose();
    }

    /// <summary>
    /// Holds a running, unit-length mean of the embeddings assigned to one person during a single
    /// RebuildPeople pass.
    /// </summary>
    private sealed class PersonCluster(string id, float[] centroid, int count, HashSet<string> itemKeys)
    {
        public string Id { get; } = id;
        public float[] Centroid { get; } = centroid;
        public int Count { get; private set; } = count;
        public HashSet<string> ItemKeys { get; } = itemKeys;

        /// <summary>
        /// Blends the embedding into the centroid as a running mean and then rescales it to unit
        /// length. For example, with Count 1 the centroid becomes the average of the old centroid
        /// and the embedding, then normalised. The embedding must be at least as long as the
        /// centroid.
        /// </summary>
        public void Add(float[] embedding, string itemKey)
        {
            var nextCount = Count + 1;
            for (var index = 0; index < Centroid.Length; index++)
                Centroid[index] = (Centroid[index] * Count + embedding[index]) / nextCount;
            var length = Math.Sqrt(Centroid.Sum(value => value * value));
            // Skipped for an all-zero centroid, which avoids dividing by zero.
            if (length > 0)
                for (var index = 0; index < Centroid.Length; index++) Centroid[index] = (float)(Centroid[index] / length);
            Count = nextCount;
            ItemKeys.Add(itemKey);
        }
    }
}
