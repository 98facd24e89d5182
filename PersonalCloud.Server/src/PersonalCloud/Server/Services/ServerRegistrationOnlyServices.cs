// Types that Program.Server only registers; no member of them is called anywhere, so each is declared
// with only what its registration needs.
namespace PersonalCloud.Server.Services
{
    /// <summary>
    /// Sha256FileHasher below implements this member-less interface, so a registration can map one
    /// to the other.
    /// </summary>
    public interface IFileHasher;

    public sealed class Sha256FileHasher : IFileHasher;

    public sealed class FolderSizeService;

    public sealed class ThumbnailPdfProcessor;

    public sealed class DeviceEventService;

    public sealed class AccessTokenService;

    public sealed class OfflineConflictService;

    public sealed class CameraCaptureService;

    public sealed class UploadPolicyService;

    public sealed class UploadFileRecordService;

    public sealed class ServerIdentityService;

    public sealed class WakeOnLanService;

    public sealed class RemoteAccessService;

    /// <summary>
    /// Implements an empty interface declared later in this file; since neither side has members,
    /// the class needs no body.
    /// </summary>
    public sealed class SystemMonitorService : RenleNor.Personel.Application.Interfaces.Services.ISystemMonitorService;
}

namespace PersonalCloud.Server.Services.Security
{
    /// <summary>
    /// Follows the same pattern as SystemMonitorService, with its empty interface also declared
    /// below.
    /// </summary>
    public sealed class DpapiSecretProtector : RenleNor.Personel.Application.Interfaces.Services.ISecretProtector;
}

namespace RenleNor.Personel.Application.Interfaces.Services
{
    public interface ISecretProtector;

    public interface ISystemMonitorService;
}
