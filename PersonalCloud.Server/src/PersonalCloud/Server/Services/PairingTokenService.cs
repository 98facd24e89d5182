using QRCoder;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Represents one short-lived pairing ticket that a client can redeem once.
/// </summary>
public sealed record PairingTicket(string Token, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// The ticket as a screen shows it: the local pairing payload as text and as a PNG QR code.
    /// </summary>
    public PairingTicketDetails ToDetails(HttpRequest request)
    {
        var configuration = request.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
        var payload = PairingQrBuilder.BuildLocalPairingPayload(request.HttpContext, configuration, Token, ExpiresAtUtc);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(8);
        return new PairingTicketDetails(Token, ExpiresAtUtc.UtcDateTime, Convert.ToBase64String(png), payload);
    }
}

public sealed record PairingTicketDetails(string Token, DateTime ExpiresAtUtc, string QrCodePngBase64, string ManualPayload);

/// <summary>
/// Issues and validates short-lived pairing tickets used by the mobile pairing handshake.
/// </summary>
public sealed class PairingTokenService
{
    /// <summary>
    /// Issued tickets stop validating once this much time has passed, e.g. a ticket issued at
    /// 10:00:00 is rejected from 10:02:00 on, since expiry uses &lt;=.
    /// </summary>
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan BearerTokenLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Keyed by the SHA-256 hex of the raw token, so the raw token is held only by the caller that
    /// received it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _tickets =
        new(StringComparer.Ordinal);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string DeviceId, DateTimeOffset ExpiresAtUtc)> _bearerTokens =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates one new pairing ticket and invalidates any previously issued ticket.
    /// </summary>
    /// <returns>The issued pairing ticket.</returns>
    public PairingTicket Issue(TimeSpan? lifetime = null)
    {
        RemoveExpired();
        // Clearing after the sweep leaves at most one live ticket, so issuing a new code always
        // voids the previous one even if it has not expired.
        _tickets.Clear();

        // 32 random bytes give 43 URL-safe characters once the single '=' pad is trimmed.
        var rawToken = Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var expiresAtUtc = DateTimeOffset.UtcNow.Add(lifetime ?? TicketLifetime);
        _tickets[HashToken(rawToken)] = expiresAtUtc;
        return new PairingTicket(rawToken, expiresAtUtc);
    }

    /// <summary>
    /// Checks whether one pairing token is currently valid.
    /// </summary>
    /// <param name="token">The raw pairing token provided by the client.</param>
    /// <param name="expiresAtUtc">The token expiry timestamp when the token is valid.</param>
    /// <returns><see langword="true"/> when the token is currently valid; otherwise <see langword="false"/>.</returns>
    public bool IsValid(string token, out DateTimeOffset expiresAtUtc)
    {
        expiresAtUtc = default;
        if (string.IsNullOrWhiteSpace(token) || !_tickets.TryGetValue(HashToken(token), out var storedExpiresAtUtc))
        {
            return false;
        }

        // A ticket whose expiry equals the current instant already counts as expired; the stale
        // entry is dropped here so lookups do not keep finding it.
        if (storedExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            _tickets.TryRemove(HashToken(token), out _);
            return false;
        }

        expiresAtUtc = storedExpiresAtUtc;
        return true;
    }

    /// <summary>
    /// Consumes one previously issued pairing token.
    /// </summary>
    /// <param name="token">The raw pairing token provided by the client.</param>
    /// <returns><see langword="true"/> when the token was consumed; otherwise <see langword="false"/>.</returns>
    public bool TryConsume(string token)
    {
        // Only the caller whose TryRemove succeeds gets true, so two concurrent redemptions of one
        // token cannot both succeed.
        return IsValid(token, out _) && _tickets.TryRemove(HashToken(token), out _);
    }

    /// <summary>
    /// Issues a bearer token for a device that claimed a ticket; like tickets, only its hash is
    /// kept.
    /// </summary>
    public string CreateToken(string deviceId, TimeSpan? lifetime)
    {
        var rawToken = Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _bearerTokens[HashToken(rawToken)] = (deviceId, DateTimeOffset.UtcNow.Add(lifetime ?? BearerTokenLifetime));
        return rawToken;
    }

    /// <summary>
    /// Expiry of a bearer token issued by <see cref="CreateToken"/>, or null if unknown.
    /// </summary>
    public DateTimeOffset? GetTokenExpiration(string token)
    {
        return _bearerTokens.TryGetValue(HashToken(token), out var entry) ? entry.ExpiresAtUtc : null;
    }

    /// <summary>
    /// The device that the request's "Authorization: Bearer" token was issued to, or null when it
    /// sends none, or one that is unknown or expired.
    /// </summary>
    public string? GetBearerDeviceId(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && _bearerTokens.TryGetValue(HashToken(authorization["Bearer ".Length..].Trim()), out var entry)
               && entry.ExpiresAtUtc > DateTimeOffset.UtcNow
            ? entry.DeviceId
            : null;
    }

    /// <summary>
    /// Removes expired pairing tickets from the in-memory cache.
    /// </summary>
    private void RemoveExpired()
    {
        var now = DateTimeOffset.UtcNow;
        // Enumerating a ConcurrentDictionary while removing from it does not throw; entries added
        // during the loop may or may not be seen.
        foreach (var (hash, expiresAtUtc) in _tickets)
        {
            if (expiresAtUtc <= now)
            {
                _tickets.TryRemove(hash, out _);
            }
        }
    }

    /// <summary>
    /// Computes a stable cache key for one raw pairing token.
    /// </summary>
    /// <param name="token">The raw pairing token.</param>
    /// <returns>The uppercase hexadecimal SHA-256 digest.</returns>
    private static string HashToken(string token)
    {
        // Hex output is uppercase and ordinal comparison is used, so the same raw token always
        // maps to the same key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
    }

    /// <summary>
    /// Encodes bytes using URL-safe Base64 without padding characters.
    /// </summary>
    /// <param name="bytes">The bytes to encode.</param>
    /// <returns>The URL-safe Base64 text.</returns>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
