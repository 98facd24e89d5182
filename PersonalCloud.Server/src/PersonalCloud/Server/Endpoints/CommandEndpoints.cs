/*
 * Registers the HTTP API that paired phones and the computer call, on a route group the caller
 * supplies. It covers three areas: phone command transfer (chunked or single-body uploads,
 * completion, content download, cancel), companion traffic (notifications, clipboard, replies,
 * events, claims), and family members, albums and share links. Each handler reads the
 * PersonalCloud configuration section on every request. It passes those options with route, query
 * and body values to MobileBridgeService, DeviceCompanionService or SharingService, and maps the
 * service's exceptions to status codes, mostly KeyNotFoundException to 404 and
 * InvalidOperationException to 400, while other exception types propagate. Routes under commands,
 * device and companion require the device role, and family, albums and shares require the computer
 * role.
 */
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server.Endpoints;

/// <summary>
/// Static holder for the extension method; it keeps no state of its own between requests.
/// </summary>
public static class CommandEndpoints
{
    /// <summary>
    /// An extension on a group builder, so the caller decides the route prefix and any shared
    /// conventions. Handlers are only registered here and run later, once per request; the same
    /// builder is returned for chaining.
    /// </summary>
    public static RouteGroupBuilder MapCommandEndpoints(this RouteGroupBuilder api)
    {
        // Upload for a pulled file in two modes, chosen by the query string: chunked mode when any
        // of offset, totalSize or sha256 is present, and otherwise a single-body mode whose size
        // and hash come from headers. The chain after the handler adds a validation filter typed
        // on the three chunk parameters and declares a raw octet-stream body. It also turns off
        // the request timeout so a long upload is not cut off, and requires the device role.
        api.MapPost("/commands/{commandId}/pull-chunk", async (
                string commandId,
                long? offset,
                long? totalSize,
                string? sha256,
                HttpRequest request,
                IConfiguration configuration,
                MobileBridgeService bridge,
                CancellationToken cancellationToken) =>
            {
                // Bound again on each request rather than cached, so reloaded configuration
                // applies to the next call. Get returns null when the section is absent, and
                // default options are used then.
                var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>()
                              ?? new PersonalCloudOptions();

                // Presence of any single chunk parameter commits the request to chunked mode, so a
                // partly specified chunk never falls through to the header-based path.
                if (offset is not null || totalSize is not null || !string.IsNullOrWhiteSpace(sha256))
                {
                    // All three must come together, and a blank sha256 counts as missing. For
                    // example, offset=0 and totalSize=1048576 without sha256 are answered 400
                    // instead of being treated as a single-body upload.
                    if (offset is null || totalSize is null || string.IsNullOrWhiteSpace(sha256))
                        return Results.BadRequest(
                            new { error = "Parcali yukleme icin offset, totalSize ve sha256 birlikte gerekli." });

                    try
                    {
                        // offset and totalSize are known to be non-null past the check above, so
                        // .Value cannot throw; the request body stream is passed straight to the
                        // bridge.
                        var chunk = await bridge.AppendPullChunkAsync(
                            options,
                            commandId,
                            offset.Value,
                            totalSize.Value,
                            sha256,
                            request.Body,
                            cancellationToken);
                        return Results.Ok(chunk);
                    }
                    catch (KeyNotFoundException ex)
                    {
                        // An unknown command id becomes 404 with the exception message.
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                    {
                        // The exception filter answers InvalidOperationException and
                        // InvalidDataException with 400; any other exception type is not caught
                        // here.
                        return Results.BadRequest(new { error = ex.Message });
                    }
                }

                // In single-body mode a missing header yields an empty string, which TryParse
                // rejects. The size header is therefore mandatory and must be a whole number that
                // fits in a long.
                if (!long.TryParse(
                        request.Headers["X-PhoneToPC-File-Size"].ToString(),
                        out var fileSize))
                    return Results.BadRequest(
                        new { error = "X-PhoneToPC-File-Size basligi gerekli." });

                try
                {
                    // Unlike the size, the hash header is not checked here: when it is absent, an
                    // empty string is passed on and the bridge decides.
                    var legacyFile = await bridge.UploadPulledFileAsync(
                        options,
                        commandId,
                        fileSize,
                        request.Headers["X-PhoneToPC-File-Sha256"].ToString(),
                        request.Body,
                        cancellationToken);
                    return Results.Ok(legacyFile);
                }
                catch (KeyNotFoundException ex)
                {
                    return Results.NotFound(new { error = ex.Message });
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .AddEndpointFilter<RequestValidationFilter<long?, long?, string?>>()
            .Accepts<Stream>("application/octet-stream")
            .DisableRequestTimeout()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("MobileUploadPulledFileChunk");

        // Reports the outcome of a command, with the JSON body bound to MobileCommandCompletion
        // and validated by the filter typed on it. The bridge's result is returned, unknown ids
        // give 404 and InvalidOperationException gives 400.
        api.MapPost("/commands/{commandId}/complete",
                async (string commandId, MobileCommandCompletion request,
                    IConfiguration configuration, MobileBridgeService bridge,
                    CancellationToken cancellationToken) =>
                {
                    // Same per-request options read; target-typed new() builds defaults when the
                    // section is missing.
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await bridge.CompleteAsync(
                            options, commandId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<MobileCommandCompletion>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("MobileCompleteCommand");

        // Sends a command's file to the device; this route has no validation filter.
        // enableRangeProcessing lets a client ask for byte ranges, so a download can resume or
        // seek instead of starting over.
        api.MapGet("/commands/{commandId}/content",
                async (string commandId,
                    IConfiguration configuration, MobileBridgeService bridge,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        // The third argument is a fixed true. The returned content supplies the
                        // file path, MIME type and download name used below.
                        var content = await bridge.OpenCommandContentAsync(
                            options, commandId, true, cancellationToken);
                        return Results.File(
                            content.Path, content.ContentType, content.FileName,
                            enableRangeProcessing: true);
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (FileNotFoundException ex)
                    {
                        // A file missing from disk is reported as 404, the same as an unknown
                        // command, not as 400.
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("MobileCommandContent");

        // Cancels a command, with the validation filter typed on the string command id. Only
        // KeyNotFoundException is mapped (404), so any other failure from the bridge propagates.
        api.MapPost("/commands/{commandId}/cancel",
                async (string commandId,
                    IConfiguration configuration, MobileBridgeService bridge,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await bridge.CancelAsync(
                            options, commandId, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("MobileCancelCommand");

        // Lists notifications for one device. limit defaults to 200 when omitted and is passed on
        // without a range check here, and no exception is caught.
        api.MapGet("/device/{deviceId}/notifications",
                async (string deviceId, int? limit,
                    IConfiguration configuration, DeviceCompanionService companion,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    var rows = await companion.ListNotificationsAsync(
                        options, deviceId, limit ?? 200, cancellationToken);
                    return TypedResults.Ok(rows);
                })
            .AddEndpointFilter<RequestValidationFilter<string>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("ListDeviceNotifications");

        // Clipboard history with a default limit of 50. Unlike the notification list, it takes no
        // device id from the route and has no validation filter.
        api.MapGet("/device/clipboard/latest",
                async (int? limit, IConfiguration configuration,
                    DeviceCompanionService companion,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    var entries = await companion.ListClipboardAsync(
                        options, limit ?? 50, cancellationToken);
                    return TypedResults.Ok(entries);
                })
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("ListMobileClipboardHistory");

        // Queues clipboard content for the routed device from a CompanionClipboardRequest body.
        // Only InvalidOperationException is mapped (400), so this route has no 404 answer.
        api.MapPost("/device/{deviceId}/clipboard",
                async (string deviceId, CompanionClipboardRequest request,
                    IConfiguration configuration, DeviceCompanionService companion,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await companion.QueueClipboardAsync(
                            options, deviceId, request, cancellationToken));
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string, CompanionClipboardRequest>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("QueueDeviceClipboard");

        // deviceId is an optional query value, separate from the notification id in the route;
        // both go to QueueReplyAsync together with the reply body.
        api.MapPost("/device/notifications/{notificationId}/reply",
                async (string notificationId, string? deviceId, CompanionReplyRequest request,
                    IConfiguration configuration, DeviceCompanionService companion,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await companion.QueueReplyAsync(
                            options, notificationId, deviceId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string, CompanionReplyRequest>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("ReplyDeviceNotification");

        // Accepts a batch of companion events. Once IngestAsync completes, the response is a fixed
        // {ok = true} that carries nothing from the service.
        api.MapPost("/companion/events",
                async (CompanionEventBatch request, IConfiguration configuration,
                    DeviceCompanionService companion, CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        await companion.IngestAsync(options, request, cancellationToken);
                        return Results.Ok(new { ok = true });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<CompanionEventBatch>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("IngestCompanionEvents");

        // Claims pending companion commands for the caller described by CompanionClaimRequest and
        // returns the claimed set as the service produces it.
        api.MapPost("/companion/commands/claim",
                async (CompanionClaimRequest request, IConfiguration configuration,
                    DeviceCompanionService companion, CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        var commands = await companion.ClaimAsync(
                            options, request, cancellationToken);
                        return Results.Ok(commands);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<CompanionClaimRequest>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("ClaimCompanionCommands");

        // Completes a companion command; only an unknown id is mapped (404), and other failures
        // propagate.
        api.MapPost("/companion/commands/{commandId}/complete",
                async (string commandId, CompanionCompleteRequest request,
                    IConfiguration configuration, DeviceCompanionService companion,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await companion.CompleteAsync(
                            options, commandId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string, CompanionCompleteRequest>>()
            .RequireAuthorization(policy => policy.RequireRole(PairingStateService.DeviceRole))
            .WithName("CompleteCompanionCommand");
        // From here on, routes manage family sharing and require the computer role instead of the
        // device role. This list route catches nothing.
        api.MapGet("/family",
                async (IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    var members = await sharing.ListMembersAsync(
                        options, cancellationToken);
                    return TypedResults.Ok(members);
                })
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("ListFamilyMembers");

        // Creates a family member; a rejection from the service becomes 400.
        api.MapPost("/family",
                async (CreateFamilyMemberRequest request,
                    IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.CreateMemberAsync(
                            options, request, cancellationToken));
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<CreateFamilyMemberRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("CreateFamilyMember");

        // PATCH changes an existing member: an unknown member id gives 404, and changes the
        // service rejects give 400.
        api.MapPatch("/family/{memberId}",
                async (string memberId, UpdateFamilyMemberRequest request,
                    IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.UpdateMemberAsync(
                            options, memberId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter
                <string, UpdateFamilyMemberRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("UpdateFamilyMember");

        // Lists albums; like the other list routes it has no filter and catches nothing.
        api.MapGet("/albums",
                async (IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    var albums = await sharing.ListAlbumsAsync(
                        options, cancellationToken);
                    return TypedResults.Ok(albums);
                })
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("ListFamilyAlbums");

        // KeyNotFoundException is grouped with InvalidOperationException here and answered with
        // 400 rather than 404; the route has no id of its own.
        api.MapPost("/albums",
                async (CreateFamilyAlbumRequest request,
                    IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.CreateAlbumAsync(
                            options, request, cancellationToken));
                    }
                    catch (Exception ex) when (ex is
                        InvalidOperationException
                        or KeyNotFoundException)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<CreateFamilyAlbumRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("CreateFamilyAlbum");

        // Adds an item to an album. An unknown album id gives 404, while FileNotFoundException is
        // grouped with InvalidOperationException as 400.
        api.MapPost("/albums/{albumId}/items",
                async (string albumId, AddFamilyAlbumItemRequest request,
                    IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.AddAlbumItemAsync(
                            options, albumId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (Exception ex) when (ex is
                        InvalidOperationException or FileNotFoundException)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string, AddFamilyAlbumItemRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("AddFamilyAlbumItem");

        // Sets album access from a SetFamilyAlbumAccessRequest body: 404 for an unknown album, 400
        // for settings the service rejects.
        api.MapPatch("/albums/{albumId}/access",
                async (string albumId, SetFamilyAlbumAccessRequest request,
                    IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.SetAlbumAccessAsync(
                            options, albumId, request, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<string, SetFamilyAlbumAccessRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("SetFamilyAlbumAccess");

        // Lists existing share links with no filter and no exception mapping.
        api.MapGet("/shares",
                async (IConfiguration configuration, SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    var shares = await sharing.ListSharesAsync(
                        options, cancellationToken);
                    return TypedResults.Ok(shares);
                })
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("ListShareLinks");

        // Creates a share link and returns the stored share along with a public URL built here
        // from the token the service returns. InvalidOperationException, FileNotFoundException and
        // KeyNotFoundException from the service all become 400.
        api.MapPost("/shares",
                async (CreateShareLinkRequest request, HttpContext httpContext,
                    IConfiguration configuration,
                    Microsoft.Extensions.Options.IOptionsMonitor<RemoteRelayOptions> relayOptionsMonitor,
                    SharingService sharing,
                    CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        var result = await sharing.CreateShareAsync(
                            options, request, cancellationToken);
                        // CurrentValue is read on each request, so relay settings changed through
                        // the options monitor apply to the next link without a restart.
                        var relayOptions = relayOptionsMonitor.CurrentValue;
                        // The relay form is used only when the relay is enabled and both its URL
                        // and device id are non-blank; otherwise the link points at this server,
                        // using the request's scheme and host. Example: RelayUrl "R//" with
                        // DeviceId "a b" gives base "R/s/a%20b", because TrimEnd removes every
                        // trailing slash and the id is escaped.
                        var baseUrl = relayOptions.Enabled &&
                            !string.IsNullOrWhiteSpace(relayOptions.RelayUrl) &&
                            !string.IsNullOrWhiteSpace(relayOptions.DeviceId)
                            ? $"{relayOptions.RelayUrl.TrimEnd('/')}/s/" +
                              Uri.EscapeDataString(relayOptions.DeviceId)
                            : $"{httpContext.Request.Scheme}://" +
                              $"{httpContext.Request.Host}/s";
                        // The token is escaped with EscapeDataString before it is appended after a
                        // slash, so reserved characters in it stay inside one path segment.
                        return Results.Ok(new
                        {
                            share = result.Share,
                            url = $"{baseUrl}/{Uri.EscapeDataString(result.Token)}"
                        });
                    }
                    catch (Exception ex) when (ex is
                        InvalidOperationException
                        or FileNotFoundException or KeyNotFoundException)
                    {
                        return Results.BadRequest(new { error = ex.Message });
                    }
                })
            .AddEndpointFilter<RequestValidationFilter<CreateShareLinkRequest>>()
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("CreateShareLink");

        // Revokes a share by id; an unknown id gives 404 and nothing else is caught.
        api.MapDelete("/shares/{shareId}",
                async (string shareId, IConfiguration configuration,
                    SharingService sharing, CancellationToken cancellationToken) =>
                {
                    var options = configuration.GetSection("PersonalCloud")
                                      .Get<PersonalCloudOptions>() ?? new();
                    try
                    {
                        return Results.Ok(await sharing.RevokeShareAsync(
                            options, shareId, cancellationToken));
                    }
                    catch (KeyNotFoundException ex)
                    {
                        return Results.NotFound(new { error = ex.Message });
                    }
                })
            .RequireAuthorization(policy =>
                policy.RequireRole(PairingStateService.ComputerRole))
            .WithName("RevokeShareLink");

        // Returns the same group so registration calls can be chained.
        return api;
    }
}
