namespace PersonalCloud.Server.Options;

/// <summary>
/// RelativePath is a plain string, and an empty AllowedUploadExtensions list is the default.
/// The same class also binds the global "Sync" section (SectionName), whose members follow the
/// per-library ones.
/// </summary>
public sealed class SyncLibraryOptions
{
    public const string SectionName = "Sync";

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public List<string> AllowedUploadExtensions { get; set; } = [];
    public List<string> ExtraAllowedUploadExtensions { get; set; } = [];
    public string? Icon { get; set; }
    public bool Sync { get; set; } = true;
    public bool DeviceFolderStructureEnabled { get; set; }
    public bool DeviceSubfolderEnabled { get; set; }

    public List<string> AllowedExtensions { get; set; } =
    [
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".mp4", ".mov", ".m4v", ".pdf", ".txt"
    ];
    public string? ServerId { get; set; }
    // Unset, pairing tickets keep PairingTokenService's short lifetime and bearer tokens its long one.
    public TimeSpan? PairingTokenLifetime { get; set; }
    public TimeSpan BackupTokenLifetime { get; set; } = TimeSpan.FromDays(30);

    public static string[] NormalizeAllowedExtensions(IEnumerable<string>? extensions) =>
        (extensions ?? [])
            .Select(extension => (extension ?? string.Empty).Trim().ToLowerInvariant().TrimStart('.'))
            .Where(extension => extension.Length > 0 && extension.All(char.IsLetterOrDigit))
            .Select(extension => "." + extension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
