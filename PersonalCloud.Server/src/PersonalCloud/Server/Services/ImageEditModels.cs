/*
 * Immutable records hold an image edit request, made of a source path with transform, color,
 * filter, resize, quality, crop and output-name settings, and the edited image's path, name,
 * dimensions and size.
 */
namespace PersonalCloud.Server.Services;

/// <summary>
/// Only Path is required; the defaults are factor 1 for brightness, contrast and saturation, 0 for
/// blur and sharpen, null for resize and crop, and 92 for JPEG quality.
/// </summary>
public sealed record ImageEditRequest(
    string Path,
    int RotateDegrees = 0,
    bool FlipHorizontal = false,
    bool FlipVertical = false,
    float Brightness = 1f,
    float Contrast = 1f,
    float Saturation = 1f,
    bool Grayscale = false,
    float BlurRadius = 0f,
    float SharpenSigma = 0f,
    int? ResizeWidth = null,
    int? ResizeHeight = null,
    int JpegQuality = 92,
    ImageCropRequest? Crop = null,
    string? OutputName = null);

public sealed record ImageCropRequest(double X, double Y, double Width, double Height);

/// <summary>
/// Size is a long, so byte counts above int range still fit.
/// </summary>
public sealed record EditedImageResult(
    string RelativePath,
    string Name,
    int Width,
    int Height,
    long Size);
