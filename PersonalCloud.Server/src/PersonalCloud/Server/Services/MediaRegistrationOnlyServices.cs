// Types that Program.Media only registers; no member of them is called anywhere, so each is declared
// with only what its registration needs.
namespace PersonalCloud.Server.Services;

public sealed class AndroidClientService;

public sealed class FolderSizeCacheService;

public sealed class DiagnosticsService;

public sealed class DashboardService;

public sealed class TunnelRelayService;

public sealed class SyncAlbumSelectionService;

public sealed class FileListCacheService;

public sealed class RuntimeConfigurationService;

public sealed class ServiceHealthMonitor;
