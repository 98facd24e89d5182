/*
 * Keeps family member profiles, shared albums and share links in one JSON index under the storage
 * root, and serves both the owner's management calls and anonymous access through public links.
 * Each async public method takes a single-slot semaphore, loads the index lazily on first use,
 * reads or changes the in-memory document, and writes the whole file back after a change before
 * releasing the gate, so operations never interleave. A share link is stored only as the SHA-256
 * hex hash of a random URL-safe token, and an optional password is kept as a salted PBKDF2 hash. A
 * separate HMAC-signed access value lets a caller show later that the password was already
 * accepted, and shared files are resolved against the configured libraries when they are opened.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Services;

/// <summary>
/// The injected path service is used only to locate the index file and to map library-relative
/// paths to full file paths.
/// </summary>
public sealed class SharingService(StoragePathService storagePaths)
{
    /// <summary>
    /// Web defaults write camelCase property names and match property names case-insensitively on
    /// read; indentation keeps the index file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly StoragePathService _storagePaths = storagePaths;
    /// <summary>
    /// A semaphore with a count of one serialises all access to the document and the index file,
    /// because a plain lock cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The in-memory copy of the index, replaced as a whole on first load and then changed in place
    /// by the public methods.
    /// </summary>
    private SharingDocument _document = new();
    /// <summary>
    /// This is set only after a load and any owner seeding succeed, so a failed load is retried on
    /// the next call.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Lists the owner first, then the others by name ignoring case, and returns a copied array so
    /// later changes do not show through.
    /// </summary>
    public async Task<IReadOnlyList<FamilyMemberSummary>> ListMembersAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Loading happens inside the gate, so two concurrent first callers cannot both read
            // the file and both seed an owner.
            await EnsureLoadedCoreAsync(options, cancellationToken);
            return _document.Members
                .OrderBy(member => member.Role == "owner" ? 0 : 1)
                .ThenBy(member => member.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(ToSummary)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The name and role are validated before the gate is taken, so bad input fails without waiting
    /// behind other operations.
    /// </summary>
    public async Task<FamilyMemberSummary> CreateMemberAsync(PersonalCloudOptions options, CreateFamilyMemberRequest request, CancellationToken cancellationToken)
    {
        var name = CleanText(request.Name, 80, "Aile uyesi adi");
        var role = NormalizeRole(request.Role);
        if (role == "owner")
        {
            throw new InvalidOperationException("Ek bir sahip profili olusturulamaz.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            // The seeded owner counts toward the limit of 20, which leaves room for at most 19
            // further profiles.
            if (_document.Members.Count >= 20)
            {
                throw new InvalidOperationException("En fazla 20 aile profili olusturulabilir.");
            }

            // Omitted permission flags fall back to defaults by role: adult gets upload and
            // delete, child gets upload only, and viewer gets neither. For example, role "child"
            // with both flags null gives CanUpload true and CanDelete false.
            var member = new FamilyMember
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                Role = role,
                CanUpload = request.CanUpload ?? role is "adult" or "child",
                CanDelete = request.CanDelete ?? role == "adult",
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Active = true
            };
            _document.Members.Add(member);
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(member);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the name, role, both permission flags and the active state in one step; the owner
    /// profile is refused and no member can be promoted to owner.
    /// </summary>
    public async Task<FamilyMemberSummary> UpdateMemberAsync(PersonalCloudOptions options, string memberId, UpdateFamilyMemberRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var member = FindMember(memberId);
            // This check comes before validation, so even a well-formed update aimed at the owner
            // is refused.
            if (member.Role == "owner")
            {
                throw new InvalidOperationException("Sahip profilinin rolu veya yetkileri degistirilemez.");
            }

            // Name and role are checked before any field changes, so a refused update leaves the
            // member as it was.
            var name = CleanText(request.Name, 80, "Aile uyesi adi");
            var role = NormalizeRole(request.Role);
            if (role == "owner")
            {
                throw new InvalidOperationException("Ek bir sahip profili olusturulamaz.");
            }
            member.Name = name;
            member.Role = role;
            member.CanUpload = request.CanUpload;
            member.CanDelete = request.CanDelete;
            member.Active = request.Active;
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(member);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns albums with the most recently changed first; adding items and changing access both
    /// move an album up.
    /// </summary>
    public async Task<IReadOnlyList<FamilyAlbumSummary>> ListAlbumsAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            return _document.Albums.OrderByDescending(album => album.UpdatedAtUtc).Select(ToSummary).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FamilyAlbumSummary> CreateAlbumAsync(PersonalCloudOptions options, CreateFamilyAlbumRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            // At most 200 albums can exist; the check runs before the request fields are
            // validated.
            if (_document.Albums.Count >= 200)
            {
                throw new InvalidOperationException("En fazla 200 ortak album olusturulabilir.");
            }
            // With no owner given, the album goes to the profile whose role is owner;
            // EnsureLoadedCoreAsync guarantees such a profile exists, so First finds a match.
            var owner = string.IsNullOrWhiteSpace(request.OwnerMemberId)
                ? _document.Members.First(member => member.Role == "owner")
                : FindMember(request.OwnerMemberId);
            var album = new FamilyAlbum
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = CleanText(request.Name, 100, "Album adi"),
                Description = CleanOptionalText(request.Description, 300),
                OwnerMemberId = owner.Id,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                MemberAccess = [new FamilyAlbumAccess(owner.Id, "manage")]
            };
            _document.Albums.Add(album);
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(album);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FamilyAlbumSummary> AddAlbumItemAsync(PersonalCloudOptions options, string albumId, AddFamilyAlbumItemRequest request, CancellationToken cancellationToken)
    {
        // The file is resolved before the gate is taken because this reads only options and the
        // file system, not the document, and a missing file fails early.
        var file = ResolveFile(options, request.LibraryId, request.RelativePath);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var album = FindAlbum(albumId);
            // An album can hold at most 5000 items; the check runs even when the request would be
            // a duplicate.
            if (album.Items.Count >= 5000)
            {
                throw new InvalidOperationException("Bir ortak album en fazla 5000 oge icerebilir.");
            }
            var normalizedPath = NormalizeRelativePath(request.RelativePath);
            // Duplicates are matched on library id and normalised path, ignoring case; a repeated
            // add returns the album unchanged, without saving it or updating UpdatedAtUtc.
            if (!album.Items.Any(item => item.LibraryId.Equals(request.LibraryId, StringComparison.OrdinalIgnoreCase)
                && item.RelativePath.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase)))
            {
                // The item stores the library id as it is spelled in the configuration, and a
                // snapshot of the file name, content type and size taken at this moment.
                album.Items.Add(new FamilyAlbumItem(Guid.NewGuid().ToString("N"), file.Library.Id, normalizedPath, file.FileName, file.ContentType, file.Size, DateTimeOffset.UtcNow));
                album.UpdatedAtUtc = DateTimeOffset.UtcNow;
                await SaveCoreAsync(options, cancellationToken);
            }
            return ToSummary(album);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Gives one member one access level on an album. Any existing entry for that member is removed
    /// first, so each member keeps at most one entry; for example, "view" changed to " Manage "
    /// becomes "manage", and "none" just removes the entry.
    /// </summary>
    public async Task<FamilyAlbumSummary> SetAlbumAccessAsync(PersonalCloudOptions options, string albumId, SetFamilyAlbumAccessRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var album = FindAlbum(albumId);
            var member = FindMember(request.MemberId);
            var accessLevel = NormalizeAccessLevel(request.AccessLevel);
            album.MemberAccess.RemoveAll(access => access.MemberId == member.Id);
            if (accessLevel != "none")
            {
                album.MemberAccess.Add(new FamilyAlbumAccess(member.Id, accessLevel));
            }
            album.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(album);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns all shares, including revoked and expired ones, with the newest first.
    /// </summary>
    public async Task<IReadOnlyList<ShareLinkSummary>> ListSharesAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            return _document.Shares.OrderByDescending(share => share.CreatedAtUtc).Select(ToSummary).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CreateShareLinkResult> CreateShareAsync(PersonalCloudOptions options, CreateShareLinkRequest request, CancellationToken cancellationToken)
    {
        // The lifetime is clamped to between 1 hour and 90 days (2160 hours): a request for 0
        // becomes 1, and one for 5000 becomes 2160.
        var expiresInHours = Math.Clamp(request.ExpiresInHours, 1, 24 * 90);
        // A null limit means unlimited downloads; any other value is clamped to between 1 and
        // 100000.
        var maxDownloads = request.MaxDownloads is null ? (int?)null : Math.Clamp(request.MaxDownloads.Value, 1, 100000);
        FamilyAlbum? album = null;
        // This stays null for album shares, and the null-conditional chains below rely on that to
        // choose the album values.
        ResolvedSharedFile file = null!;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            // When an album id is present it takes precedence, and the library and path fields of
            // the request are ignored.
            if (!string.IsNullOrWhiteSpace(request.AlbumId))
            {
                album = FindAlbum(request.AlbumId);
                if (album.Items.Count == 0)
                {
                    throw new InvalidOperationException("Bos album paylasilamaz.");
                }
            }
            else
            {
                file = ResolveFile(options, request.LibraryId, request.RelativePath);
            }

            // 32 random bytes encode to a 43-character base64url token without padding, which
            // falls inside the 32 to 128 character range that FindActiveShareByToken accepts.
            var secretBytes = RandomNumberGenerator.GetBytes(32);
            var token = Base64UrlEncode(secretBytes);
            var share = new ShareLink
            {
                Id = Guid.NewGuid().ToString("N"),
                TokenHash = Sha256Hex(token),
                Name = CleanOptionalText(request.Name, 120) ?? album?.Name ?? file?.FileName ?? "PhoneToPC paylasimi",
                TargetType = album is null ? "file" : "album",
                AlbumId = album?.Id,
                LibraryId = file?.Library.Id,
                RelativePath = file is null ? null : NormalizeRelativePath(request.RelativePath),
                CreatedAtUtc = DateTimeOffset.UtcNow,
                ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(expiresInHours),
                MaxDownloads = maxDownloads
            };
            // A whitespace-only password counts as no password. The length check runs before the
            // share is added, so a rejected password leaves nothing stored.
            if (!string.IsNullOrWhiteSpace(request.Password))
            {
                if (request.Password.Length is < 8 or > 256)
                {
                    throw new InvalidOperationException("Paylasim parolasi 8-256 karakter olmali.");
                }
                // Each share gets its own random 16-byte salt, kept in base64 next to the hash.
                share.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                share.PasswordHash = HashPassword(request.Password, share.PasswordSalt);
            }
            _document.Shares.Add(share);
            await SaveCoreAsync(options, cancellationToken);
            return new CreateShareLinkResult(token, ToSummary(share));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Revoking more than once keeps the first revocation time, because ??= assigns only when no
    /// time is set; the index is still saved each time.
    /// </summary>
    public async Task<ShareLinkSummary> RevokeShareAsync(PersonalCloudOptions options, string shareId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var share = FindShareById(shareId);
            share.RevokedAtUtc ??= DateTimeOffset.UtcNow;
            await SaveCoreAsync(options, cancellationToken);
            return ToSummary(share);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns share metadata to anyone holding a live token; the item list stays empty until a
    /// password-protected share is unlocked. Album items come from the stored snapshots, but a file
    /// share is resolved again, so a missing file throws here.
    /// </summary>
    public async Task<PublicShareView> GetPublicShareAsync(PersonalCloudOptions options, string token, bool passwordUnlocked, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var share = FindActiveShareByToken(token);
            // The unlock state comes from the caller, for example after ValidateShareAccess
            // succeeds; a share without a password counts as unlocked.
            var passwordOk = passwordUnlocked || string.IsNullOrWhiteSpace(share.PasswordHash);
            PublicShareItem[] items = !passwordOk
                ? []
                : share.TargetType == "album"
                    ? FindAlbum(share.AlbumId!).Items
                        .Select(item => new PublicShareItem(item.Id, item.FileName, item.ContentType, item.Size))
                        .ToArray()
                    : [ToPublicFileItem(ResolveFile(options, share.LibraryId!, share.RelativePath!))];
            return new PublicShareView(
                share.Id,
                share.Name,
                share.TargetType,
                share.ExpiresAtUtc,
                share.MaxDownloads,
                share.DownloadCount,
                !string.IsNullOrWhiteSpace(share.PasswordHash),
                passwordOk,
                items);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true at once for a share without a password. Otherwise it derives the PBKDF2 hash
    /// with the stored salt and compares the decoded bytes in constant time.
    /// </summary>
    public async Task<bool> ValidateSharePasswordAsync(PersonalCloudOptions options, string token, string? password, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var share = FindActiveShareByToken(token);
            if (string.IsNullOrWhiteSpace(share.PasswordHash) || string.IsNullOrWhiteSpace(share.PasswordSalt))
            {
                return true;
            }
            var computed = HashPassword(password!, share.PasswordSalt);
            var left = Convert.FromBase64String(computed);
            var right = Convert.FromBase64String(share.PasswordHash);
            return CryptographicOperations.FixedTimeEquals(left, right);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Produces "shareId.unixSeconds.signature" valid for 12 hours, signed with HMAC-SHA256 keyed
    /// by the configured ApiKey; no gate is needed because the document is not touched.
    /// </summary>
    public string IssueShareAccess(PersonalCloudOptions options, string shareId)
    {
        var expires = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
        var payload = $"{shareId}.{expires}";
        var signature = Hmac(options.ApiKey, payload);
        return payload + "." + signature;
    }

    public bool ValidateShareAccess(PersonalCloudOptions options, string shareId, string? value)
    {
        // A null value becomes an empty array and fails the check. Share ids are Guid "N" strings
        // with no dots, so a valid value splits into exactly three parts.
        var parts = value?.Split('.') ?? [];
        // The id, the expiry format and the expiry time are checked before any HMAC is computed;
        // an expiry equal to the current second still passes.
        if (parts.Length != 3 || parts[0] != shareId || !long.TryParse(parts[1], out var expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return false;
        }
        var payload = parts[0] + "." + parts[1];
        var expected = Hmac(options.ApiKey, payload);
        // The expected signature is recomputed over the first two parts and compared in constant
        // time, so a changed id or expiry fails.
        return FixedTimeTextEquals(expected, parts[2]);
    }

    /// <summary>
    /// Opens one item of a live share for download. It checks the password state and the download
    /// limit before resolving the file; for example, with MaxDownloads 3 and DownloadCount 3 the
    /// request is refused.
    /// </summary>
    public async Task<SharedContent> OpenPublicContentAsync(PersonalCloudOptions options, string token, string itemId, bool passwordUnlocked, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var share = FindActiveShareByToken(token);
            if (!string.IsNullOrWhiteSpace(share.PasswordHash) && !passwordUnlocked)
            {
                throw new UnauthorizedAccessException("Paylasim parolasi gerekli.");
            }
            if (share.MaxDownloads is not null && share.DownloadCount >= share.MaxDownloads)
            {
                throw new InvalidOperationException("Paylasim indirme limitine ulasti.");
            }
            ResolvedSharedFile file;
            if (share.TargetType == "album")
            {
                var album = FindAlbum(share.AlbumId!);
                // Album items are looked up by the item id stored when they were added, and the
                // file is then resolved again from its library and path.
                var item = album.Items.FirstOrDefault(value => value.Id == itemId) ?? throw new KeyNotFoundException("Paylasilan album ogesi bulunamadi.");
                file = ResolveFile(options, item.LibraryId, item.RelativePath);
            }
            else
            {
                // File shares expose a single item with the fixed id "file", the same id that
                // ToPublicFileItem reports.
                if (itemId != "file")
                {
                    throw new KeyNotFoundException("Paylasilan dosya bulunamadi.");
                }
                file = ResolveFile(options, share.LibraryId!, share.RelativePath!);
            }
            // The count rises only after the file resolves, so a missing file does not use up a
            // download; the new count is saved before the content is returned.
            share.DownloadCount++;
            share.LastDownloadedAtUtc = DateTimeOffset.UtcNow;
            await SaveCoreAsync(options, cancellationToken);
            return new SharedContent(file.Path, file.FileName, file.ContentType, file.Size);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs only inside the gate; after the first success it returns at once, without checking the
    /// file again.
    /// </summary>
    private async Task EnsureLoadedCoreAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        if (_loaded)
        {
            return;
        }
        var path = ResolveIndexPath(options);
        if (File.Exists(path))
        {
            try
            {
                await using var input = File.OpenRead(path);
                // A file holding only the JSON literal null deserialises to null and is replaced
                // with an empty document.
                _document = await JsonSerializer.DeserializeAsync<SharingDocument>(input, JsonOptions, cancellationToken) ?? new SharingDocument();
            }
            catch (JsonException error)
            {
                // A malformed index is not replaced by an empty one: the load fails and the file
                // stays as it is, so its members, albums and shares can still be recovered.
                throw new InvalidDataException("Paylasim dizini okunamadi.", error);
            }
        }
        // An owner is seeded when the file is missing or has no owner. It gets the fixed id
        // "owner" at position 0 and is named after DeviceName, and it is saved at once so the file
        // exists from the first call on.
        if (!_document.Members.Any(member => member.Role == "owner"))
        {
            _document.Members.Insert(0, new FamilyMember
            {
                Id = "owner",
                Name = options.DeviceName,
                Role = "owner",
                CanUpload = true,
                CanDelete = true,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Active = true
            });
            await SaveCoreAsync(options, cancellationToken);
        }
        _loaded = true;
    }

    /// <summary>
    /// Writes the whole document to a uniquely named temporary file in the same directory, then
    /// moves it over the index, so the index path always holds a complete old or new version.
    /// </summary>
    private async Task SaveCoreAsync(PersonalCloudOptions options, CancellationToken cancellationToken)
    {
        var path = ResolveIndexPath(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random Guid suffix keeps concurrent or leftover temporary files apart, which matters
        // because FileMode.CreateNew fails if the file already exists.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(output, _document, JsonOptions, cancellationToken);
            await output.FlushAsync(cancellationToken);
        }
        // The output stream is disposed before the move, so the temporary file is closed when it
        // is renamed.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The index sits at a fixed relative path under the storage root, resolved through the path
    /// service.
    /// </summary>
    private string ResolveIndexPath(PersonalCloudOptions options) =>
        _storagePaths.ResolveChildPath(_storagePaths.ResolveStorageRoot(options), ".phonetopc/sharing/index.json");

    /// <summary>
    /// Finds the library by id ignoring case, rejects an empty path, and requires the mapped path
    /// to exist as a file. The content type is guessed from the extension alone.
    /// </summary>
    private ResolvedSharedFile ResolveFile(PersonalCloudOptions options, string libraryId, string relativePath)
    {
        var library = options.Libraries.FirstOrDefault(value => value.Id.Equals(libraryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Paylasim kutuphanesi bulunamadi.");
        var normalizedPath = NormalizeRelativePath(relativePath);
        if (normalizedPath.Length == 0)
        {
            throw new InvalidOperationException("Paylasilacak dosya yolu gerekli.");
        }
        var path = _storagePaths.ResolveLibraryDirectory(options, library, normalizedPath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Paylasilacak dosya bulunamadi.");
        }
        var info = new FileInfo(path);
        return new ResolvedSharedFile(library, path, info.Name, GuessContentType(info.Extension), info.Length);
    }

    /// <summary>
    /// Ordinal, case-sensitive id match; an unknown id throws KeyNotFoundException.
    /// </summary>
    private FamilyMember FindMember(string memberId) =>
        _document.Members.FirstOrDefault(member => member.Id == memberId)
        ?? throw new KeyNotFoundException("Aile profili bulunamadi.");

    /// <summary>
    /// Ordinal, case-sensitive id match; an unknown id throws KeyNotFoundException.
    /// </summary>
    private FamilyAlbum FindAlbum(string albumId) =>
        _document.Albums.FirstOrDefault(album => album.Id == albumId)
        ?? throw new KeyNotFoundException("Ortak album bulunamadi.");

    /// <summary>
    /// Ordinal, case-sensitive id match; an unknown id throws KeyNotFoundException.
    /// </summary>
    private ShareLink FindShareById(string shareId) =>
        _document.Shares.FirstOrDefault(share => share.Id == shareId)
        ?? throw new KeyNotFoundException("Paylasim baglantisi bulunamadi.");

    /// <summary>
    /// Rejects tokens of the wrong length or with characters outside letters, digits, '-' and '_'
    /// before any hashing. Then it hashes the token and scans every share, comparing the hex hashes
    /// in constant time.
    /// </summary>
    private ShareLink FindActiveShareByToken(string token)
    {
        if (token.Length is < 32 or > 128 || token.Any(character => !char.IsLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new KeyNotFoundException("Paylasim baglantisi bulunamadi.");
        }
        var hash = Sha256Hex(token);
        var share = _document.Shares.FirstOrDefault(value => FixedTimeTextEquals(value.TokenHash, hash))
            ?? throw new KeyNotFoundException("Paylasim baglantisi bulunamadi.");
        // Revoked and expired shares throw the same exception type as unknown tokens; the expiry
        // instant itself already counts as expired.
        if (share.RevokedAtUtc is not null || share.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new KeyNotFoundException("Paylasim baglantisinin suresi doldu veya iptal edildi.");
        }
        return share;
    }

    private static FamilyMemberSummary ToSummary(FamilyMember member) => new(
        member.Id,
        member.Name,
        member.Role,
        member.CanUpload,
        member.CanDelete,
        member.Active,
        member.CreatedAtUtc);

    /// <summary>
    /// The item and access lists are copied into arrays, so the summary does not share the live
    /// lists.
    /// </summary>
    private static FamilyAlbumSummary ToSummary(FamilyAlbum album) => new(
        album.Id,
        album.Name,
        album.Description,
        album.OwnerMemberId,
        album.CreatedAtUtc,
        album.UpdatedAtUtc,
        album.Items.ToArray(),
        album.MemberAccess.ToArray());

    /// <summary>
    /// Exposes only whether a password exists, never the password hash, the salt or the token hash.
    /// </summary>
    private static ShareLinkSummary ToSummary(ShareLink share) => new(
        share.Id,
        share.Name,
        share.TargetType,
        share.AlbumId,
        share.LibraryId,
        share.RelativePath,
        share.CreatedAtUtc,
        share.ExpiresAtUtc,
        share.MaxDownloads,
        share.DownloadCount,
        !string.IsNullOrWhiteSpace(share.PasswordHash),
        share.RevokedAtUtc,
        share.LastDownloadedAtUtc);

    private static PublicShareItem ToPublicFileItem(ResolvedSharedFile file) =>
        new("file", file.FileName, file.ContentType, file.Size);

    /// <summary>
    /// Trims and lowercases before matching, so " Adult " becomes "adult"; callers refuse the
    /// "owner" result themselves.
    /// </summary>
    private static string NormalizeRole(string value) => value.Trim().ToLowerInvariant() switch
    {
        "adult" => "adult",
        "child" => "child",
        "viewer" => "viewer",
        "owner" => "owner",
        _ => throw new InvalidOperationException("Aile profili rolu gecersiz.")
    };

    /// <summary>
    /// Trims and lowercases before matching, so "VIEW" becomes "view"; SetAlbumAccessAsync treats
    /// "none" as removal.
    /// </summary>
    private static string NormalizeAccessLevel(string value) => value.Trim().ToLowerInvariant() switch
    {
        "none" => "none",
        "view" => "view",
        "contribute" => "contribute",
        "manage" => "manage",
        _ => throw new InvalidOperationException("Album erisim seviyesi gecersiz.")
    };

    /// <summary>
    /// Turns backslashes into slashes and trims whitespace and outer slashes, so "\Photos\a.jpg "
    /// becomes "Photos/a.jpg". Segments "." and "..", or any with characters invalid in a file name
    /// on this platform, are rejected; null gives an empty string.
    /// </summary>
    private static string NormalizeRelativePath(string? value)
    {
        var normalized = (value ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(part => part is "." or ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new InvalidOperationException("Paylasim dosya yolu gecersiz.");
        }
        return normalized;
    }

    /// <summary>
    /// Trims, then requires 1 to maxLength characters with no control characters; the label begins
    /// the error message.
    /// </summary>
    private static string CleanText(string? value, int maxLength, string label)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 || normalized.Length > maxLength || normalized.Any(char.IsControl))
        {
            throw new InvalidOperationException(label + " gecersiz.");
        }
        return normalized;
    }

    /// <summary>
    /// Null, empty or whitespace-only input gives null instead of an error; other input gets the
    /// same length and control-character checks as CleanText.
    /// </summary>
    private static string? CleanOptionalText(string? value, int maxLength)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }
        if (normalized.Length > maxLength || normalized.Any(char.IsControl))
        {
            throw new InvalidOperationException("Metin alani gecersiz.");
        }
        return normalized;
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256, 210000 iterations and a 32-byte output, returned as 44 base64
    /// characters. Creation and validation both call this, so changing any parameter makes existing
    /// share passwords stop matching.
    /// </summary>
    private static string HashPassword(string password, string salt)
    {
        var bytes = Rfc2898DeriveBytes.Pbkdf2(
            password,
            Convert.FromBase64String(salt),
            210000,
            HashAlgorithmName.SHA256,
            32);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The key is the UTF-8 bytes of the string, and the 32-byte MAC is encoded as 43 base64url
    /// characters.
    /// </summary>
    private static string Hmac(string key, string value)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Produces 64 lowercase hex characters; hashes are compared as text, so creation and lookup
    /// must both produce lowercase.
    /// </summary>
    private static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Compares the UTF-8 bytes in constant time; the length check only returns early on a
    /// mismatch, where FixedTimeEquals would also return false.
    /// </summary>
    private static bool FixedTimeTextEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        return leftBytes.Length == rightBytes.Length
            && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Standard base64 with '+' and '/' swapped for '-' and '_' and the padding removed, so the
    /// result fits in URLs and passes the token character check.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Expects the extension with its leading dot, as FileInfo.Extension gives it; any unlisted
    /// extension maps to application/octet-stream.
    /// </summary>
    private static string GuessContentType(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        _ => "application/octet-stream"
    };
}
