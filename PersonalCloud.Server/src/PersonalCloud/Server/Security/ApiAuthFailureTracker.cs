/*
 * Counts failed API-key attempts for each client address in memory and locks a client out once its
 * count reaches the configured limit. IsLockedOut only reads that state, RecordFailure adds to it,
 * and RecordSuccess deletes the client's entry, which clears both its count and any lock. The
 * concurrent dictionary is shared by every caller of one instance and is not persisted, so counts
 * and locks are gone when the process restarts.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Security;

public sealed class ApiAuthFailureTracker
{
    private readonly ConcurrentDictionary<string, AuthFailureState> _failures = new();
    /// <summary>
    /// Clients whose remote address is not known all share the key "unknown", so their failures add
    /// up together.
    /// </summary>
    public static string BuildClientKey(HttpContext context)
    {
        return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Null or whitespace on either side is a rejection. FixedTimeEquals compares the UTF-8 bytes
    /// without stopping at the first mismatch, so response time does not show how much of the key
    /// matched.
    /// </summary>
    public static bool IsValidApiKey(string? expectedApiKey, string? providedApiKey)
    {
        if (string.IsNullOrWhiteSpace(expectedApiKey) || string.IsNullOrWhiteSpace(providedApiKey))
        {
            return false;
        }

        var expectedBytes = Encoding.UTF8.GetBytes(expectedApiKey);
        var providedBytes = Encoding.UTF8.GetBytes(providedApiKey);

        return CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }

    /// <summary>
    /// A lock whose time has passed reports false but stays in the dictionary. retryAfter is the
    /// time left: locked 5 minutes after a failure and checked 3 minutes later gives 2 minutes.
    /// </summary>
    public bool IsLockedOut(string clientKey, PersonalCloudOptions options, out TimeSpan retryAfter)
    {
        retryAfter = TimeSpan.Zero;
        if (!_failures.TryGetValue(clientKey, out var state))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        if (state.LockedUntilUtc is null || state.LockedUntilUtc <= now)
        {
            return false;
        }

        retryAfter = state.LockedUntilUtc.Value - now;
        return true;
    }

    public void RecordFailure(string clientKey, PersonalCloudOptions options)
    {
        var now = DateTimeOffset.UtcNow;
        // Limits and lockout minutes below 1 are raised to 1. A first failure only adds an entry
        // with count 1 and no lock; the limit is checked only when an entry already exists.
        var failureLimit = Math.Max(1, options.AuthFailureLimit);
        var lockout = TimeSpan.FromMinutes(Math.Max(1, options.AuthLockoutMinutes));

        _failures.AddOrUpdate(
            clientKey,
            _ => new AuthFailureState(1, now, null),
            (_, current) =>
            {
                // A gap of more than 10 minutes since the last failure restarts the count at 1.
                // With a limit of 5, a fifth failure within that window locks until now plus the
                // lockout, and each later failure moves the lock end further out.
                var count = current.LastFailureUtc < now.AddMinutes(-10) ? 1 : current.FailureCount + 1;
                var lockedUntil = count >= failureLimit ? now.Add(lockout) : current.LockedUntilUtc;
                return new AuthFailureState(count, now, lockedUntil);
            });
    }

    public void RecordSuccess(string clientKey)
    {
        _failures.TryRemove(clientKey, out _);
    }

    /// <summary>
    /// A fresh immutable state is built on every update rather than changing the current one, so
    /// AddOrUpdate can safely run its update delegate again if another thread wins.
    /// </summary>
    private sealed record AuthFailureState(int FailureCount, DateTimeOffset LastFailureUtc, DateTimeOffset? LockedUntilUtc);
}
