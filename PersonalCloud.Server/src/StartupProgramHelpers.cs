using System.Net.NetworkInformation;
using System.Net.Sockets;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

/// <summary>
/// Start-up and settings helpers that Program.Server calls.
/// </summary>
public partial class Program
{
    /// <summary>
    /// The host's default content root is the working directory. A service started by the service
    /// manager runs from another folder, so the folder of the executable is used when the default
    /// one holds no appsettings.json.
    /// </summary>
    static string ResolveContentRoot(string defaultContentRoot)
    {
        if (File.Exists(Path.Combine(defaultContentRoot, "appsettings.json")))
        {
            return defaultContentRoot;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Finds "--name value" or "--name=value". A name given last with no value yields an empty
    /// value.
    /// </summary>
    static bool TryGetArgumentValue(string[] args, string name, out string value)
    {
        for (var index = 0; index < args.Length; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                value = index + 1 < args.Length ? args[index + 1] : string.Empty;
                return true;
            }

            if (args[index].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                value = args[index][(name.Length + 1)..];
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Console setup of the customer camera for the given mode, run before any service exists.
    /// The code names no mode and no setup step, so every mode is reported as unsupported and the
    /// run ends with a failure exit code.
    /// </summary>
    static async Task<int> RunCustomerCameraSetupAsync(string[] args, string mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            await Console.Error.WriteLineAsync("Usage: --configure <mode>");
            return 2;
        }

        await Console.Error.WriteLineAsync($"Customer camera setup: mode '{mode}' is not supported.");
        return 1;
    }

    static object BuildServerNetworkSummary()
    {
        var addresses = new List<object>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        addresses.Add(new { Interface = nic.Name, Address = unicast.Address.ToString() });
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
        }

        string? lanAddress;
        try
        {
            lanAddress = PhoneToPC.Host.LanAddressSelector.GetBestIPv4Address()?.ToString();
        }
        catch (PlatformNotSupportedException)
        {
            // The selector reads DHCP state, which only Windows reports.
            lanAddress = null;
        }

        return new
        {
            LanAddress = lanAddress,
            Addresses = addresses
        };
    }

    static string? TryGetMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    static LibraryStorageSummary BuildLibraryStorageSummary(
        SyncLibraryOptions library,
        PersonalCloudOptions options,
        StoragePathService storagePathService)
    {
        var usage = GetDirectoryUsage(storagePathService.ResolveLibraryDirectory(options, library, null));
        return new LibraryStorageSummary(
            library.Id,
            string.IsNullOrWhiteSpace(library.Name) ? library.Id : library.Name,
            usage.Bytes,
            usage.FileCount,
            NormalizeExtensions(library.AllowedUploadExtensions));
    }
}
