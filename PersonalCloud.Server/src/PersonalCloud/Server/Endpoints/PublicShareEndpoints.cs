/*
 * Serves the public pages for share links at /s/{token}, registered without any authorization
 * requirement. GET renders the share, or sends its files when ?download=1 is given and the view is
 * unlocked; POST checks a submitted password, sets an access cookie and renders the page again.
 * Both handlers get a PublicShareView from SharingService and build the HTML here, passing
 * share-supplied text through encoding helpers. A password unlock is remembered in a per-share
 * cookie that POST sets and HasShareAccessAsync checks on later GETs. Unknown tokens and missing
 * files produce a static 404 page rather than a JSON error.
 */
using System.IO.Compression;
using System.Net;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server.Endpoints;

public static class PublicShareEndpoints
{
    /// <summary>
    /// Registers on the root route builder rather than a group, so the routes sit at /s/... with no
    /// API prefix; the builder is returned for chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapPublicShareEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/s/{token}", async (
                string token,
                HttpRequest request,
                IConfiguration configuration,
                SharingService sharing,
                CancellationToken cancellationToken) =>
            {
                var options = configuration.GetSection("PersonalCloud")
                                  .Get<PersonalCloudOptions>() ?? new();
                try
                {
                    // GetPublicShareAsync runs twice on this path: once inside HasShareAccessAsync
                    // to learn the share id, then again with the resulting unlocked flag to get
                    // the view that is rendered.
                    var unlocked = await HasShareAccessAsync(
                        request, options, sharing, token, cancellationToken);
                    var view = await sharing.GetPublicShareAsync(
                        options, token, unlocked, cancellationToken);
                    // The download runs only when the query value is exactly "1" and the service
                    // reports the view as unlocked. In every other case the page is rendered, even
                    // if a download was asked for.
                    if (request.Query["download"] == "1" && view.Unlocked)
                        return await DownloadAsync(
                            token, view, request, configuration, sharing, cancellationToken);
                    // PublicToken takes the token again from the raw request path, and that value
                    // is what the item links are built from.
                    return Results.Content(
                        Html(view, PublicToken(request, token)),
                        "text/html; charset=utf-8");
                }
                catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException)
                {
                    // KeyNotFoundException and FileNotFoundException both become the static 404
                    // page; other exceptions propagate.
                    return Results.Content(
                        NotFound(), "text/html; charset=utf-8", null, StatusCodes.Status404NotFound);
                }
            })
            .WithName("OpenPublicShareRoot");

        // Password form submission. TrustedDeviceWriteGuard can refuse the write with 403 before
        // the form is read, and its out value is discarded.
        app.MapPost("/s/{token}", async (
                string token,
                HttpRequest request,
                IConfiguration configuration,
                SharingService sharing,
                CancellationToken cancellationToken) =>
            {
                if (TrustedDeviceWriteGuard.ShouldRejectWrite(request, out _))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                var options = configuration.GetSection("PersonalCloud")
                                  .Get<PersonalCloudOptions>() ?? new();
                try
                {
                    // A form body is expected; a missing password field gives an empty string,
                    // which goes to validation unchanged.
                    var form = await request.ReadFormAsync(cancellationToken);
                    var password = form["password"].ToString();
                    var valid = await sharing.ValidateSharePasswordAsync(
                        options, token, password, cancellationToken);
                    // The view is fetched with the validation result as its unlocked flag, so a
                    // wrong password yields the locked view and the form is shown again.
                    var view = await sharing.GetPublicShareAsync(
                        options, token, valid, cancellationToken);
                    // The cookie is set only after a correct password on a password-protected
                    // share. HttpOnly keeps it from page scripts and Secure follows the request's
                    // own HTTPS state. SameSite Strict withholds it on cross-site navigation, Path
                    // /s confines it to share routes, and MaxAge lets it lapse after 12 hours.
                    if (valid && view.PasswordProtected)
                        request.HttpContext.Response.Cookies.Append(
                            AccessCookieName(view.Id),
                            sharing.IssueShareAccess(options, view.Id),
                            new CookieOptions
                            {
                                HttpOnly = true,
                                Secure = request.IsHttps,
                                SameSite = SameSiteMode.Strict,
                                Path = "/s",
                                MaxAge = TimeSpan.FromHours(12)
                            });
                    // The submitted password goes back into the form only when it was valid, and
                    // the error text only when it was not. A wrong password answers 401 and a
                    // correct one answers 200.
                    return Results.Content(
                        Html(view, PublicToken(request, token),
                            valid ? password : null,
                            valid
                                ? null
                                : "Parola dogru degil."),
                        "text/html; charset=utf-8", null,
                        valid
                            ? StatusCodes.Status200OK
                            : StatusCodes.Status401Unauthorized);
                }
                catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException)
                {
                    return Results.Content(
                        NotFound(), "text/html; charset=utf-8", null, StatusCodes.Status404NotFound);
                }
            })
            .WithName("OpenPasswordProtectedPublicShare");

        return app;
    }

    /// <summary>
    /// One cookie per share, named after the share id rather than the token, so HasShareAccessAsync
    /// can find it once it has learned the id.
    /// </summary>
    private static string AccessCookieName(string shareId) => "phonetopc_share_" + shareId;

    /// <summary>
    /// True when the request carries the unlock that POST /s/{token} issued for this share's password.
    /// </summary>
    internal static async Task<bool> HasShareAccessAsync(
        HttpRequest request,
        PersonalCloudOptions options,
        SharingService sharing,
        string token,
        CancellationToken cancellationToken)
    {
        // Fetched with unlocked set to false, only to read the share id and whether a password
        // applies.
        var view = await sharing.GetPublicShareAsync(options, token, false, cancellationToken);
        // A share without a password always gives false here. For a protected share, the cookie
        // value, which is null when absent, is checked by ValidateShareAccess against the share
        // id.
        return view.PasswordProtected &&
               sharing.ValidateShareAccess(options, view.Id, request.Cookies[AccessCookieName(view.Id)]);
    }

    /// <summary>
    /// The page's download link: a single item goes through the shared item handler, several items
    /// come as one ZIP, each counted as a download.
    /// </summary>
    private static async Task<IResult> DownloadAsync(
        string token,
        PublicShareView view,
        HttpRequest request,
        IConfiguration configuration,
        SharingService sharing,
        CancellationToken cancellationToken)
    {
        // A single item skips the ZIP and is handed by its id to Program.OpenSharedItemAsync.
        if (view.Items.Length == 1)
            return await global::Program.OpenSharedItemAsync(
                token, view.Items[0].Id, request, configuration, sharing, cancellationToken);
        // The limit check counts every item in the batch. With MaxDownloads 10 and DownloadCount
        // 8, two items total 10 and pass, while three total 11 and are answered 410 Gone. A share
        // with no MaxDownloads is not limited here.
        if (view.MaxDownloads is { } maxDownloads && view.DownloadCount + view.Items.Length > maxDownloads)
            return Results.Json(new { error = "Paylasim indirme limitine ulasti." }, statusCode: StatusCodes.Status410Gone);

        var options = configuration.GetSection("PersonalCloud")
                          .Get<PersonalCloudOptions>() ?? new();
        // Every item is opened before the archive is created, so a missing item returns 404 before
        // any temporary file exists.
        var contents = new List<SharedContent>();
        try
        {
            foreach (var item in view.Items)
                contents.Add(await sharing.OpenPublicContentAsync(
                    options, token, item.Id, view.Unlocked, cancellationToken));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException)
        {
            return Results.NotFound(new { error = ex.Message });
        }

        // Built in a temporary file that is removed when the response closes it.
        var zipFile = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
            FileShare.None, 81920, FileOptions.DeleteOnClose);
        // leaveOpen keeps the file stream usable after the archive is disposed. Disposal at the
        // end of this block writes the ZIP central directory, so the stream can only be sent after
        // it.
        using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Each entry is named by its content's FileName. With zero items the loop adds nothing
            // and an empty archive is sent.
            foreach (var content in contents)
                zip.CreateEntryFromFile(content.Path, content.FileName);
        }

        // Rewinds to the start so the response sends the whole archive rather than nothing from
        // the end.
        zipFile.Position = 0;
        return Results.File(zipFile, "application/zip", view.Name + ".zip");
    }

    /// <summary>
    /// Takes the segment right after the first "/s/" in the path, matched case-insensitively and
    /// stopping at the next slash, then unescapes it; without the marker, the route token is
    /// unescaped instead. Example: "/s/ab%2Bc/x" gives the fragment "ab%2Bc/x", then "ab%2Bc", then
    /// "ab+c".
    /// </summary>
    private static string PublicToken(HttpRequest request, string fallback)
    {
        var marker = "/s/";
        var path = request.Path.Value ?? string.Empty;
        var start = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        var fragment = start < 0 ? null : path[(start + marker.Length)..];
        var raw = fragment?.Split('/', 2)[0] ?? fallback;
        return Uri.UnescapeDataString(raw);
    }

    private static string Html(
        PublicShareView view,
        string publicToken,
        string? password = null,
        string? error = null)
    {
        // The title goes through Text, so it is sanitized, capped at 500 characters and
        // HTML-encoded, with a placeholder when nothing is left.
        var title = Text(view.Name, 500);
        // Locked branch: a protected share that is not unlocked gets only the password form, with
        // no item list, preview or download link.
        if (view.PasswordProtected && !view.Unlocked)
        {
            // The password is put in the value attribute only when it is non-blank, and it is
            // always HTML-encoded, so a quote in it cannot close the attribute.
            var passwordValue = string.IsNullOrWhiteSpace(password)
                ? string.Empty
                : $" value=\"{WebUtility.HtmlEncode(password)}\"";
            var errorHtml = string.IsNullOrWhiteSpace(error)
                ? string.Empty
                : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
            // In $$ raw strings, interpolation needs double braces, so single braces stay literal.
            // The form has no action, so it posts back to the current URL, which is POST
            // /s/{token}.
            return $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <title>{{title}}</title>
  {{Styles()}}
</head>
<body>
  <main class="locked">
    <div class="panel">
      <p class="eyebrow">PhoneToPC güvenli bağlantı</p>
      <h1>{{title}}</h1>
      <p>Dosya gönderenin ilettiği parola ile paylaşım açılır.</p>
      <form method="post">
        <input id="password" name="password" type="password" required autofocus{{passwordValue}} autocomplete="off">
        {{errorHtml}}
        <button type="submit">Aç</button>
      </form>
    </div>
  </main>
</body>
</html>
""";
        }

        // The preview maximum in whole seconds, rounded up and never below 1; for example, 90.2 s
        // becomes 91.
        var maxSeconds = Math.Max(
            1,
            (int)Math.Ceiling(PublicPreviewPolicy.MaximumDuration.TotalSeconds));
        // State for the page script is written into a script element of type application/json. The
        // flag comes from BoolJson and the numbers are integers, so the object stays valid JSON.
        // The script reads it with JSON.parse and falls back to 120 seconds when the maximum is
        // missing or zero. It then wraps fetch so requests to another origin, or URLs carrying
        // credentials, throw, and thumbnail requests first wait for the storage check.
        var previewPolicyScript =
            $$"""
  <script id="phonePcShareState" type="application/json">{"temporaryPreviewDisabled":{{BoolJson(view.TemporaryPreviewDisabled)}},"previewMaximumSeconds":{{maxSeconds}},"remainingSeconds":{{RemainingPreviewSeconds(view)}}}</script>
  <script>
// PhoneToPC intentionally does not cache or offline-store a share viewer. A
// bare link must fetch the current share/expiry from the service every time.
// A narrow, available, image-only browser-storage check removes thumbnail URLs
// from session-owned restored tabs to prevent hovering into another tab's share.
const state = JSON.parse(document.getElementById("phonePcShareState")?.textContent || "{}");
const MAX_PREVIEW_MS = (Number(state.previewMaximumSeconds) || 120) * 1000;
const LEGACY_SCOPED_HASH = /^#(?:fp)?s1-[^#\/\\]+-[^#\/\\]+$/;
const remainingAtLoad = Math.max(0, Number(state.remainingSeconds) || 0);

function sameViewerUrl(attribute) {
  try {
    const url = new URL(attribute, location.href);
    return url.origin === location.origin && !url.username && !url.password;
  } catch {
    return false;
  }
}

function stripSameOriginPreviewSources() {
  document.querySelectorAll("[srcset]").forEach((node) => {
    if (!sameViewerUrl(node.getAttribute("srcset"))) return;
    node.setAttribute("data-phonepc-original-srcset", node.getAttribute("srcset"));
    node.removeAttribute("srcset");
  });
  document.querySelectorAll("src,href,poster").forEach((node) => {
    const name =
      node.hasAttribute("src") ? "src"
        : (node.hasAttribute("href") ? "href" : "poster");
    const value = node.getAttribute(name);
    if (!sameViewerUrl(value)) return;
    node.setAttribute("data-phonepc-original-" + name, value);
    node.removeAttribute(name);
  });
}

function removeLegacyScopedHash() {
  if (!LEGACY_SCOPED_HASH.test(location.hash)) return;
  try { history.replaceState(null, document.title, location.pathname + location.search); }
  catch { location.hash = ""; }
}

async function stopSessionOwnerPreview() {
  if (typeof navigator.storage?.persisted !== "function") return false;
  try {
    if ((await navigator.storage.persisted()) === true) return false;
  } catch {
    return false;
  }
  stripSameOriginPreviewSources();
  return true;
}

async function initializePreviewSecurity() {
  setTimeout(
    () => stripSameOriginPreviewSources(),
    MAX_PREVIEW_MS + Math.max(1500, remainingAtLoad * 1000 + 500));
  removeLegacyScopedHash();
  const unsafe = await stopSessionOwnerPreview();
  return { unsafe };
}

const securityStatus = initializePreviewSecurity();
if (typeof fetch === "function") {
  const originalFetch = fetch.bind(globalThis);
  globalThis.fetch = async (input, init = {}) => {
    const url = new URL(input instanceof Request ? input.url : String(input), location.href);
    const thumbnail = url.pathname.includes("/thumb/");
    const origin = url.origin === location.origin;
    const credentialUrl = Boolean(url.username || url.password);
    if (!origin || credentialUrl) throw new TypeError("Bu paylasim sayfasinda dis ag istegi yasaktir.");
    if (!thumbnail) return originalFetch(input, init);

    // Session storage must be positively checked before a thumbnail request
    // can include Origin from the API, proving a server frame policy section.
    const status = await securityStatus;
    if (status.unsafe) throw new Error("Onizleme guvenlik denetimi tamamlanmadi.");
    let response;
    try {
      response = await originalFetch(input, init);
    } catch {
      throw new Error("Onizleme guvenlik denetimi asamadi.");
    }
    if (!response || response.type === "opaque" || response.type === "opaqueredirect" || response.headers.get("origin") !== location.origin) {
      throw new Error("Onizleme baslicida guvenlik kimligi yok.");
    }
    return response;
  };
}
  </script>
""";

        // Page for an unlocked or unprotected share: a header with name, expiry and download link,
        // the item list, and the preview panel. The expiry span carries Unix seconds in data-epoch
        // next to the formatted time.
        return $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <meta name="referrer" content="no-referrer" />
  <title>{{title}}</title>
  {{Styles()}}
  {{previewPolicyScript}}
</head>
<body>
  <header>
    <div>
      <p class="eyebrow">Güvenli paylaşım</p>
      <h1>{{Enc(view.Name)}}</h1>
      <p>Son geçerlilik: <span id="previewExpirySummary" data-epoch="{{view.ExpiresAtUtc.ToUnixTimeSeconds()}}">{{view.ExpiresAtUtc:yyyy-MM-dd HH:mm}} UTC</span></p>
      <div class="actions">
        <span class="notice" id="previewSessionNotice">Önizleme bu tarayıcı sekmesinde geçici olarak açıktır.</span>
      </div>
    </div>
    <a class="download" href="?download=1">İndir</a>
  </header>
  <main>
    <aside class="card">
      <h2>Öğeler</h2>
      <ul class="items">{{ItemsHtml(view.Items, publicToken)}}</ul>
    </aside>
    <section class="card preview">
      <strong>Önizleme</strong>
      {{PreviewHtml(view)}}
    </section>
  </main>
</body>
</html>
""";
    }

    /// <summary>
    /// Each link is the escaped token and the escaped item id joined by a slash, then HTML-encoded.
    /// The href is relative: from a page at /s/tok it resolves to /s/tok/id, because the last path
    /// segment is replaced. Labels go through Text with a 900-character cap.
    /// </summary>
    private static string ItemsHtml(IEnumerable<PublicShareItem> items, string publicToken)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var item in items)
        {
            builder.Append("<li><a href=\"");
            builder.Append(Enc(Uri.EscapeDataString(publicToken) + "/" + Uri.EscapeDataString(item.Id)));
            builder.Append("\">");
            builder.Append(Text(item.FileName, 900));
            builder.Append("</a></li>");
        }

        // When there are no items the builder stays empty, and a single placeholder entry is
        // returned instead.
        return builder.Length == 0 ? "<li>Öğe bulunamadı.</li>" : builder.ToString();
    }

    /// <summary>
    /// Every preview goes through the locked markup, so no file content is embedded in the page.
    /// </summary>
    private static string PreviewHtml(PublicShareView? view) =>
        LockedPreviewHtml(view);

    private static string LockedPreviewHtml(PublicShareView? view)
    {
        // When previews are turned off for the share, a visible notice is rendered; otherwise a
        // different notice is rendered with the hidden attribute set.
        if (view?.TemporaryPreviewDisabled == true)
        {
            return """
  <div class="locked">
    <strong>Önizleme kapatılmıştır</strong>
    <span>Dosyayı yalnızca alıcı cihazdaki makbuz ekranı üzerinden indirebilirsiniz.</span>
  </div>
""";
        }

        return """
  <div class="locked" id="privateViewerLocked" hidden>
    <strong>Yerel önizleme kapalı</strong>
    <span>Bu Android, PC, Chrome veya Edge sürümü https önizlemesi için en güvenli mevcut içerik yalıtımını kanıtlamıyor.</span>
  </div>
""";
    }

    /// <summary>
    /// Static page used by both routes' 404 handling; it includes nothing from the request or the
    /// share.
    /// </summary>
    private static string NotFound() => """
<!doctype html>
<html lang="tr"><head>
<meta charset="utf-8" />
<meta name="viewport" content="width=device-width, initial-scale=1" />
<title>Paylaşım bulunamadı</title>
<style>body{margin:0;min-height:100vh;display:grid;place-items:center;padding:24px;font-family:system-ui,-apple-system,Segoe UI,sans-serif;background:#eef3fb;color:#102033}.panel{width:min(560px,100%);padding:32px;border:1px solid #dde6f2;border-radius:22px;background:#fff;box-shadow:0 18px 45px #1020331f;text-align:center}.eyebrow{margin:0 0 8px;color:#5b7392;font-weight:800;text-transform:uppercase}h1{margin:0;font-size:clamp(28px,8vw,48px);line-height:1.04;letter-spacing:-.03em}p{margin:18px 0 0;line-height:1.55}a{display:inline-block;margin-top:24px;color:white;background:#1667e8;border-radius:999px;padding:12px 22px;text-decoration:none;font-weight:900}</style>
</head><body><main class="panel"><p class="eyebrow">Bağlantı bularamadı</p><h1>Bu bağlantı yok</h1><p>Yanlış yazılmış, güncelliğini yitirmiş ya da iptal edilmiş olabilir. Yöneticinizden yeni bir bağlantı alın.</p><a href="javascript:history.back()">Geri dön</a></main></body></html>
""";

    /// <summary>
    /// Shared CSS whose light and dark palettes are custom properties, switched by
    /// prefers-color-scheme.
    /// </summary>
    private static string Styles() => """
  <style>
    :root { color-scheme: light dark; --bg1:#eef3fb; --bg2:#cad9f0; --panel:#ffffffea; --border:#d7e2f2; --muted:#5b6f88; --text:#102033; --primary:#1668e8; --primary2:#71a8ff; --shadow:#10203318; }
    @media (prefers-color-scheme: dark) { :root { --bg1:#07111f; --bg2:#142643; --panel:#0f1e33ef; --border:#27415f; --muted:#9baac0; --text:#e8f0fc; --primary:#6eb5ff; --primary2:#4888f8; --shadow:#000c1f70; } }
    *{box-sizing:border-box}body{margin:0;font-family:system-ui,-apple-system,Segoe UI,sans-serif;background:radial-gradient(circle at 18% 16%,#ffffff88 0%,transparent 30%),radial-gradient(circle at 84% 8%,#7fb2ff33 0%,transparent 34%),linear-gradient(160deg,var(--bg1),var(--bg2));color:var(--text)}
    main:not(.locked){max-width:1120px;margin:0 auto;padding:28px;display:grid;grid-template-columns:minmax(280px,0.8fr) minmax(0,1.2fr);gap:20px}
    header{max-width:1120px;margin:32px auto 0;padding:24px 28px;border:1px solid var(--border);border-radius:24px;background:var(--panel);backdrop-filter:blur(18px);display:flex;justify-content:space-between;gap:18px;align-items:flex-start;box-shadow:0 16px 36px var(--shadow)}
    .eyebrow{margin:0 0 10px;color:var(--primary);font-size:12px;font-weight:800;text-transform:uppercase;letter-spacing:.08em}.actions{display:flex;flex-wrap:wrap;gap:8px;margin-top:14px}.notice{display:inline-block;padding:6px 10px;border-radius:999px;background:color-mix(in srgb,var(--primary) 16%,transparent);color:var(--primary);font-size:12px;font-weight:900}h1{margin:0 0 12px;font-size:clamp(32px,6vw,64px);line-height:1;letter-spacing:-0.04em}p{margin:0 0 8px;color:var(--muted)}.download,button{display:inline-flex;align-items:center;justify-content:center;background:var(--primary);color:white;text-decoration:none;padding:12px 22px;border:none;border-radius:999px;font-weight:900;box-shadow:0 16px 32px #1668e833;cursor:pointer}.download:hover,button:hover{background:color-mix(in srgb,var(--primary) 84%,white)}.card{padding:22px 24px;border:1px solid var(--border);border-radius:22px;background:var(--panel);backdrop-filter:blur(16px);box-shadow:0 14px 32px var(--shadow)}
    h2{margin:0 0 14px}.items{list-style:none;padding:0;margin:0;display:grid;gap:10px}.items a{display:flex;align-items:center;min-height:44px;padding:10px 14px;border:1px solid var(--border);border-radius:14px;text-decoration:none;color:var(--text);background:color-mix(in srgb,var(--primary) 6%,transparent);font-weight:600}.items a:hover{background:color-mix(in srgb,var(--primary) 14%,transparent);border-color:color-mix(in srgb,var(--primary) 32%,transparent)}.preview{min-height:560px;display:grid;place-items:center;text-align:center;color:var(--muted)}.preview img,.preview video{display:block;max-width:100%;max-height:68vh;margin:auto;border-radius:16px;border:1px solid var(--border);box-shadow:0 10px 24px var(--shadow)}.preview audio,.preview pre,.preview iframe{width:100%;border-radius:16px;border:1px solid var(--border);background:color-mix(in srgb,var(--panel) 72%,transparent)}.preview iframe{min-height:62vh}.preview .document{display:block;width:100%;height:62vh;border-radius:16px;border:1px solid var(--border);background:color-mix(in srgb,var(--primary) 8%,transparent);color:var(--text);font-size:16px;font-weight:800}.preview .document:disabled{opacity:.75;cursor:not-allowed}.preview pre{margin:0;max-height:65vh;overflow:auto;text-align:start;padding:16px;white-space:pre-wrap;word-break:break-word;font:12px/1.5 ui-monospace,Consolas,monospace}
    .locked{max-width:1120px;margin:32px auto 0;padding:0 28px 28px}.panel{padding:34px 30px;border:1px solid var(--border);border-radius:24px;background:var(--panel);backdrop-filter:blur(18px);box-shadow:0 16px 36px var(--shadow);text-align:center}.panel p{max-width:560px;margin-inline:auto}.panel form{display:grid;gap:16px;margin:22px auto 0;max-width:520px}.panel input{width:100%;padding:14px 18px;border:1px solid var(--border);border-radius:16px;background:color-mix(in srgb,var(--panel) 84%,transparent);color:var(--text);font:inherit}.error{color:#c83145;font-weight:800}
    @media(max-width:860px){header,.locked{display:grid}main:not(.locked){grid-template-columns:1fr}.preview{min-height:360px}.preview iframe{min-height:48vh}.preview .document{height:48vh}}
  </style>
""";
    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string Enc(string? value) =>
        WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// JSON needs lowercase literals, while bool.ToString yields "True" or "False".
    /// </summary>
    private static string BoolJson(bool value) => value ? "true" : "false";

    /// <summary>
    /// Seconds until expiry, capped at the preview maximum and floored at 0, and 0 outright when
    /// previews are disabled. Example: an expiry 500 s away with a 120 s maximum gives 120, and a
    /// past expiry gives 0. Clamp works on doubles here, and the cast to int truncates.
    /// </summary>
    private static int RemainingPreviewSeconds(PublicShareView view)
    {
        if (view.TemporaryPreviewDisabled)
            return 0;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return (int)Math.Clamp(
            view.ExpiresAtUtc.ToUnixTimeSeconds() - now,
            0,
            Math.Max(
                0,
                PublicPreviewPolicy.MaximumDuration.TotalSeconds));
    }

    /// <summary>
    /// Sanitizes with MobileReceiptStore.SanitizeDisplayText at the given cap and then HTML-encodes
    /// the result. A null or empty result is replaced by a fixed placeholder constant.
    /// </summary>
    private static string Text(string? value, int maximumLength)
    {
        var safe = MobileReceiptStore.SanitizeDisplayText(value, maximumLength);
        return string.IsNullOrEmpty(safe) ? "Gönderilmeyen kısım" : Enc(safe);
    }
}
