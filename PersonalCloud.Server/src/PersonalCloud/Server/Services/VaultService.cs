/*
 * Keeps an encrypted file vault under the storage root's ".vault" folder, unlocked by a password
 * or by answers to security questions. A random 32-byte master key is wrapped with AES-GCM under
 * keys derived from the password and from the recovery answers, and both wrappers are stored in
 * plain JSON config. Unlocking unwraps the master key into an in-memory session and returns a
 * random token, which every later call turns back into a copy of that key. Each vault file is
 * encrypted in chunks into its own blob, and an encrypted index records the blobs' names and
 * metadata. Setup, add, delete and password change are serialized by a single gate, while reads
 * are not.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PersonalCloud.Server.Options;
using Microsoft.Extensions.Options;

namespace PersonalCloud.Server.Services;

public sealed class VaultService
{
    /// <summary>
    /// Eight-byte header written at the start of every blob and checked before any chunk is
    /// decrypted.
    /// </summary>
    private static readonly byte[] FileMagic = "PTPCV1\0\0"u8.ToArray();
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Upper bound on a chunk's plaintext length; decryption rejects any stored length above it.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// PBKDF2-SHA256 round count used for both the password key and the recovery key.
    /// </summary>
    private const int Iterations = 310_000;
    /// <summary>
    /// Kept as a delegate so every path lookup reads the options as they are at that moment, so a
    /// changed storage root applies on the next call.
    /// </summary>
    private readonly Func<PersonalCloudOptions> _options;
    private readonly StoragePathService _storagePaths;
    /// <summary>
    /// Allows one writer at a time across setup, add, delete and password change; list, get, status
    /// and content reads do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a session token to its copy of the master key; tokens are compared ordinally, so case
    /// matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, VaultSession> _sessions = new(StringComparer.Ordinal);
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public VaultService(IOptionsMonitor<PersonalCloudOptions> optionsMonitor, StoragePathService storagePaths)
    {
        // The monitor is read again on each call rather than captured once.
        _options = () => optionsMonitor.CurrentValue;
        _storagePaths = storagePaths;
    }

    // The start-up form Program.cs uses before the container is built; internal so DI sees one constructor.
    internal VaultService(StoragePathService storagePaths, IConfiguration configuration)
    {
        // Binds the section again on every call and falls back to default options when the section
        // is absent.
        _options = () => configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        _storagePaths = storagePaths;
    }

    public void Initialize() => Directory.CreateDirectory(BlobRoot());

    // The vault and the server's own data folder sit in the storage root beside the libraries; a
    // library kept in the storage root itself holds them below its id, so any segment counts.
    public static bool IsInternalStoragePath(string relativePath) =>
        relativePath.Replace('\\', '/').Split('/').Any(segment => segment.ToLowerInvariant() is ".vault" or ".phonetopc");

    /// <summary>
    /// Classifies a path relative to the storage root: for example ".vault/blobs/ab12.vault" gives
    /// VaultItem, ".vault/config.json" gives Internal, and "docs/a.txt" gives None. Only files
    /// directly inside the blobs folder whose names end in ".vault" count as items.
    /// </summary>
    public VaultPathCategory GetRelativePathCategory(PersonalCloudOptions options, string relativePath)
    {
        var root = Path.GetFullPath(_storagePaths.ResolveStorageRoot(options));
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        if (string.Equals(Path.GetDirectoryName(fullPath), Path.Combine(root, ".vault", "blobs"), StringComparison.OrdinalIgnoreCase)
            && fullPath.EndsWith(".vault", StringComparison.OrdinalIgnoreCase)) return VaultPathCategory.VaultItem;
        // Anything else under a ".vault" or ".phonetopc" segment, at any depth, is Internal.
        return IsInternalStoragePath(Path.GetRelativePath(root, fullPath)) ? VaultPathCategory.Internal : VaultPathCategory.None;
    }

    /// <summary>
    /// Reports whether a config exists, whether the token maps to a live session, and the stored
    /// question prompts in their saved order.
    /// </summary>
    public async Task<VaultStatus> GetStatusAsync(string? token, CancellationToken cancellationToken)
    {
        var config = await LoadConfigAsync(cancellationToken);
        var locked = true;
        if (config != null && !string.IsNullOrWhiteSpace(token))
        {
            // A valid token also gets its expiry pushed out by 15 minutes, so polling status keeps
            // a session alive.
            try { GetSessionKey(token); locked = false; } catch (UnauthorizedAccessException) { }
        }
        return config == null
            ? new VaultStatus(false, true, [])
            : new VaultStatus(true, locked, config.RecoveryQuestions.Select(item => item.Prompt).ToArray());
    }

    /// <summary>
    /// Creates the vault once and returns a token for an already unlocked session, so the caller
    /// does not need a separate unlock.
    /// </summary>
    public async Task<string> SetupAsync(string? password, IReadOnlyList<VaultRecoveryAnswer>? recovery, CancellationToken cancellationToken)
    {
        ValidatePassword(password);
        ValidateRecovery(recovery);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked inside the gate so two concurrent setups cannot both pass and overwrite each
            // other's master key.
            if (File.Exists(ConfigPath())) throw new InvalidOperationException("Vault is already configured.");
            Directory.CreateDirectory(VaultRoot());
            Directory.CreateDirectory(BlobRoot());
            var masterKey = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                // Salts are 16 bytes, sized by the TagSize constant.
                var passwordSalt = RandomNumberGenerator.GetBytes(TagSize);
                var passwordKey = DeriveKey(password, passwordSalt);
                var recoverySalt = RandomNumberGenerator.GetBytes(TagSize);
                var recoveryKey = DeriveRecoveryKey(recovery, recoverySalt);
                var config = new VaultConfig
                {
                    Salt = Convert.ToBase64String(passwordSalt),
                    CurrentWrapper = WrapKey(masterKey, passwordKey, "password-current"),
                    RecoverySalt = Convert.ToBase64String(recoverySalt),
                    RecoveryWrapper = WrapKey(masterKey, recoveryKey, "recovery"),
                    RecoveryQuestions = recovery.Select((item, index) => new VaultRecoveryQuestion(index, item.Question.Trim())).ToList()
                };
                // The derived keys are wiped once both wrappers exist; the master key itself is
                // wiped in the outer finally after the session has taken its own copy.
                CryptographicOperations.ZeroMemory(passwordKey);
                CryptographicOperations.ZeroMemory(recoveryKey);
                // Config is written before the index, so a saved index always has a config that
                // can unwrap its key.
                await SaveConfigAsync(config, cancellationToken);
                await SaveIndexAsync(masterKey, new VaultIndex(), cancellationToken);
                return CreateSession(masterKey);
            }
            finally { CryptographicOperations.ZeroMemory(masterKey); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null for a missing config, a null password or a wrong password alike, because a
    /// failed GCM tag check in TryUnwrap becomes null.
    /// </summary>
    public async Task<string?> UnlockWithPasswordAsync(string? password, CancellationToken cancellationToken)
    {
        var config = await LoadConfigAsync(cancellationToken);
        if (config == null || password == null) return null;
        var salt = Convert.FromBase64String(config.Salt);
        var key = DeriveKey(password, salt);
        try
        {
            var master = TryUnwrap(config.CurrentWrapper, key, "password-current");
            if (master == null) return null;
            try { return CreateSession(master); }
            finally { CryptographicOperations.ZeroMemory(master); }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The answer count must match the stored question count before any key derivation is
    /// attempted; the answers are then normalized and joined as in DeriveRecoveryKey.
    /// </summary>
    public async Task<string?> UnlockWithRecoveryAsync(IReadOnlyList<VaultRecoveryAnswer>? answers, CancellationToken cancellationToken)
    {
        var config = await LoadConfigAsync(cancellationToken);
        if (config == null || answers == null || answers.Count != config.RecoveryQuestions.Count) return null;
        var key = DeriveRecoveryKey(answers, Convert.FromBase64String(config.RecoverySalt));
        try
        {
            var master = TryUnwrap(config.RecoveryWrapper, key, "recovery");
            if (master == null) return null;
            try { return CreateSession(master); } finally { CryptographicOperations.ZeroMemory(master); }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Unknown tokens are ignored; a found session's key bytes are zeroed after removal so the
    /// array no longer holds the key.
    /// </summary>
    public void Lock(string token)
    {
        if (_sessions.TryRemove(token, out var session)) CryptographicOperations.ZeroMemory(session.MasterKey);
    }

    public async Task<IReadOnlyList<VaultItem>> ListAsync(string token, CancellationToken cancellationToken)
    {
        var key = GetSessionKey(token);
        var index = await LoadIndexAsync(key, cancellationToken);
        // Newest items come first, by their add time.
        return index.Items.OrderByDescending(item => item.AddedAtUtc).ToArray();
    }

    public async Task<VaultItem?> GetItemAsync(string token, string id, CancellationToken cancellationToken)
    {
        var key = GetSessionKey(token);
        var index = await LoadIndexAsync(key, cancellationToken);
        return index.Items.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Encrypts the stream into a new blob named by a fresh GUID and then appends an index entry.
    /// The size recorded is the value the caller passes in, not a count of bytes read.
    /// </summary>
    public async Task<VaultItem> AddAsync(string token, Stream input, string fileName, string contentType, long size, CancellationToken cancellationToken)
    {
        var key = GetSessionKey(token);
        // Path.GetFileName drops any directory part, so "a/b/c.txt" is stored as "c.txt"; names
        // that are blank or longer than 240 characters are rejected.
        var safeName = Path.GetFileName(fileName.Trim());
        if (string.IsNullOrWhiteSpace(safeName) || safeName.Length > 240) throw new InvalidOperationException("Invalid vault file name.");
        await _gate.WaitAsync(cancellationToken);
        var id = Guid.NewGuid().ToString("N");
        var blobPath = Path.Combine(BlobRoot(), id + ".vault");
        try
        {
            Directory.CreateDirectory(BlobRoot());
            // CreateNew fails rather than overwrite if a blob with that id already exists.
            await using (var output = new FileStream(blobPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, true))
                await EncryptFileAsync(input, output, key, id, cancellationToken);
            var index = await LoadIndexAsync(key, cancellationToken);
            var item = new VaultItem(id, safeName, contentType, size, DateTimeOffset.UtcNow);
            index.Items.Add(item);
            await SaveIndexAsync(key, index, cancellationToken);
            return item;
        }
        catch
        {
            // Any failure, including an index save that fails after encryption, removes the
            // partial or orphaned blob before the exception continues.
            if (File.Exists(blobPath)) File.Delete(blobPath);
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only ids listed in the index are decrypted, so a stray blob with no index entry cannot be
    /// read through this method.
    /// </summary>
    public async Task WriteContentAsync(string token, string id, Stream output, CancellationToken cancellationToken)
    {
        var key = GetSessionKey(token);
        var index = await LoadIndexAsync(key, cancellationToken);
        if (!index.Items.Any(item => item.Id == id)) throw new FileNotFoundException();
        await using var input = new FileStream(Path.Combine(BlobRoot(), id + ".vault"), FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true);
        await DecryptFileAsync(input, output, key, id, cancellationToken);
    }

    public async Task<bool> DeleteAsync(string token, string id, CancellationToken cancellationToken)
    {
        var key = GetSessionKey(token);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var index = await LoadIndexAsync(key, cancellationToken);
            var removed = index.Items.RemoveAll(item => item.Id == id) > 0;
            if (!removed) return false;
            // The index is saved before the blob is deleted, so an interruption leaves an unlisted
            // blob rather than a listed item whose blob is missing.
            await SaveIndexAsync(key, index, cancellationToken);
            var path = Path.Combine(BlobRoot(), id + ".vault");
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Re-wraps the same master key under a new salt and password, so blobs and the index need no
    /// re-encryption and open sessions stay valid. The recovery wrapper is left as it is, and the
    /// OldWrappers list is emptied.
    /// </summary>
    public async Task ChangePasswordAsync(string token, string? newPassword, CancellationToken cancellationToken)
    {
        ValidatePassword(newPassword);
        var master = GetSessionKey(token);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var config = await LoadConfigAsync(cancellationToken) ?? throw new InvalidOperationException("Vault is not configured.");
            config.OldWrappers.Clear();
            var salt = RandomNumberGenerator.GetBytes(TagSize);
            var key = DeriveKey(newPassword, salt);
            try
            {
                config.Salt = Convert.ToBase64String(salt);
                config.CurrentWrapper = WrapKey(master, key, "password-current");
                await SaveConfigAsync(config, cancellationToken);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The token is 32 random bytes written as 64 lowercase hex characters. The session keeps its
    /// own copy of the key because callers wipe theirs.
    /// </summary>
    private string CreateSession(byte[] masterKey)
    {
        RemoveExpiredSessions();
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(KeySize)).ToLowerInvariant();
        _sessions[token] = new VaultSession(masterKey.ToArray(), DateTimeOffset.UtcNow.AddMinutes(15));
        return token;
    }

    /// <summary>
    /// Each successful lookup slides the expiry to 15 minutes from now. The returned array is a
    /// fresh copy, so the session's bytes are not exposed to the caller.
    /// </summary>
    private byte[] GetSessionKey(string token)
    {
        RemoveExpiredSessions();
        if (string.IsNullOrWhiteSpace(token) || !_sessions.TryGetValue(token, out var session)) throw new UnauthorizedAccessException("Vault is locked.");
        session.ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(15);
        return session.MasterKey.ToArray();
    }

    /// <summary>
    /// Runs on each session creation and lookup, so expired keys are zeroed lazily instead of by a
    /// timer.
    /// </summary>
    private void RemoveExpiredSessions()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var pair in _sessions.Where(pair => pair.Value.ExpiresAtUtc <= now))
            Lock(pair.Key);
    }

    /// <summary>
    /// A missing config file means the vault has not been set up, and every caller treats null that
    /// way.
    /// </summary>
    private async Task<VaultConfig?> LoadConfigAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(ConfigPath())) return null;
        await using var stream = File.OpenRead(ConfigPath());
        return await JsonSerializer.DeserializeAsync<VaultConfig>(stream, _json, cancellationToken);
    }

    private async Task SaveConfigAsync(VaultConfig config, CancellationToken cancellationToken)
    {
        await AtomicWriteAsync(ConfigPath(), async stream => await JsonSerializer.SerializeAsync(stream, config, _json, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// A missing index file reads as an empty index; decrypted JSON bytes are wiped once they have
    /// been deserialized.
    /// </summary>
    private async Task<VaultIndex> LoadIndexAsync(byte[] masterKey, CancellationToken cancellationToken)
    {
        if (!File.Exists(IndexPath())) return new VaultIndex();
        var encrypted = await File.ReadAllBytesAsync(IndexPath(), cancellationToken);
        var plain = DecryptSmall(encrypted, masterKey, "vault-index");
        try { return JsonSerializer.Deserialize<VaultIndex>(plain, _json) ?? new VaultIndex(); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private async Task SaveIndexAsync(byte[] masterKey, VaultIndex index, CancellationToken cancellationToken)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(index, _json);
        try
        {
            var encrypted = EncryptSmall(plain, masterKey, "vault-index");
            await AtomicWriteAsync(IndexPath(), stream => stream.WriteAsync(encrypted, cancellationToken).AsTask(), cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Blob layout is the magic header, then for each input read a 4-byte length, a 12-byte nonce,
    /// a 16-byte tag and the ciphertext. Chunks therefore hold at most 1 MiB each and carry 32
    /// bytes of overhead. Empty input yields the header alone.
    /// </summary>
    private static async Task EncryptFileAsync(Stream input, Stream output, byte[] key, string id, CancellationToken cancellationToken)
    {
        await output.WriteAsync(FileMagic, cancellationToken);
        var buffer = new byte[ChunkSize];
        var index = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var cipher = new byte[read];
            var tag = new byte[TagSize];
            using var aes = new AesGcm(key, TagSize);
            // The associated data "{id}:{index}" ties each chunk to its blob id and its position,
            // so chunks swapped within a blob or copied from another blob fail authentication.
            aes.Encrypt(nonce, buffer.AsSpan(0, read), cipher, tag, Encoding.UTF8.GetBytes($"{id}:{index}"));
            // The length is written with BitConverter, so it is in the machine's byte order, and
            // DecryptFileAsync reads it back the same way.
            await output.WriteAsync(BitConverter.GetBytes(read), cancellationToken);
            await output.WriteAsync(nonce, cancellationToken);
            await output.WriteAsync(tag, cancellationToken);
            await output.WriteAsync(cipher, cancellationToken);
            index++;
        }
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// Reads chunks until the stream position reaches its length, so the input must be seekable.
    /// Each chunk is authenticated before its plaintext is written out, and a tag mismatch throws
    /// midway through, after earlier chunks have already been written.
    /// </summary>
    private static async Task DecryptFileAsync(Stream input, Stream output, byte[] key, string id, CancellationToken cancellationToken)
    {
        var magic = new byte[FileMagic.Length];
        await input.ReadExactlyAsync(magic, cancellationToken);
        if (!magic.SequenceEqual(FileMagic)) throw new CryptographicException("Invalid vault file.");
        var lengthBuffer = new byte[4];
        var index = 0;
        while (input.Position < input.Length)
        {
            await input.ReadExactlyAsync(lengthBuffer, cancellationToken);
            var length = BitConverter.ToInt32(lengthBuffer);
            // A length of zero or below, or above 1 MiB, is rejected before any buffers of that
            // size are allocated.
            if (length <= 0 || length > ChunkSize) throw new CryptographicException("Invalid vault chunk.");
            var nonce = new byte[NonceSize]; var tag = new byte[TagSize]; var cipher = new byte[length]; var plain = new byte[length];
            await input.ReadExactlyAsync(nonce, cancellationToken);
            await input.ReadExactlyAsync(tag, cancellationToken);
            await input.ReadExactlyAsync(cipher, cancellationToken);
            using (var aes = new AesGcm(key, TagSize)) aes.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes($"{id}:{index}"));
            await output.WriteAsync(plain, cancellationToken);
            CryptographicOperations.ZeroMemory(plain);
            index++;
        }
    }

    private static byte[] DeriveKey(string secret, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>
    /// Answers are sorted by their Index, trimmed, NFKC-normalized and upper-cased, then joined
    /// with U+001F. For example "  paris " and "Rex" become "PARIS", a separator, then "REX", so
    /// spacing, case and submission order do not change the key.
    /// </summary>
    private static byte[] DeriveRecoveryKey(IReadOnlyList<VaultRecoveryAnswer> answers, byte[] salt)
    {
        var normalized = string.Join('\u001f', answers.OrderBy(item => item.Index)
            .Select(item => item.Answer.Trim().Normalize(NormalizationForm.FormKC).ToUpperInvariant()));
        return DeriveKey(normalized, salt);
    }

    /// <summary>
    /// The purpose string is the associated data, so a wrapper made for "recovery" will not unwrap
    /// under "password-current" even with the same key.
    /// </summary>
    private static VaultWrappedKey WrapKey(byte[] master, byte[] wrappingKey, string purpose)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[master.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(wrappingKey, TagSize);
        aes.Encrypt(nonce, master, cipher, tag, Encoding.UTF8.GetBytes(purpose));
        return new VaultWrappedKey(Convert.ToBase64String(nonce), Convert.ToBase64String(cipher), Convert.ToBase64String(tag));
    }

    /// <summary>
    /// Any CryptographicException, which includes a wrong key or a tampered value, turns into null
    /// so unlock methods can report failure without throwing.
    /// </summary>
    private static byte[]? TryUnwrap(VaultWrappedKey wrapper, byte[] wrappingKey, string purpose)
    {
        try
        {
            var master = new byte[KeySize];
            using var aes = new AesGcm(wrappingKey, TagSize);
            aes.Decrypt(Convert.FromBase64String(wrapper.Nonce), Convert.FromBase64String(wrapper.Cipher), Convert.FromBase64String(wrapper.Tag), master, Encoding.UTF8.GetBytes(purpose));
            return master;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Output layout is nonce, then tag, then ciphertext; for example 100 bytes of index JSON
    /// produce 12 + 16 + 100 = 128 bytes.
    /// </summary>
    private static byte[] EncryptSmall(byte[] plain, byte[] key, string purpose)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(purpose));
        return [.. nonce, .. tag, .. cipher];
    }

    private static byte[] DecryptSmall(byte[] encrypted, byte[] key, string purpose)
    {
        // Anything shorter than 28 bytes cannot hold a nonce and a tag and is refused before
        // decryption is tried.
        if (encrypted.Length < NonceSize + TagSize) throw new CryptographicException("Invalid encrypted data.");
        var cipher = new byte[encrypted.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(encrypted.AsSpan(0, NonceSize), encrypted.AsSpan(NonceSize + TagSize), encrypted.AsSpan(NonceSize, TagSize), cipher, Encoding.UTF8.GetBytes(purpose));
        return cipher;
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it through to disk, then
    /// moves it over the target, so readers see either the whole old file or the whole new one.
    /// </summary>
    private async Task AtomicWriteAsync(string path, Func<FileStream, Task> writer, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                await writer(stream);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Accepts 10 to 256 characters that are not all whitespace; NotNull lets the compiler treat
    /// the argument as non-null after this returns.
    /// </summary>
    private static void ValidatePassword([NotNull] string? password)
    {
        if (string.IsNullOrWhiteSpace(password) || password.Length < 10 || password.Length > 256)
            throw new InvalidOperationException("Vault password must contain at least 10 characters.");
    }

    /// <summary>
    /// Requires 2 to 5 entries, each with a non-blank question of at most 160 characters and a
    /// non-blank answer of at most 256.
    /// </summary>
    private static void ValidateRecovery([NotNull] IReadOnlyList<VaultRecoveryAnswer>? recovery)
    {
        if (recovery == null || recovery.Count is < 2 or > 5 || recovery.Any(item => string.IsNullOrWhiteSpace(item.Question) || item.Question.Length > 160 || string.IsNullOrWhiteSpace(item.Answer) || item.Answer.Length > 256))
            throw new InvalidOperationException("Provide between 2 and 5 valid security questions.");
    }

    private string VaultRoot() => Path.Combine(_storagePaths.ResolveStorageRoot(_options()), ".vault");
    private string BlobRoot() => Path.Combine(VaultRoot(), "blobs");
    private string ConfigPath() => Path.Combine(VaultRoot(), "config.json");
    private string IndexPath() => Path.Combine(VaultRoot(), "index.bin");
    /// <summary>
    /// Holds the session's own copy of the master key; ExpiresAtUtc is settable so lookups can
    /// slide it forward.
    /// </summary>
    private sealed class VaultSession(byte[] masterKey, DateTimeOffset expiresAtUtc)
    {
        public byte[] MasterKey { get; } = masterKey;
        public DateTimeOffset ExpiresAtUtc { get; set; } = expiresAtUtc;
    }
    /// <summary>
    /// Serialized as plain JSON with web defaults; it holds salts, wrapped keys and question
    /// prompts but never the unwrapped master key.
    /// </summary>
    private sealed class VaultConfig
    {
        public int Version { get; init; } = 1;
        public string Salt { get; set; } = "";
        public VaultWrappedKey CurrentWrapper { get; set; } = new("", "", "");
        public List<VaultPasswordWrapper> OldWrappers { get; init; } = [];
        public string RecoverySalt { get; init; } = "";
        public VaultWrappedKey RecoveryWrapper { get; init; } = new("", "", "");
        public List<VaultRecoveryQuestion> RecoveryQuestions { get; init; } = [];
    }
    /// <summary>
    /// Stored only in encrypted form under the master key with the purpose "vault-index".
    /// </summary>
    private sealed class VaultIndex { public List<VaultItem> Items { get; init; } = []; }
}
