/*
 * Each call to RenderRegistrationPageAsync fills the template with the origin, an expiry ten
 * minutes ahead and a fresh random challenge and user id. It then stores the page and its expiry
 * under one lock, so the newest render replaces any earlier page. TryGetCurrentPage reads the same
 * pair under that lock and returns the page only while its expiry is still ahead.
 */
namespace PersonalCloud.Server.Services;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

// Renders the short-lived passkey registration page; /companion/webauthn/current serves the last one until it expires.
// The page runs the browser's passkey ceremony with a fresh challenge and shows the new credential for the companion
// app to take over; its content policy lets it make no network calls.
public sealed class PasskeyCompanionService
{
    /// <summary>
    /// The single source of both deadlines: the server stops serving the page after it, and the
    /// page's own script refuses, and caps the passkey timeout, at the same instant.
    /// </summary>
    private static readonly TimeSpan PageLifetime = TimeSpan.FromMinutes(10);
    private readonly Lock gate = new();
    /// <summary>
    /// Null until the first render; currentExpiresAt then holds its default, which is never later
    /// than now, so TryGetCurrentPage returns false before any page exists.
    /// </summary>
    private string? currentHtml;
    private DateTimeOffset currentExpiresAt;

    public Task<(string Html, DateTimeOffset ExpiresAt)> RenderRegistrationPageAsync(string origin, CancellationToken cancellationToken)
    {
        var expiresAt = DateTimeOffset.UtcNow.Add(PageLifetime);
        // Origin and expiry text land in HTML, so they are HTML-encoded. Challenge and user id are
        // JSON-serialized, so they arrive as quoted JavaScript string literals. 32 random bytes
        // give a 43-character challenge and 16 bytes a 22-character id. The milliseconds value is
        // plain digits, so it becomes a JavaScript number.
        var html = PageTemplate
            .Replace("{{origin}}", WebUtility.HtmlEncode(origin))
            .Replace("{{expires}}", WebUtility.HtmlEncode(expiresAt.ToString("u")))
            .Replace("{{challenge}}", JsonSerializer.Serialize(Base64Url(RandomNumberGenerator.GetBytes(32))))
            .Replace("{{userId}}", JsonSerializer.Serialize(Base64Url(RandomNumberGenerator.GetBytes(16))))
            .Replace("{{expiresAtMs}}", expiresAt.ToUnixTimeMilliseconds().ToString());

        // Both fields change together, so a reader never pairs a new page with an old expiry.
        lock (gate)
        {
            currentHtml = html;
            currentExpiresAt = expiresAt;
        }

        return Task.FromResult((html, expiresAt));
    }

    public bool TryGetCurrentPage([NotNullWhen(true)] out string? html)
    {
        lock (gate)
        {
            // The comparison is strict, so at the exact expiry instant the page is already
            // withheld.
            html = currentExpiresAt > DateTimeOffset.UtcNow ? currentHtml : null;
            return html is not null;
        }
    }

    /// <summary>
    /// Base64url without padding. For example, a "+" and a "/" in the standard form become "-" and
    /// "_", and a trailing "=" is dropped. The page's fromB64 and toB64 undo and redo the same
    /// substitution.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The placeholders are filled by RenderRegistrationPageAsync. Algorithms -7 and -257 are the
    /// COSE identifiers for ES256 and RS256. The timeout is whatever remains before expiry, but
    /// never below one second.
    /// </summary>
    private const string PageTemplate = """
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Passkey registration</title>
        <style>body{font-family:sans-serif;max-width:40rem;margin:2rem auto;padding:0 1rem}pre{white-space:pre-wrap;word-break:break-all;background:#f3f3f3;padding:1rem}</style>
        </head>
        <body>
        <h1>Passkey registration</h1>
        <p>Server: <b>{{origin}}</b>. This page expires at {{expires}}.</p>
        <button id="register">Create passkey</button>
        <p id="status"></p>
        <pre id="result" hidden></pre>
        <script>
        const challenge = {{challenge}};
        const userId = {{userId}};
        const expiresAt = {{expiresAtMs}};
        const fromB64 = s => Uint8Array.from(atob(s.replace(/-/g, '+').replace(/_/g, '/')), c => c.charCodeAt(0));
        const toB64 = b => btoa(String.fromCharCode(...new Uint8Array(b))).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
        const status = document.getElementById('status');
        document.getElementById('register').onclick = async () => {
          if (Date.now() > expiresAt) { status.textContent = 'This page has expired. Ask the computer for a new one.'; return; }
          if (!window.PublicKeyCredential) { status.textContent = 'This browser does not support passkeys.'; return; }
          try {
            const credential = await navigator.credentials.create({ publicKey: {
              challenge: fromB64(challenge),
              rp: { name: 'Personal Cloud' },
              user: { id: fromB64(userId), name: 'personal-cloud', displayName: 'Personal Cloud' },
              pubKeyCredParams: [{ type: 'public-key', alg: -7 }, { type: 'public-key', alg: -257 }],
              authenticatorSelection: { residentKey: 'preferred', userVerification: 'preferred' },
              attestation: 'none',
              timeout: Math.max(1000, expiresAt - Date.now())
            } });
            const result = document.getElementById('result');
            result.textContent = JSON.stringify({
              id: credential.id,
              type: credential.type,
              challenge,
              clientDataJSON: toB64(credential.response.clientDataJSON),
              attestationObject: toB64(credential.response.attestationObject)
            }, null, 2);
            result.hidden = false;
            status.textContent = 'Passkey created. Hand the credential below to the companion app.';
          } catch (e) {
            status.textContent = 'Passkey creation failed: ' + e.message;
          }
        };
        </script>
        </body>
        </html>
        """;
}
