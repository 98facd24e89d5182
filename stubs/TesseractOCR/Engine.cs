// Stand-in for the TesseractOCR package, which is not served here. It has only the members the
// server calls and hands the recognition on to the served RapidOcrNet package, whose bundled
// PP-OCRv5 Latin models read English and Turkish text.
using RapidOcrNet;
using SkiaSharp;
using TesseractOCR.Enums;

namespace TesseractOCR;

public sealed class Engine : IDisposable
{
    private readonly RapidOcr _ocr = new();

    /// <summary>
    /// The tessdata folder and the languages name what Tesseract would load; RapidOcrNet reads
    /// every Latin-script language with the models it ships, so they are not read.
    /// </summary>
    public Engine(string dataPath, string language, EngineMode engineMode)
    {
        // The package copies its models next to the program; RapidOcrNet would look for them
        // under the working directory.
        var models = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        _ocr.InitModels(
            Path.Combine(models, "ch_PP-OCRv5_mobile_det.onnx"),
            Path.Combine(models, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            Path.Combine(models, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
            Path.Combine(models, "ppocrv5_latin_dict.txt"));
    }

    public Page Process(Pix.Image image)
    {
        using var bitmap = SKBitmap.Decode(image.Data)
            ?? throw new InvalidDataException("The image could not be decoded.");
        var result = _ocr.Detect(bitmap, RapidOcrOptions.Default);
        var scores = result.TextBlocks.SelectMany(block => block.CharScores ?? []).ToArray();
        return new Page(result.StrRes ?? string.Empty, scores.Length == 0 ? 0 : scores.Average());
    }

    public void Dispose() => _ocr.Dispose();
}

/// <summary>The text read from one image and its mean character confidence (0 to 1).</summary>
public sealed class Page(string text, float meanConfidence) : IDisposable
{
    public string Text { get; } = text;
    public float MeanConfidence { get; } = meanConfidence;

    public void Dispose()
    {
    }
}
