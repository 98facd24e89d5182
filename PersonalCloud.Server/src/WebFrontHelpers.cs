using Microsoft.AspNetCore.StaticFiles;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

// The browser front: the pages under wwwroot and the passkey companion page rendered by PasskeyCompanionService.
public partial class Program
{
    /// <summary>
    /// Maps file extensions to MIME types from the provider's built-in table.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider WebFrontContentTypes = new();

    /// <summary>
    /// The companion page may run only its inline style and script. It cannot fetch, post forms or
    /// be framed, and it loads images only from its own origin.
    /// </summary>
    private static readonly (string Name, string Value)[] CompanionPageHeaders =
    [
        ("Content-Security-Policy", "default-src 'none'; base-uri 'none'; object-src 'none'; img-src 'self'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'none'; frame-ancestors 'none'; form-action 'none'"),
        ("X-Content-Type-Options", "nosniff"),
        ("Referrer-Policy", "no-referrer")
    ];

    static bool IsRequestLocal(HttpContext context) => IsLocalNetworkRequest(context.Request);

    static string ResolvePublicBaseUrl(HttpContext context, IConfiguration configuration)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        return !string.IsNullOrWhiteSpace(options.PublicBaseUrl)
            ? options.PublicBaseUrl.TrimEnd('/')
            : $"{context.Request.Scheme}://{context.Request.Host.Value}".TrimEnd('/');
    }

    static IResult RedirectWithoutCache(string url) => new WebFrontResult(context =>
    {
        // No-store is set before the redirect writes, so the browser does not cache where it was
        // sent.
        ApplyNoStoreHeaders(context);
        return Results.Redirect(url).ExecuteAsync(context);
    });

    // The path is relative to the content root, like "wwwroot/embed/index.html".
    static IResult CachedStaticFile(string path, string contentType) => new WebFrontResult(context =>
    {
        // Five minutes of public caching. ContentFileResult removes this header for a missing
        // file, so the 404 is not cached.
        context.Response.Headers.CacheControl = "public, max-age=300";
        return ContentFileResult(context, path, contentType).ExecuteAsync(context);
    });

    static IResult NoCacheStaticFile(string path, string contentType, params (string Name, string Value)[] headers) => new WebFrontResult(context =>
    {
        ApplyNoStoreHeaders(context);
        foreach (var (name, value) in headers)
        {
            // Extra headers are applied after the no-store headers, so one with the same name
            // replaces it.
            context.Response.Headers[name] = value;
        }

        return ContentFileResult(context, path, contentType).ExecuteAsync(context);
    });

    static IResult ServeEmbedStaticResource(string resourcePath) => ServeFolderResource("embed", resourcePath, cached: true);

    static IResult ServeWebAuthnStaticResource(string resourcePath) => ServeFolderResource("webauthn", resourcePath, cached: true);

    static IResult ServeWebAuthnAdminStaticResource(string resourcePath) => ServeFolderResource("webauthn-admin", resourcePath, cached: true);

    // "current" is the page PasskeyCompanionService rendered last, served until it expires.
    static IResult ServeWebAuthnCompanionStaticResource(string resourcePath)
    {
        // The comparison is ordinal, so "Current" is looked up as a file in the folder.
        if (!string.Equals(resourcePath, "current", StringComparison.Ordinal))
        {
            return ServeFolderResource("companion-webauthn", resourcePath, cached: false, CompanionPageHeaders);
        }

        return new WebFrontResult(context =>
        {
            // No current page answers 404 without the no-store or policy headers.
            if (!context.RequestServices.GetRequiredService<PasskeyCompanionService>().TryGetCurrentPage(out var html))
            {
                return Results.NotFound().ExecuteAsync(context);
            }

            ApplyNoStoreHeaders(context);
            foreach (var (name, value) in CompanionPageHeaders)
            {
                context.Response.Headers[name] = value;
            }

            return Results.Content(html, "text/html; charset=utf-8").ExecuteAsync(context);
        });
    }

    // Serves a file under wwwroot/<folder>; a path that climbs out of that folder is not found.
    static IResult ServeFolderResource(string folder, string resourcePath, bool cached, params (string Name, string Value)[] headers)
    {
        // The folder is anchored at a root path only so GetFullPath can collapse ".." segments.
        // Nothing is read from that location.
        var folderRoot = Path.GetFullPath(Path.Combine(Path.DirectorySeparatorChar.ToString(), folder));
        var fullPath = Path.GetFullPath(Path.Combine(folderRoot, resourcePath ?? ""));
        // The trailing separator also rejects sibling folders such as "embedded" and the folder
        // itself when the path is empty.
        if (!fullPath.StartsWith(folderRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return Results.NotFound();
        }

        var relativePath = Path.Combine("wwwroot", folder, Path.GetRelativePath(folderRoot, fullPath));
        if (!WebFrontContentTypes.TryGetContentType(relativePath, out var contentType))
        {
            // Unknown extensions are served as opaque binary.
            contentType = "application/octet-stream";
        }

        return cached ? CachedStaticFile(relativePath, contentType) : NoCacheStaticFile(relativePath, contentType, headers);
    }

    static IResult ContentFileResult(HttpContext context, string path, string contentType)
    {
        var fullPath = Path.Combine(context.RequestServices.GetRequiredService<IWebHostEnvironment>().ContentRootPath, path);
        if (!File.Exists(fullPath))
        {
            context.Response.Headers.Remove("Cache-Control");
            return Results.NotFound();
        }

        // The last write time lets Results.File answer conditional requests with 304.
        return Results.File(fullPath, contentType, lastModified: File.GetLastWriteTimeUtc(fullPath));
    }

    /// <summary>
    /// Wraps a delegate so headers can be set on the response before the inner result writes it.
    /// </summary>
    private sealed class WebFrontResult(Func<HttpContext, Task> execute) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext) => execute(httpContext);
    }
}
