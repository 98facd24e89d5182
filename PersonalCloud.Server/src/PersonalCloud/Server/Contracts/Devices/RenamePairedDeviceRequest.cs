/*
 * Immutable request body carrying one device name string and nothing else.
 */
namespace PersonalCloud.Server.Contracts.Devices;

public sealed record RenamePairedDeviceRequest(
    string DeviceName);
