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
        var fetchSite = request.Headers["Sec-Fetch-Site"].ToString();
        if (!string.IsNullOrWhiteSpace(fetchSite) &&
            !string.Equals(fetchSite, "same-origin", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(fetchSite, "none", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Sec-Fetch-Site deger " + fetchSite;
            return true;
        }

        var expectedOrigin = (request.Scheme + "://" + request.Host.Value).TrimEnd('/');
        var origin = request.Headers.Origin.ToString();
        if (!string.IsNullOrWhiteSpace(origin))
        {
            if (!string.Equals(origin.TrimEnd('/'), expectedOrigin, StringComparison.OrdinalIgnoreCase))
            {
                reason = "Origin " + origin + ", beklenen " + expectedOrigin;
                return true;
            }

            return false;
        }

        var referer = request.Headers.Referer.ToString();
        if (!string.IsNullOrWhiteSpace(referer) &&
            (!Uri.TryCreate(referer, UriKind.Absolute, out var uri) ||
             !string.Equals(uri.GetLeftPart(UriPartial.Authority), expectedOrigin, StringComparison.OrdinalIgnoreCase)))
        {
            reason = "Referer " + referer + ", beklenen " + expectedOrigin;
            return true;
        }

        return false;
    }
}
