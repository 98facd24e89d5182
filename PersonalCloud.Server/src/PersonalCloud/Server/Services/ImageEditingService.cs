/*
 * Applies a requested set of edits to a library image and writes the result as a new file beside
 * the source, never over an existing file. EditAsync resolves the library and path, checks the
 * extension, runs Validate, and reads only the header to reject oversized images. It then, under a
 * two-slot gate, decodes, transforms, picks a free name through BuildTargetPath and saves. The
 * result reports the path relative to the library root together with the final dimensions and file
 * size.
 */
using System.Linq;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace PersonalCloud.Server.Services;

public sealed class ImageEditingService(IOptionsMonitor<PersonalCloudOptions> optionsMonitor, StoragePathService storagePaths)
{
    /// <summary>
    /// The output always keeps the source's extension, so only these formats can be both read and
    /// written back.
    /// </summary>
    private static readonly HashSet<string> EditableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff",
    };

    /// <summary>
    /// For example, 12000 × 10000 equals the limit and passes, while 12000 × 10001 is rejected.
    /// </summary>
    private const long MaxPixels = 120_000_000;
    /// <summary>
    /// At most two images are fully decoded at once, which caps memory use from concurrent edits.
    /// </summary>
    private readonly SemaphoreSlim _editGate = new(2, 2);

    public async Task<EditedImageResult> EditAsync(string libraryId, ImageEditRequest request, CancellationToken cancellationToken)
    {
        // The options are read once, so the whole edit uses one snapshot even if the configuration
        // changes meanwhile.
        var options = optionsMonitor.CurrentValue;
        var library = options.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("Library not found.");
        if (string.IsNullOrWhiteSpace(request.Path)) throw new InvalidOperationException("Image path is required.");
        var source = storagePaths.ResolveLibraryDirectory(options, library, request.Path);
        if (!File.Exists(source)) throw new FileNotFoundException("Image not found.");
        var extension = Path.GetExtension(source);
        if (!EditableExtensions.Contains(extension)) throw new InvalidOperationException("This image format cannot be edited.");
        Validate(request);
        // IdentifyAsync reads dimensions without a full decode, so oversized images are rejected
        // before the gate. The long cast avoids int overflow: 50000 × 50000 is 2.5 billion.
        var info = await Image.IdentifyAsync(source, cancellationToken) ?? throw new InvalidOperationException("Image could not be decoded.");
        if ((long)info.Width * info.Height > MaxPixels) throw new InvalidOperationException("Image dimensions are too large for safe editing.");
        await _editGate.WaitAsync(cancellationToken);
        try
        {
            using var image = await Image.LoadAsync(source, cancellationToken);
            // The order matters. Auto-orientation comes first, crop precedes rotation and flips,
            // colour and filter steps follow, and resizing comes last.
            image.Mutate(context =>
            {
                context.AutoOrient();
                if (request.Crop is { } crop) context.Crop(BuildCropRectangle(image.Width, image.Height, crop));
                if (request.RotateDegrees != 0) context.Rotate(request.RotateDegrees);
                if (request.FlipHorizontal) context.Flip(FlipMode.Horizontal);
                if (request.FlipVertical) context.Flip(FlipMode.Vertical);
                // Values within 0.001 of 1, meaning unchanged, skip the step entirely.
                if (Math.Abs(request.Brightness - 1) > 0.001f) context.Brightness(request.Brightness);
                if (Math.Abs(request.Contrast - 1) > 0.001f) context.Contrast(request.Contrast);
                if (Math.Abs(request.Saturation - 1) > 0.001f) context.Saturate(request.Saturation);
                if (request.Grayscale) context.Grayscale();
                if (request.BlurRadius > 0.01f) context.GaussianBlur(request.BlurRadius);
                if (request.SharpenSigma > 0.01f) context.GaussianSharpen(request.SharpenSigma);
                if (request.ResizeWidth is not null || request.ResizeHeight is not null)
                {
                    // Max mode fits the image inside the box and keeps its aspect ratio. A missing
                    // side is passed as 0, which lets ImageSharp derive it; for example, 4000 ×
                    // 3000 with width 1000 becomes 1000 × 750.
                    context.Resize(new ResizeOptions
                    {
                        Size = new Size(request.ResizeWidth ?? 0, request.ResizeHeight ?? 0),
                        Mode = ResizeMode.Max,
                    });
                }
            });
            var target = BuildTargetPath(source, request.OutputName);
            // Only JPEG sources get the requested quality. Other formats are saved with the
            // encoder ImageSharp picks from the target's extension.
            if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                await image.SaveAsJpegAsync(target, new JpegEncoder { Quality = request.JpegQuality }, cancellationToken);
            }
            else
            {
                await image.SaveAsync(target, cancellationToken);
            }
            return new EditedImageResult(
                storagePaths.GetRelativePath(storagePaths.ResolveLibraryDirectory(options, library, null), target),
                Path.GetFileName(target),
                image.Width,
                image.Height,
                new FileInfo(target).Length);
        }
        finally
        {
            _editGate.Release();
        }
    }

    /// <summary>
    /// Turns fractional crop values into pixels and clamps them so the rectangle stays inside the
    /// image and is at least 1 × 1. For example, 1000 × 800 with X 0.25, Y 0.5, W 0.8, H 0.5 gives
    /// 250, 400, 750, 400; the width is clamped from 800 down to 750.
    /// </summary>
    private static Rectangle BuildCropRectangle(int width, int height, ImageCropRequest crop)
    {
        var x = (int)Math.Round(crop.X * width);
        var y = (int)Math.Round(crop.Y * height);
        var cropWidth = (int)Math.Round(crop.Width * width);
        var cropHeight = (int)Math.Round(crop.Height * height);
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        cropWidth = Math.Clamp(cropWidth, 1, width - x);
        cropHeight = Math.Clamp(cropHeight, 1, height - y);
        return new Rectangle(x, y, cropWidth, cropHeight);
    }

    /// <summary>
    /// Only the file name part of requestedName is kept, minus any extension, so "../x/out.png"
    /// becomes "out" and the source's folder and extension always apply. The first free name among
    /// stem, stem-2, stem-3 and so on is returned, up to stem-10000.
    /// </summary>
    internal static string BuildTargetPath(string source, string? requestedName)
    {
        var directory = Path.GetDirectoryName(source)!;
        var extension = Path.GetExtension(source);
        var stem = string.IsNullOrWhiteSpace(requestedName)
            ? Path.GetFileNameWithoutExtension(source) + "-edited"
            : Path.GetFileNameWithoutExtension(Path.GetFileName(requestedName.Trim()));
        // A name such as ".png" leaves an empty stem, so it falls back to the default "-edited"
        // name.
        if (string.IsNullOrWhiteSpace(stem)) stem = Path.GetFileNameWithoutExtension(source) + "-edited";
        for (var attempt = 0; attempt < 10_000; attempt += 1)
        {
            var suffix = attempt == 0 ? string.Empty : $"-{attempt + 1}";
            var candidate = Path.Combine(directory, stem + suffix + extension);
            if (!File.Exists(candidate)) return candidate;
        }
        throw new IOException("A unique edited image name could not be created.");
    }

    private static void Validate(ImageEditRequest request)
    {
        if (request.RotateDegrees is not (0 or 90 or 180 or 270)) throw new InvalidOperationException("Rotation must be 0, 90, 180, or 270 degrees.");
        if (request.Brightness is < 0.2f or > 2f || request.Contrast is < 0.2f or > 2f || request.Saturation is < 0f or > 2f)
            throw new InvalidOperationException("Brightness, contrast, or saturation is outside the safe range.");
        if (request.BlurRadius is < 0f or > 20f || request.SharpenSigma is < 0f or > 10f)
            throw new InvalidOperationException("Blur or sharpen value is outside the safe range.");
        if (request.BlurRadius > 0.01f && request.SharpenSigma > 0.01f)
            throw new InvalidOperationException("Blur and sharpen cannot be applied together.");
        // Null resize values match neither range pattern, so omitted dimensions pass.
        if (request.ResizeWidth is < 64 or > 12000 || request.ResizeHeight is < 64 or > 12000)
            throw new InvalidOperationException("Resize dimensions must be between 64 and 12000 pixels.");
        // Quality is checked even when the output is not a JPEG.
        if (request.JpegQuality is < 60 or > 100) throw new InvalidOperationException("JPEG quality must be between 60 and 100.");
        if (request.OutputName?.Length > 180) throw new InvalidOperationException("Output name is too long.");
        // The 1.000001 limit allows float rounding, so a case like X 0.3 with Width 0.7 still
        // counts as fitting.
        if (request.Crop is { } crop && (crop.X < 0 || crop.Y < 0 || crop.Width <= 0 || crop.Height <= 0 || crop.X + crop.Width > 1.000001 || crop.Y + crop.Height > 1.000001))
            throw new InvalidOperationException("Crop coordinates must fit within the normalized image bounds.");
    }
}
