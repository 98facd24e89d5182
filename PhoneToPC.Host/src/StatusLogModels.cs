/*
 * Simple records carrying host status text and mapped drive state.
 */
namespace PhoneToPC.Host;

public sealed record HostStatus(string State, string Label, string Detail);

public sealed record ExplorerDriveInfo(string Drive, string Target, bool Mounted);
