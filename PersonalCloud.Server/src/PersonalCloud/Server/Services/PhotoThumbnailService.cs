using PersonalCloud.Server.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace PersonalCloud.Server.Services;

/// <summary>
/// A part of a photo in pixels of the upright (EXIF-oriented) image; the part that falls outside
/// the picture is cut off, so any values give a region of at least 1x1 pixels.
/// </summary>
public readonly record struct NormalizedRegion(int X, int Y, int Width, int Height);

public sealed record ThumbnailMetadata(string MimeType);

/// <summary>
/// Photo thumbnails (JPEG), region crops (JPEG) and folder previews (WebP), fitted inside
/// maxWidth x maxHeight (clamped to 48..1600, quality to 20..90, as the library thumbnail route
/// does) and never enlarged. Results are kept in the thumbnail cache. Each Try method returns
/// false when the source is missing or is not an image ImageSharp can read.
/// </summary>
public sealed class PhotoThumbnailService(ThumbnailCacheService cache, StoragePathService storagePaths)
{
    private static readonly ThumbnailMetadata Jpeg = new("image/jpeg");
    private static readonly ThumbnailMetadata Webp = new("image/webp");

    public bool TryCreateThumbnail(PersonalCloudOptions options, DashboardPhotoAsset photo, string filePath, int maxWidth, int maxHeight, int quality, out ThumbnailMetadata metadata, out byte[] bytes) =>
        TryRender(options, filePath, null, maxWidth, maxHeight, quality, Jpeg, out metadata, out bytes);

    public bool TryCreateLibraryThumbnail(PersonalCloudOptions options, SyncLibraryOptions library, string filePath, int maxWidth, int maxHeight, int quality, out ThumbnailMetadata metadata, out byte[] bytes) =>
        TryRender(options, filePath, null, maxWidth, maxHeight, quality, Jpeg, out metadata, out bytes);

    public bool TryCreateLibraryRegionThumbnail(PersonalCloudOptions options, SyncLibraryOptions library, string filePath, NormalizedRegion region, int maxWidth, int maxHeight, int quality, out ThumbnailMetadata metadata, out byte[] bytes) =>
        TryRender(options, filePath, region, maxWidth, maxHeight, quality, Jpeg, out metadata, out bytes);

    /// <summary>
    /// With no file named, the region is cut from the photo that stands for the synced libraries:
    /// the first previewable image of the first Sync library that has one.
    /// </summary>
    public bool TryCreateRegionThumbnail(PersonalCloudOptions options, NormalizedRegion region, int maxWidth, int maxHeight, int quality, out ThumbnailMetadata metadata, out byte[] bytes)
    {
        foreach (var library in options.Libraries.Where(library => library.Sync))
        {
            string? source;
            try
            {
                source = StoragePathService.FindFirstPreviewableImage(storagePaths.ResolveLibraryDirectory(options, library, null)).AbsolutePath;
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            if (source is not null)
            {
                return TryRender(options, source, region, maxWidth, maxHeight, quality, Jpeg, out metadata, out bytes);
            }
        }

        metadata = Jpeg;
        bytes = [];
        return false;
    }

    /// <summary>
    /// A WebP preview of filePath; sourceRelativePath is that image's path inside the library.
    /// </summary>
    public bool TryCreateFolderPreview(PersonalCloudOptions options, SyncLibraryOptions library, string filePath, int maxWidth, int maxHeight, int quality, out ThumbnailMetadata metadata, out string sourceRelativePath, out byte[] bytes)
    {
        sourceRelativePath = VaultPathGuard.ToRelativePath(storagePaths.ResolveLibraryDirectory(options, library, null), filePath);
        return TryRender(options, filePath, null, maxWidth, maxHeight, quality, Webp, out metadata, out bytes);
    }

    private bool TryRender(PersonalCloudOptions options, string filePath, NormalizedRegion? region, int maxWidth, int maxHeight, int quality, ThumbnailMetadata format, out ThumbnailMetadata metadata, out byte[] bytes)
    {
        metadata = format;
        bytes = [];
        maxWidth = Math.Clamp(maxWidth, 48, 1600);
        maxHeight = Math.Clamp(maxHeight, 48, 1600);
        quality = Math.Clamp(quality, 20, 90);
        if (!File.Exists(filePath))
        {
            return false;
        }

        var variant = $"{maxWidth}x{maxHeight}-q{quality}"
            + (region is { } r ? $"-r{r.X},{r.Y},{r.Width},{r.Height}" : string.Empty)
            + (format == Webp ? ".webp" : ".jpg");
        try
        {
            bytes = cache.GetOrCreate(options, filePath, variant, () => Render(filePath, region, maxWidth, maxHeight, quality, format == Webp));
            return true;
        }
        catch (Exception exception) when (exception is UnknownImageFormatException or InvalidImageContentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static byte[] Render(string filePath, NormalizedRegion? region, int maxWidth, int maxHeight, int quality, bool webp)
    {
        using var image = Image.Load(filePath);
        image.Mutate(context => context.AutoOrient());
        if (region is { } part)
        {
            var x = Math.Clamp(part.X, 0, image.Width - 1);
            var y = Math.Clamp(part.Y, 0, image.Height - 1);
            image.Mutate(context => context.Crop(new Rectangle(
                x, y, Math.Clamp(part.Width, 1, image.Width - x), Math.Clamp(part.Height, 1, image.Height - y))));
        }

        if (image.Width > maxWidth || image.Height > maxHeight)
        {
            image.Mutate(context => context.Resize(new ResizeOptions { Size = new Size(maxWidth, maxHeight), Mode = ResizeMode.Max }));
        }

        using var output = new MemoryStream();
        if (webp)
        {
            image.SaveAsWebp(output, new WebpEncoder { Quality = quality });
        }
        else
        {
            image.SaveAsJpeg(output, new JpegEncoder { Quality = quality });
        }

        return output.ToArray();
    }
}
