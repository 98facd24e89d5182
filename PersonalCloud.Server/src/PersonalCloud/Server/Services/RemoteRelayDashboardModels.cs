/*
 * Immutable records holding relay dashboard data: a result with relay settings and an array of
 * per-device views, plus a separate cleanup outcome.
 */
namespace PersonalCloud.Server.Services;

public sealed record RemoteRelayDashboardResult(
	bool RelayEnabled,
	string RelayUrl,
	string DeviceId,
	bool CredentialsReady,
	string RelayUsername,
	object? LocalState,
	RemoteRelayDeviceView[] Devices,
	string? Error
);

public sealed record RemoteRelayDeviceView(
	string DeviceId,
	string DeviceName,
	bool TunnelConnected,
	bool IsClaimed,
	DateTimeOffset RegisteredAtUtc,
	DateTimeOffset LastSeenUtc,
	int LibraryCount,
	bool IsCurrentTarget,
	bool IsStale
);

/// <summary>
/// DeviceId defaults to null, so it can be left out when the result is constructed.
/// </summary>
public sealed record RemoteRelayCleanupResult(
	bool Success,
	string? Error,
	string? DeviceId = null
);
