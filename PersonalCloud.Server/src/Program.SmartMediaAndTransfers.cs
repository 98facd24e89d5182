/*
 * HTTP handlers for opening shared items, querying and scanning the smart-media index, running
 * chunked transfers and listing or restoring file versions. Each handler that takes IConfiguration
 * binds the "PersonalCloud" section into PersonalCloudOptions on every call and falls back to
 * default options when the section is absent. The handlers pass their inputs to the matching
 * service and turn its exceptions into status codes, mostly 404 for missing keys, 400 for invalid
 * operations and 422 for invalid data. A transfer is created, fed chunks at explicit byte offsets
 * and then completed, and it can be paused, resumed or cancelled by id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

public partial class Program
{
    /// <summary>
    /// Serves one item of a public share for both GET and POST: it checks write access on POST,
    /// works out whether the caller has passed the share's password check, then streams the file
    /// the sharing service resolves.
    /// </summary>
    internal static async Task<IResult> OpenSharedItemAsync(
        string token,
        string itemId,
        HttpRequest request,
        IConfiguration configuration,
        SharingService sharing,
        CancellationToken cancellationToken)
    {
        // Only POST goes through the trusted-device guard, so a GET is never refused at this step;
        // the guard's out value is discarded and a refusal returns a bare 403.
        if (HttpMethods.IsPost(request.Method) && TrustedDeviceWriteGuard.ShouldRejectWrite(request, out _))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        // Options are bound again on each request, so configuration changes take effect without a
        // restart; a missing section gives a default PersonalCloudOptions instead of null.
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // GET requests validate with an empty password, so a password-protected share opened by
            // GET needs the unlock that POST /s/{token} issued, or OpenPublicContentAsync rejects it.
            var password = HttpMethods.IsPost(request.Method)
                ? (await request.ReadFormAsync(cancellationToken))["password"].ToString()
                : string.Empty;
            // The || short-circuits, so a caller that already holds share access skips password
            // validation entirely; for example, a GET with no prior unlock falls through to
            // validating an empty password.
            var passwordValid = await PersonalCloud.Server.Endpoints.PublicShareEndpoints.HasShareAccessAsync(request, options, sharing, token, cancellationToken)
                || await sharing.ValidateSharePasswordAsync(options, token, password, cancellationToken);
            // The handler does not decide whether the share needs a password; it only passes
            // passwordValid, and the service decides, signalling failures through the exception
            // types caught below.
            var content = await sharing.OpenPublicContentAsync(options, token, itemId, passwordValid, cancellationToken);
            // With range processing on, a request carrying "Range: bytes=0-1023" gets a 206 with
            // just those bytes; passing null for lastModified and entityTag means no validators
            // are sent with the file.
            return Results.File(content.Path, content.ContentType, content.FileName, lastModified: null, entityTag: null, enableRangeProcessing: true);
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure from the service becomes a 401 with no body.
            return Results.Unauthorized();
        }
        catch (Exception error) when (error is KeyNotFoundException or FileNotFoundException)
        {
            // The exception filter sends both a missing share or item and a missing file on disk
            // to the same 404, with the exception message as the JSON error.
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            // An InvalidOperationException from the share lookup is reported as 410 Gone, and
            // other exception types are not caught here.
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status410Gone);
        }
    }

    /// <summary>
    /// Returns the index snapshot as the service builds it, without reshaping it.
    /// </summary>
    private static async Task<IResult> GetSmartMediaSnapshotAsync(SmartMediaIndexService smartMedia, CancellationToken cancellationToken)
    {
        var snapshot = await smartMedia.GetSnapshotAsync(cancellationToken);
        return Results.Ok(snapshot);
    }

    private static async Task<IResult> SearchSmartMediaAsync(
        string? query,
        string? personId,
        bool? hasLocation,
        int? limit,
        SmartMediaIndexService smartMedia,
        CancellationToken cancellationToken)
    {
        // Omitted parameters take fixed defaults: an empty query string, hasLocation false and a
        // limit of 300, while a missing personId is passed on as null.
        var result = await smartMedia.SearchAsync(query ?? string.Empty, personId, hasLocation ?? false, limit ?? 300, cancellationToken);
        return Results.Ok(result);
    }

    private static IResult StartSmartMediaScan(bool? force, SmartMediaIndexService smartMedia, IHostApplicationLifetime applicationLifetime)
    {
        // The scan runs in the background and the handler does not await it; it is tied to
        // ApplicationStopping rather than the request's token, so it keeps running after the 202
        // is sent and stops only at host shutdown.
        _ = Task.Run(
            () => smartMedia.ScanAsync(force ?? false, applicationLifetime.ApplicationStopping),
            applicationLifetime.ApplicationStopping);
        // The 202 carries "/api/smart-media" as its Location, the route of the snapshot handler
        // above, together with a fixed "starting" status that does not reflect the scan's
        // progress.
        return Results.Accepted("/api/smart-media", new { status = "starting" });
    }

    private static async Task<IResult> RenameSmartPersonAsync(
        string personId,
        RenameSmartPersonRequest request,
        SmartMediaIndexService smartMedia,
        CancellationToken cancellationToken)
    {
        try
        {
            // A person id the index does not know gives 404, and a name the service rejects
            // surfaces as an InvalidOperationException and gives 400.
            var person = await smartMedia.RenamePersonAsync(personId, request.Name, cancellationToken);
            return Results.Ok(person);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> SetSmartPlaceLabelAsync(
        SetSmartPlaceLabelRequest request,
        SmartMediaIndexService smartMedia,
        CancellationToken cancellationToken)
    {
        try
        {
            // The label is addressed by library id plus path, not by an item id, and the updated
            // item is returned.
            var item = await smartMedia.SetPlaceLabelAsync(request.LibraryId, request.Path, request.Label, cancellationToken);
            return Results.Ok(item);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> ListTransfersAsync(
        int? limit,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        // A missing limit defaults to 200 sessions.
        var sessions = await transfers.ListAsync(options, limit ?? 200, cancellationToken);
        return Results.Ok(sessions);
    }

    private static async Task<IResult> CreateTransferAsync(
        CreateTransferRequest requestBody,
        HttpRequest request,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // A request without the client id header passes an empty string, because the
            // StringValues of an absent header converts to "". On success the 201 response points
            // to /api/transfers/{id}.
            var session = await transfers.CreateAsync(options, requestBody, request.Headers["X-PhoneToPC-Client-Id"].ToString(), cancellationToken);
            return Results.Created("/api/transfers/" + session.Id, session);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> AppendTransferChunkAsync(
        string transferId,
        HttpRequest request,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        // The offset header must parse as a long that is zero or more; a missing header, "abc" or
        // "-5" all get a 400 before the service is called.
        if (!long.TryParse(request.Headers["X-PhoneToPC-Offset"].ToString(), out var offset) || offset < 0)
        {
            return Results.BadRequest(new { error = "X-PhoneToPC-Offset başlığı gerekli." });
        }

        // The pattern only matches a declared length, so a body sent without Content-Length (null)
        // passes this check; a declared size one byte over MaximumChunkSize gets a 413 that states
        // the limit in maxBytes.
        if (request.ContentLength is > TransferCenterService.MaximumChunkSize)
        {
            return Results.Json(new { error = "Aktarım parçası çok büyük.", maxBytes = TransferCenterService.MaximumChunkSize }, statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        try
        {
            // The body stream goes to the service as it arrives, together with the offset and the
            // raw SHA-256 header, which is an empty string when the header is absent.
            var session = await transfers.AppendChunkAsync(options, transferId, offset, request.Headers["X-PhoneToPC-Chunk-Sha256"].ToString(), request.Body, cancellationToken);
            return Results.Ok(session);
        }
        catch (TransferOffsetException error)
        {
            // An offset mismatch becomes a 409 whose expectedOffset is the position the service
            // reports, so the client can resend from that byte.
            return Results.Json(new { error = error.Message, expectedOffset = error.ExpectedOffset }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidDataException error)
        {
            // Data the service rejects as invalid gets a 422, kept apart from the 400 used for
            // InvalidOperationException.
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> CompleteTransferAsync(
        string transferId,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // Completion can fail with InvalidDataException as well as the usual exceptions, and
            // that case maps to 422 as in the chunk handler.
            var session = await transfers.CompleteAsync(options, transferId, cancellationToken);
            return Results.Ok(session);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidDataException error)
        {
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> PauseTransferAsync(
        string transferId,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // Pause, resume and cancel follow the same pattern: the service returns the updated
            // session, an unknown id gives 404 and a state the service rejects gives 400.
            var session = await transfers.PauseAsync(options, transferId, cancellationToken);
            return Results.Ok(session);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> ResumeTransferAsync(
        string transferId,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            var session = await transfers.ResumeAsync(options, transferId, cancellationToken);
            return Results.Ok(session);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> CancelTransferAsync(
        string transferId,
        IConfiguration configuration,
        TransferCenterService transfers,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            var session = await transfers.CancelAsync(options, transferId, cancellationToken);
            return Results.Ok(session);
        }
        catch (KeyNotFoundException error)
        {
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> ListFileVersionsAsync(
        string libraryId,
        string path,
        int? limit,
        IConfiguration configuration,
        FileVersionService versions,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // A missing limit defaults to 200 entries.
            var entries = await versions.ListAsync(options, libraryId, path, limit ?? 200, cancellationToken);
            // The projection exposes only the listed fields of each version, so any other members
            // of the version record are left out of the JSON.
            return Results.Ok(entries.Select(version => new
            {
                version.Id,
                version.LibraryId,
                version.RelativePath,
                version.FileName,
                version.Size,
                version.Sha256,
                version.CreatedAtUtc,
                version.Reason
            }));
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }

    private static async Task<IResult> RestoreFileVersionAsync(
        string versionId,
        IConfiguration configuration,
        FileVersionService versions,
        CancellationToken cancellationToken)
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        try
        {
            // The response reports the version that was restored and, when the service archived
            // the file it replaced, that archive's id; archivedCurrentVersionId is null when
            // ArchivedCurrentVersion is null.
            var result = await versions.RestoreAsync(options, versionId, cancellationToken);
            return Results.Ok(new
            {
                restoredVersion = new
                {
                    result.RestoredVersion.Id,
                    result.RestoredVersion.LibraryId,
                    result.RestoredVersion.RelativePath,
                    result.RestoredVersion.FileName,
                    result.RestoredVersion.Size,
                    result.RestoredVersion.Sha256,
                    result.RestoredVersion.CreatedAtUtc,
                    result.RestoredVersion.Reason
                },
                archivedCurrentVersionId = result.ArchivedCurrentVersion?.Id,
                restoredAtUtc = result.RestoredAtUtc
            });
        }
        catch (KeyNotFoundException error)
        {
            // An unknown version id gives 404, and a restore the service refuses gives 400.
            return Results.NotFound(new { error = error.Message });
        }
        catch (InvalidOperationException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
    }
}
