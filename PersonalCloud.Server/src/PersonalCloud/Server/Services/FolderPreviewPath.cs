using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// A folder named as "{libraryId}/{folder/inside/the/library}". The folder part is required, so a
/// bare library id does not parse; nor does an id that no configured library has.
/// </summary>
public sealed record FolderPreviewPath(SyncLibraryOptions Library, string RelativeFolderPath)
{
    public static bool TryParse(PersonalCloudOptions options, string? path, out FolderPreviewPath preview)
    {
        preview = null!;
        var segments = (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var library = segments.Length < 2
            ? null
            : options.Libraries.FirstOrDefault(item => string.Equals(item.Id, segments[0], StringComparison.OrdinalIgnoreCase));
        if (library is null)
        {
            return false;
        }

        preview = new FolderPreviewPath(library, string.Join('/', segments.Skip(1)));
        return true;
    }
}
