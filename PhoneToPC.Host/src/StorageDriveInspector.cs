/*
 * Resolves a path to its drive root, reads the drive's format, type and sizes through DriveInfo,
 * and on Windows asks the volume device whether it incurs a seek penalty, which is taken as the
 * SSD test. Inspect passes the root to TryDetectSsd, then picks a recommendation and packs
 * everything into one record.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PhoneToPC.Host;

/// <summary>
/// IsSsd is null when detection could not run or failed, and DriveType carries the enum name as
/// text.
/// </summary>
public sealed record StorageLocationInfo(string Path, string Drive, string VolumeLabel, string FileSystem, string DriveType, long FreeBytes, long TotalBytes, bool? IsSsd, string Recommendation);

public static class StorageDriveInspector
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint ShareRead = 0x00000001;
    private const uint ShareWrite = 0x00000002;
    private const uint OpenExisting = 3;

    /// <summary>
    /// Sequential layout keeps the field order and sizes matching the native buffer passed to
    /// DeviceIoControl.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// U1 marshals the flag as a single byte rather than the default four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint controlCode,
        ref StoragePropertyQuery input,
        int inputSize,
        ref DeviceSeekPenaltyDescriptor output,
        int outputSize,
        out int bytesReturned,
        nint overlapped);

    public static StorageLocationInfo Inspect(string path)
    {
        // GetFullPath anchors relative input to the current directory, so GetPathRoot yields a
        // real root, e.g. "photos" under C:\work gives root "C:\".
        var full = System.IO.Path.GetFullPath(path);
        var root = System.IO.Path.GetPathRoot(full) ?? throw new InvalidOperationException("Depolama sürücüsü belirlenemedi.");
        var drive = new DriveInfo(root);
        // Failing here keeps the label, format and size reads below from running against a drive
        // that is not ready.
        if (!drive.IsReady) throw new InvalidOperationException("Seçilen depolama sürücüsü hazır değil.");
        var ssd = TryDetectSsd(root);
        // Removable and network drives take precedence over the SSD result, and a null result
        // falls through to the generic advice.
        var recommendation = drive.DriveType == DriveType.Removable
            ? "Çıkarılabilir disk bağlantısı kesilebilir. Sürekli bağlı bir SSD önerilir."
            : drive.DriveType == DriveType.Network
                ? "Ağ sürücüleri bağlantı kesintilerinden etkilenebilir. Yerel bir SSD önerilir."
                : ssd == true
                    ? "SSD algılandı. Büyük fotoğraf ve video arşivleri için önerilen seçim."
                    : ssd == false
                        ? "Mekanik disk algılandı. Daha akıcı önizleme için SSD önerilir."
                        : "Sürücü türü doğrulanamadı. En iyi galeri performansı için yerel SSD önerilir.";
        return new StorageLocationInfo(full, drive.Name, drive.VolumeLabel, drive.DriveFormat, drive.DriveType.ToString(), drive.AvailableFreeSpace, drive.TotalSize, ssd, recommendation);
    }

    private static bool? TryDetectSsd(string root)
    {
        if (!OperatingSystem.IsWindows() || root.Length < 2) return null;
        // root[..2] turns "C:\" into "C:", opened as \\.\C: with zero access rights, enough for a
        // property query.
        using var handle = CreateFile(@"\\.\" + root[..2], 0, ShareRead | ShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        if (handle.IsInvalid) return null;
        var query = new StoragePropertyQuery { PropertyId = 7, QueryType = 0 };
        var output = new DeviceSeekPenaltyDescriptor();
        var inputSize = Marshal.SizeOf<StoragePropertyQuery>();
        var outputSize = Marshal.SizeOf<DeviceSeekPenaltyDescriptor>();
        // No seek penalty is read as an SSD, and a failed call yields null instead of throwing.
        return DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, inputSize, ref output, outputSize, out _, nint.Zero)
            ? !output.IncursSeekPenalty
            : null;
    }
}
