namespace PersonalCloud.Server.Options;

/// <summary>
/// RelativePath is a plain string, and an empty AllowedUploadExtensions list is the default.
/// </summary>
public sealed class SyncLibraryOptions
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public List<string> AllowedUploadExtensions { get; set; } = [];
}
