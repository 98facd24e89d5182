/*
 * Both message records carry a RequestId and hold bodies as Base64 strings, so arbitrary bytes
 * travel as text.
 */
using System.Collections.Generic;

namespace PersonalCloud.Server.Services;

/// <summary>内网 Server ↔ 公网 Relay 的隧道协议。</summary>
public sealed record RelayTunnelRequest(
    string RequestId,
    string Method,
    string PathAndQuery,
    Dictionary<string, string> Headers,
    string BodyBase64);

/// <summary>
/// Error may be null, and Headers is null when the caller leaves it out.
/// </summary>
public sealed record RelayTunnelResponse(
    string RequestId,
    int StatusCode,
    string ContentType,
    string BodyBase64,
    string? Error,
    Dictionary<string, string>? Headers = null);
