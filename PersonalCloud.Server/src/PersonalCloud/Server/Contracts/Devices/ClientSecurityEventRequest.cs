/*
 * Immutable request body pairing an event type string with a free-text detail string.
 */
namespace PersonalCloud.Server.Contracts.Devices;

public sealed record ClientSecurityEventRequest(
    string EventType,
    string Detail);
