using Microsoft.AspNetCore.Http;

namespace PersonalCloud.Server.Security;

/// <summary>
/// Refuses a write that a browser sent from another site: Sec-Fetch-Site, then Origin, then Referer
/// must name this server. A missing header is let through, as non-browser clients send none.
/// </summary>
public static class TrustedDeviceWriteGuard
{
    public static bool ShouldRejectWrite(HttpRequest request, out string reason)
    {
        reason = "";
        // "none" is what browsers send for user-typed navigations. Non-browser clients send no header
        // at all, and both are allowed.
        var fetchSite = request.Headers["Sec-Fetch-Site"].ToString();
        if (!string.IsNullOrWhiteSpace(fetchSite) &&
            !string.Equals(fetchSite, "same-origin", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(fetchSite, "none", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Sec-Fetch-Site deger " + fetchSite;
            return true;
        }

        var expectedOrigin = request.Scheme + "://" + request.Host.Value;
        var origin = request.Headers.Origin.ToString();
        if (!string.IsNullOrWhiteSpace(origin) &&
            !string.Equals(origin.TrimEnd('/'), expectedOrigin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            reason = "Origin " + origin + ", beklenen ham origin " + expectedOrigin;
            return true;
        }

        var referer = request.Headers.Referer.ToString();
        // Referer is only consulted when Origin is absent. Its scheme and authority are compared the
        // same way as Origin.
        if (string.IsNullOrWhiteSpace(origin) && !string.IsNullOrWhiteSpace(referer))
        {
            if (!Uri.TryCreate(referer, UriKind.Absolute, out var uri))
            {
                reason = "Referer gecersiz";
                return true;
            }

            var refererOrigin = uri.Scheme + "://" + uri.Authority;
            if (!string.Equals(refererOrigin.TrimEnd('/'), expectedOrigin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                reason = "Referer origin " + refererOrigin + ", beklenen ham origin " + expectedOrigin;
                return true;
            }
        }

        return false;
    }
}
