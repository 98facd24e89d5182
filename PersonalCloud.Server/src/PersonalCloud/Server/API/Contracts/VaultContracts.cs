/*
 * Request records for vault setup, unlock, recovery and password change; every field is nullable,
 * so a deserialized request may have any field absent.
 */
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server.API.Contracts;

public sealed record VaultSetupRequest(string? Password, IReadOnlyList<VaultRecoveryAnswer>? Recovery);
public sealed record VaultUnlockRequest(string? Password);
public sealed record VaultRecoveryRequest(IReadOnlyList<VaultRecoveryAnswer>? Answers);
public sealed record VaultPasswordChangeRequest(string? NewPassword);
