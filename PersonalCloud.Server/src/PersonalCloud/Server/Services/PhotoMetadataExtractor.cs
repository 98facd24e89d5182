using Microsoft.AspNetCore.StaticFiles;
using SixLabors.ImageSharp;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Width, Height and Taken are null when the file is not an image ImageSharp can read (or has no
/// EXIF capture date).
/// </summary>
public sealed record FileMetadata(string MimeType, long SizeBytes, DateTimeOffset? Taken, int? Width, int? Height);

public static class PhotoMetadataExtractor
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// Reads only the file header (Image.Identify), never the whole picture. IO and access errors
    /// reach the caller; a file ImageSharp cannot decode just has no dimensions.
    /// </summary>
    public static FileMetadata Extract(string path)
    {
        var file = new FileInfo(path);
        var mimeType = ContentTypes.TryGetContentType(path, out var contentType) ? contentType : "application/octet-stream";
        IImageInfo? info;
        try
        {
            info = Image.Identify(path);
        }
        catch (Exception exception) when (exception is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            info = null;
        }

        return new FileMetadata(mimeType, file.Length, SmartMediaIndexService.ReadExifDate(info?.Metadata.ExifProfile), info?.Width, info?.Height);
    }
}
