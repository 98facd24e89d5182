namespace PersonalCloud.Server.Services;

/// <summary>
/// How a phone reaches this server: mode ("lan" or "reverse-gateway"), base URL, transport and
/// the time the gateway stops being valid (null: no stated end).
/// </summary>
public sealed record MobileGateway(string Mode, string BaseUrl, string Transport, DateTimeOffset? ExpiresAtUtc);

/// <summary>One file waiting for a phone, with the URL it is fetched from through the gateway.</summary>
public sealed record MobileBridgeOffer(
    string CommandId,
    string DeviceId,
    string FileName,
    string ContentType,
    long Size,
    string? Sha256,
    string ContentUrl,
    DateTimeOffset ExpiresAtUtc);

public sealed record MobileBridgeOffers(
    string ServerId,
    string ServerName,
    MobileGateway Gateway,
    IReadOnlyList<MobileBridgeOffer> Offers);

public sealed partial class MobileBridgeService
{
    /// <summary>
    /// Offers every push-to-phone command that is still pending, each fetched from the gateway's
    /// content route and valid for the given lifetime.
    /// </summary>
    public async Task<MobileBridgeOffers> CreateOffersAsync(
        MobileGateway gateway,
        TransferDeviceIdentity identity,
        TimeSpan lifetime,
        CancellationToken cancellationToken)
    {
        var options = new PersonalCloud.Server.Options.PersonalCloudOptions { StorageRoot = _storagePaths.StorageRoot };
        var expiresAt = DateTimeOffset.UtcNow.Add(lifetime);
        var baseUrl = gateway.BaseUrl.TrimEnd('/');
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedCoreAsync(options, cancellationToken);
            var offers = _document.Commands
                .Where(command => command.Type == "push-to-phone" && command.Status == "pending")
                .OrderBy(command => command.CreatedAtUtc)
                .Select(command => new MobileBridgeOffer(
                    command.Id,
                    command.DeviceId,
                    command.FileName,
                    command.ContentType,
                    command.Size,
                    command.Sha256,
                    $"{baseUrl}/api/mobile-bridge/commands/{Uri.EscapeDataString(command.Id)}/content",
                    expiresAt))
                .ToArray();
            return new MobileBridgeOffers(identity.DeviceId, identity.DeviceName, gateway, offers);
        }
        finally
        {
            _gate.Release();
        }
    }
}
