using System.Security.Cryptography;
using System.Text;

namespace PersonalCloud.Server.Services;

public sealed class BackupMetadataService
{
    /// <summary>
    /// A stable id for a file: the first 16 bytes of the SHA-256 of its full path, in hex. The same
    /// file keeps its id as long as it is not moved or renamed.
    /// </summary>
    public static string CreateFileId(string filePath) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath))).AsSpan(0, 16));
}
