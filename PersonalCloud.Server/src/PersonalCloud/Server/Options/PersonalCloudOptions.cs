/*
 * Holds the server's settings and their defaults, bound from the "PersonalCloud" configuration
 * section. VideoEditingService reads a fresh CurrentValue on each call and looks up Libraries and
 * the storage root from it.
 */
namespace PersonalCloud.Server.Options;

public sealed class PersonalCloudOptions
{
    public const string SectionName = "PersonalCloud";

    /// <summary>
    /// When configuration sets no DeviceName, it defaults to this computer's machine name.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    public string ServerName { get; set; } = "Personal Cloud";
    public string Host { get; set; } = "0.0.0.0";
    public int Port { get; set; } = 9090;
    public string? HostHeader { get; set; }
    public string AccessMode { get; set; } = string.Empty;
    /// <summary>
    /// VideoEditingService keeps its scratch folder under the resolved root, at
    /// .phonetopc/video-edits.
    /// </summary>
    public string StorageRoot { get; set; } = @"E:\CloudStorage";
    public string ApiKey { get; set; } = "change-me";
    public string? PublicBaseUrl { get; set; }
    public string? LocalApiBaseUrl { get; set; }
    /// <summary>
    /// A value of 360 minutes means a pass every 6 hours, and retention is counted in whole days.
    /// </summary>
    public int ThumbnailCacheRetentionDays { get; set; } = 14;
    public int ThumbnailCacheCleanupIntervalMinutes { get; set; } = 360;
    public int TrashRetentionDays { get; set; } = 7;
    public int TrashCleanupIntervalMinutes { get; set; } = 360;
    public int FileVersionRetentionDays { get; set; } = 30;
    public int FileVersionKeepPerFile { get; set; } = 30;
    public bool EnableSmartMediaIndex { get; set; } = true;
    public bool EnableOcr { get; set; } = true;
    public bool EnableFaceGrouping { get; set; } = true;
    public bool EnableObjectClassification { get; set; } = true;
    public int SmartMediaScanIntervalMinutes { get; set; } = 180;
    public int SmartMediaMaxImageMegapixels { get; set; } = 64;
    public int SmartMediaOcrMaxDimension { get; set; } = 1800;
    public int SmartMediaFaceMaxDimension { get; set; } = 1600;
    public double SmartMediaFaceSimilarityThreshold { get; set; } = 0.42;
    public double SmartMediaObjectConfidenceThreshold { get; set; } = 0.18;
    public int AuthFailureLimit { get; set; } = 10;
    public int AuthLockoutMinutes { get; set; } = 10;
    public bool EnableRateLimiting { get; set; } = true;
    public int ApiWriteRateLimitPerMinute { get; set; } = 240;
    public int UploadRateLimitPerMinute { get; set; } = 40;
    public int MaxUploadFilesPerRequest { get; set; } = 100;
    /// <summary>
    /// The L suffix keeps the product in long: 20 × 1024³ = 21,474,836,480 bytes, which would
    /// overflow int.
    /// </summary>
    public long MaxUploadFileBytes { get; set; } = 20L * 1024 * 1024 * 1024;
    public long MaxUploadRequestBytes { get; set; } = 100L * 1024 * 1024 * 1024;
    /// <summary>
    /// This is a read-only alias with no setter, so binding cannot set it. It always equals
    /// MaxUploadRequestBytes, which is 100 GiB by default.
    /// </summary>
    public long MaxUploadSizeBytes => MaxUploadRequestBytes;
    public int ChunkCleanupRetentionHours { get; set; } = 24;
    public long MinFreeDiskBytes { get; set; } = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// Entries are lowercase with a leading dot, the same form that
    /// SyncLibraryOptions.NormalizeAllowedExtensions produces.
    /// </summary>
    public List<string> BlockedUploadExtensions { get; set; } =
    [
        ".exe", ".bat", ".cmd", ".com", ".scr", ".pif", ".vbs", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".psm1", ".reg"
    ];
    /// <summary>
    /// These flags default to false unless configuration sets them.
    /// </summary>
    public bool AllowPairingFromPublicNetworks { get; set; }
    public bool AllowApiKeyInQuery { get; set; }
    public bool RequireAccessToken { get; set; }
    public string? AccessTokenPath { get; set; }
    public bool InternalIpLocalFileAccessEnabled { get; set; }
    public List<string> ProtectedPathPatterns { get; set; } = [];
    /// <summary>
    /// VideoEditingService matches Id against this list ignoring case, so an empty list makes every
    /// edit fail with "Library not found."
    /// </summary>
    public List<SyncLibraryOptions> Libraries { get; set; } = [];
}
