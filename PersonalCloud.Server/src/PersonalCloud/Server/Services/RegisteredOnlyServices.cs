/*
 * Each marker interface is paired with exactly one sealed class that implements it, so a
 * registration can map the interface to that class. The remaining classes stand alone. The
 * primary-constructor parameters on a few of them fix which values the container must supply when
 * it builds them.
 */
namespace PersonalCloud.Server.Services;

// Types the start-up code only registers or resolves; no member of them is called anywhere, so
// each is declared with just what its registration needs.
public interface IPlaySessionStore;
/// <summary>
/// A plain string cannot be resolved by type from the container, so this registration has to
/// provide the storage root itself.
/// </summary>
public sealed class PlaySessionStore(string storageRoot) : IPlaySessionStore;
public interface IMediaScanner;
public sealed class MediaScanner(string storageRoot, IHttpClientFactory httpClientFactory) : IMediaScanner;
public interface IMediaProcessor;
public sealed class MediaProcessor : IMediaProcessor;
public interface IMediaProcessingService;
public sealed class MediaProcessingService : IMediaProcessingService;
public interface IMediaEditService;
public sealed class MediaEditService : IMediaEditService;
public interface IStorageService;
public sealed class LocalStorageService : IStorageService;
public sealed class LibraryOptionsValidator;
/// <summary>
/// Building this needs a LibraryOptionsValidator and a VaultService as well, so both must be
/// resolvable wherever it is resolved.
/// </summary>
public sealed class StorageInspector(string storageRoot, LibraryOptionsValidator validator, VaultService vault);
public sealed class OfflineDownloadLinkService;
public sealed class TransferReceiptService;
public sealed class NetworkSecurityInfoService;
public sealed class VirtualFolderMappingService;
public sealed class P2pTunnelRelayService;
public sealed class P2pDeviceIdentityService;
public sealed class P2pPairingTokenService;
public sealed class P2pKeyExchangeService;
public sealed class P2pRouteSealService;
public sealed class P2pRouteSessionService;
public sealed class P2pBrowserFileRequestTransportSecurityService;
public sealed class P2pBrowserFileRequestCoordinatorService;
