/*
 * Immutable records carrying vault state, recovery question and answer entries, password-wrapped
 * key parts and stored item metadata, compared by value rather than reference.
 */
using System;
using System.Collections.Generic;

namespace PersonalCloud.Server.Services;

public sealed record VaultStatus(bool Configured, bool Locked, IReadOnlyList<string> RecoveryQuestions);
public sealed record VaultRecoveryAnswer(int Index, string Question, string Answer);
public sealed record VaultRecoveryQuestion(int Index, string Prompt);
public sealed record VaultWrappedKey(string Nonce, string Cipher, string Tag);
/// <summary>
/// Nests a VaultWrappedKey beside its salt string.
/// </summary>
public sealed record VaultPasswordWrapper(string Salt, VaultWrappedKey Wrapper);

public sealed record VaultItem(string Id, string Name, string ContentType, long Size, DateTimeOffset AddedAtUtc);
