namespace PersonalCloud.Server.Services;

using PersonalCloud.Server.Options;

// This server as a transfer peer: the server id of the sync settings and the configured device name.
public sealed record TransferDeviceIdentity(string DeviceId, string DeviceName)
{
    public static TransferDeviceIdentity FromConfiguration(IConfiguration configuration)
    {
        var settings = configuration.GetSection(SyncLibraryOptions.SectionName).Get<SyncLibraryOptions>() ?? new SyncLibraryOptions();
        var options = configuration.GetSection(PersonalCloudOptions.SectionName).Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        return new TransferDeviceIdentity(settings.ServerId ?? "personal-cloud", options.DeviceName);
    }
}
