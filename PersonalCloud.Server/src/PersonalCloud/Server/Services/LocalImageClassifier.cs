/*
 * Turns an image into text tags by running a local ONNX classification model over it. The image is
 * cropped to 224x224, normalized into a float tensor and run through the session. The output is
 * softmaxed, and the highest-scoring classes are mapped to their label lines plus English and
 * Turkish aliases. The session and labels load lazily on first use, once, under a lock, and are
 * shared by later calls until Dispose releases the session. Any failure, including missing model
 * files, is logged at debug level and yields an empty list.
 */
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SessionOptions = Microsoft.ML.OnnxRuntime.SessionOptions;

namespace PersonalCloud.Server.Services;

public sealed class LocalImageClassifier(ILogger<LocalImageClassifier> logger) : IDisposable
{
    /// <summary>
    /// Each entry pairs tokens, matched as whole words against a lower-cased class label, with the
    /// aliases added when any token matches. One label can match several entries, and Classify
    /// removes the repeated aliases.
    /// </summary>
    private static readonly (string[] Tokens, string[] Labels)[] CategoryAliases =
    [
        (["dog", "hound", "terrier", "retriever", "shepherd", "spaniel", "poodle", "husky", "malamute"], ["dog", "pet", "köpek", "evcil hayvan"]),
        (["cat", "tabby", "lynx"], ["cat", "pet", "kedi", "evcil hayvan"]),
        (["car", "cab", "jeep", "minivan", "limousine", "racer", "convertible"], ["car", "vehicle", "araba", "otomobil", "araç"]),
        (["bicycle", "mountain bike", "tricycle"], ["bicycle", "bike", "bisiklet"]),
        (["airliner", "airplane", "warplane", "aircraft"], ["airplane", "uçak"]),
        (["bird", "eagle", "owl", "parrot", "finch", "penguin", "flamingo", "peacock"], ["bird", "kuş"]),
        (["flower", "daisy", "rapeseed", "lady's slipper"], ["flower", "plant", "çiçek", "bitki"]),
        (["pizza", "burger", "hotdog", "bread", "bagel", "food", "dish", "plate", "burrito"], ["food", "meal", "yemek", "yiyecek"]),
        (["seashore", "lakeside", "sandbar", "promontory"], ["landscape", "water", "sahil", "deniz", "manzara"]),
        (["mountain", "alp", "volcano", "cliff", "valley"], ["landscape", "mountain", "manzara", "dağ"]),
        (["cellular telephone", "mobile phone"], ["phone", "telefon"]),
        (["computer", "laptop", "keyboard", "monitor"], ["computer", "technology", "bilgisayar", "teknoloji"]),
        (["book", "library"], ["book", "document", "kitap", "belge"])
    ];

    private readonly ILogger<LocalImageClassifier> _logger = logger;
    private readonly object _initializeGate = new();
    private InferenceSession? _session;
    /// <summary>
    /// Stays empty until EnsureInitialized runs. Classify ignores any class index at or beyond its
    /// length.
    /// </summary>
    private string[] _labels = [];

    public IReadOnlyList<string> Classify(Image<Rgb24> source, PersonalCloudOptions options)
    {
        if (!options.EnableObjectClassification)
        {
            return [];
        }

        try
        {
            EnsureInitialized();
            // Crop mode fills the whole 224x224 frame and trims the overflow instead of padding.
            // Only the disposable clone is changed, never the caller's image.
            using var input = source.Clone(context => context.Resize(new ResizeOptions
            {
                Size = new Size(224, 224),
                Mode = ResizeMode.Crop,
                Sampler = KnownResamplers.Bicubic
            }));
            // The layout is channel-planar with shape [1, 3, 224, 224]. Each channel holds 224*224
            // = 50176 floats, so red fills 0..50175, green starts at 50176 and blue at 100352.
            var tensor = new float[1 * 3 * 224 * 224];
            // Per-channel mean and deviation normalization. For example, red 255 becomes (1 -
            // 0.485) / 0.229 ≈ 2.249, and red 0 becomes -0.485 / 0.229 ≈ -2.118.
            var means = new float[] { 0.485f, 0.456f, 0.406f };
            var deviations = new float[] { 0.229f, 0.224f, 0.225f };
            input.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < 224; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (var x = 0; x < 224; x++)
                    {
                        var pixel = row[x];
                        var offset = y * 224 + x;
                        tensor[offset] = (pixel.R / 255f - means[0]) / deviations[0];
                        tensor[50176 + offset] = (pixel.G / 255f - means[1]) / deviations[1];
                        tensor[100352 + offset] = (pixel.B / 255f - means[2]) / deviations[2];
                    }
                }
            });

            // Only the model's first input and first output are used. A model with other tensor
            // names still works if its first input takes this shape.
            var inputName = _session!.InputMetadata.Keys.First();
            var outputName = _session.OutputMetadata.Keys.First();
            using var ortInput = OrtValue.CreateTensorValueFromMemory(tensor, [1, 3, 224, 224]);
            var inputs = new Dictionary<string, OrtValue>(StringComparer.Ordinal)
            {
                [inputName] = ortInput
            };
            using var runOptions = new RunOptions();
            using var results = _session.Run(runOptions, inputs, new[] { outputName });
            var logits = results[0].GetTensorDataAsSpan<float>();
            var probabilities = Softmax(logits);
            // Keeps the configured threshold within 0.005..0.5. For example, 0.9 becomes 0.5 and 0
            // becomes 0.005.
            var threshold = Math.Clamp(options.SmartMediaObjectConfidenceThreshold, 0.005, 0.5);
            // Take(8) runs before the threshold filter, so at most the top eight classes are
            // considered and fewer may pass. Their expanded aliases are then deduplicated
            // case-insensitively and capped at 20 tags.
            return probabilities
                .Select((score, index) => (score, index))
                .OrderByDescending(result => result.score)
                .Take(8)
                .Where(result => result.score >= threshold && result.index < _labels.Length)
                .SelectMany(result => ExpandAliases(_labels[result.index], result.index))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Take(20)
                .ToArray();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Local object classification is unavailable for this image");
            return [];
        }
    }

    /// <summary>
    /// The unlocked check avoids taking the lock once loading is done. The check inside the lock
    /// stops two threads that both saw null from each loading the model. If loading throws,
    /// _session stays null and the next call tries again.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_session is not null)
        {
            return;
        }

        lock (_initializeGate)
        {
            if (_session is not null)
            {
                return;
            }

            var smartDirectory = Path.Combine(AppContext.BaseDirectory, "smartdata");
            var modelPath = Path.Combine(smartDirectory, "mobilenetv2-12.onnx");
            var labelsPath = Path.Combine(smartDirectory, "imagenet_classes.txt");
            if (!File.Exists(modelPath) || !File.Exists(labelsPath))
            {
                throw new FileNotFoundException("Smart media object model files are missing.");
            }

            // Lines are trimmed and blank ones dropped, so the array's positions are what model
            // output indexes select.
            _labels = File.ReadAllLines(labelsPath).Select(label => label.Trim()).Where(label => label.Length > 0).ToArray();
            // One thread for each operator and one for the graph, so each Run uses a single core.
            var sessionOptions = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = 1,
                InterOpNumThreads = 1
            };
            _session = new InferenceSession(modelPath, sessionOptions);
        }
    }

    /// <summary>
    /// Subtracting the maximum keeps Exp from overflowing. For example, logits [2, 1] give exp(0) =
    /// 1 and exp(-1) ≈ 0.368, a total of 1.368, so the probabilities are ≈ 0.731 and 0.269.
    /// </summary>
    private static float[] Softmax(ReadOnlySpan<float> logits)
    {
        var maximum = float.NegativeInfinity;
        foreach (var value in logits)
        {
            maximum = Math.Max(maximum, value);
        }

        var values = new float[logits.Length];
        double total = 0;
        for (var index = 0; index < logits.Length; index++)
        {
            values[index] = MathF.Exp(logits[index] - maximum);
            total += values[index];
        }

        // An empty span leaves the total at 0, so an empty array comes back instead of dividing by
        // zero.
        if (total <= 0)
        {
            return values;
        }

        for (var index = 0; index < values.Length; index++)
        {
            values[index] = (float)(values[index] / total);
        }

        return values;
    }

    /// <summary>
    /// Yields the raw label first. It then adds dog or pet aliases purely by class index, for
    /// ranges 151..268 and 281..285, whatever the label text says. After that come aliases from
    /// every CategoryAliases entry whose token appears as a whole word. Repeats are left for the
    /// caller to remove.
    /// </summary>
    private static IEnumerable<string> ExpandAliases(string label, int classIndex)
    {
        yield return label;
        if (classIndex >= 151 && classIndex <= 268)
        {
            yield return "dog";
            yield return "pet";
            yield return "köpek";
            yield return "evcil hayvan";
        }

        if (classIndex >= 281 && classIndex <= 285)
        {
            yield return "cat";
            yield return "pet";
            yield return "kedi";
            yield return "evcil hayvan";
        }

        var normalized = label.ToLowerInvariant();
        foreach (var mapping in CategoryAliases)
        {
            // Tokens match whole words of the lower-cased label, so "hotdog" matches the "hotdog"
            // token but not the "dog" token, and "cardigan" does not match "car".
            if (mapping.Tokens.Any(token => Regex.IsMatch(normalized, $@"\b{Regex.Escape(token)}\b")))
            {
                foreach (var alias in mapping.Labels)
                {
                    yield return alias;
                }
            }
        }
    }

    /// <summary>
    /// Only the session holds native resources. Calling this before any classification does
    /// nothing, because _session is still null.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
    }
}
