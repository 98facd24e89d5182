using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PersonalCloud.Server.Options;

namespace PersonalCloud.Server.Security;

/// <summary>
/// Decides whether a request comes from this machine or a private LAN.
/// </summary>
public static class LocalNetworkPolicy
{
    /// <summary>
    /// True for loopback, RFC 1918, link-local and IPv6 unique-local senders. A connection with no
    /// remote address (in-process test host, named pipe) did not come over a network, so it counts
    /// as local.
    /// </summary>
    public static bool IsLocalRequest(HttpRequest request)
    {
        var address = request.HttpContext.Connection.RemoteIpAddress;
        return address is null || IsLocalAddress(address);
    }

    /// <summary>
    /// Whether the request may write through the API under the configured AccessMode: "loopback"
    /// allows this machine only, "lan" (the default) this machine and the private LAN, "public"
    /// any sender that holds the key.
    /// </summary>
    public static bool IsLocalAdminRequest(HttpRequest request)
    {
        var options = request.HttpContext.RequestServices.GetRequiredService<IConfiguration>()
            .GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        var address = request.HttpContext.Connection.RemoteIpAddress;
        return AdminAccessPolicy.Normalize(options.AccessMode) switch
        {
            "public" => true,
            "loopback" => address is null || IPAddress.IsLoopback(address),
            _ => IsLocalRequest(request),
        };
    }

    public static bool IsLocalAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // fc00::/7 unique-local and fe80::/10 link-local.
            return (address.GetAddressBytes()[0] & 0xFE) == 0xFC || address.IsIPv6LinkLocal;
        }

        return address.GetAddressBytes() is [10, _, _, _]
            or [172, >= 16 and <= 31, _, _]
            or [192, 168, _, _]
            or [169, 254, _, _];
    }
}

/// <summary>
/// CORS origin check for the "local-device" policy: only pages served from this machine or the
/// private LAN may call the API from a browser.
/// </summary>
public static class LocalCorsPolicy
{
    public static bool IsAllowed(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.IsLoopback || IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && LocalNetworkPolicy.IsLocalAddress(address);
    }
}

/// <summary>
/// Canonical form of the PersonalCloud:AccessMode setting.
/// </summary>
public static class AdminAccessPolicy
{
    public static string Normalize(string? accessMode)
    {
        return accessMode?.Trim().ToLowerInvariant() switch
        {
            "loopback" or "localhost" => "loopback",
            "public" => "public",
            _ => "lan",
        };
    }
}
