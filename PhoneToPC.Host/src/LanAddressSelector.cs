/*
 * Finds one IPv4 address for the phone to reach this host, or null if none qualifies.
 * GetBestIPv4Address walks every adapter and drops those failing IsUsableInterface. It then keeps
 * each unicast address that passes IsUsableAddress and pairs it with a Score and the adapter's
 * speed. All helpers are stateless, so the scan can run at any time.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhoneToPC.Host;

/// <summary>
/// Selects the local IPv4 address most likely to be the phone's LAN route.
/// Virtual/WSL adapters are rejected before ordering usable adapters by active
/// gateway, adapter type, addressing origin, and link speed.
/// </summary>
internal static class LanAddressSelector
{
    public static IPAddress? GetBestIPv4Address()
    {
        // Holds one entry per surviving unicast address, so a single adapter may contribute
        // several; the list may end up empty.
        List<AddressCandidate> candidates = [];

        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!IsUsableInterface(nic))
                continue;

            IPInterfaceProperties properties;
            try
            {
                // Reading properties can throw for an adapter that vanishes or misbehaves
                // mid-scan; skipping it keeps the other adapters in the running.
                properties = nic.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                continue;
            }

            bool hasDefaultGateway = properties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork
                && IsUsableAddress(gateway.Address));

            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                if (!IsUsableAddress(address))
                    continue;

                candidates.Add(new AddressCandidate(
                    address,
                    Score(nic, properties, address, hasDefaultGateway),
                    nic.Speed));
            }
        }

        // Highest score wins, with link speed breaking ties; an empty candidate list yields null.
        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Speed)
            .Select(candidate => candidate.Address)
            .FirstOrDefault();
    }

    private static bool IsUsableInterface(NetworkInterface networkInterface)
    {
        if (networkInterface.OperationalStatus != OperationalStatus.Up
            || networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel)
        {
            return false;
        }

        // Joining Name and Description lets a marker found in either one reject the adapter,
        // case-insensitively.
        string identity = $"{networkInterface.Name} {networkInterface.Description}";
        return !VirtualAdapterMarkers.Any(marker =>
            identity.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsUsableAddress(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork
        && !IPAddress.IsLoopback(address)
        && !address.Equals(IPAddress.Any)
        && !address.Equals(IPAddress.None)
        && address.GetAddressBytes() is [var first, var second, ..]
        && first < 224
        && !(first == 169 && second == 254);

    private static int Score(
        NetworkInterface networkInterface,
        IPInterfaceProperties properties,
        IPAddress address,
        bool hasDefaultGateway)
    {
        int score = hasDefaultGateway ? 100 : 0;
        score += networkInterface.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => 40,
            NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.GigabitEthernet => 30,
            _ => 0,
        };
        score += IsPrivateAddress(address) ? 20 : 0;

        try
        {
            // If IPv4 properties can't be read, the address just forgoes the 5-point bonus.
            score += properties.GetIPv4Properties()?.IsDhcpEnabled == true ? 5 : 0;
        }
        catch (NetworkInformationException)
        {
        }

        return score;
    }

    /// <summary>
    /// Matches the three RFC 1918 private ranges: 10/8, 172.16/12 and 192.168/16.
    /// </summary>
    private static bool IsPrivateAddress(IPAddress address) =>
        address.GetAddressBytes() is [10, _, _, _]
            or [172, >= 16 and <= 31, _, _]
            or [192, 168, _, _];

    private static readonly string[] VirtualAdapterMarkers =
    [
        "loopback", "npcap", "virtual", "vmware", "hyper-v",
        "vethernet", "wsl", "docker", "bluetooth", "tailscale",
    ];

    /// <summary>
    /// Speed is kept apart from Score so it only breaks ties.
    /// </summary>
    private sealed record AddressCandidate(IPAddress Address, int Score, long Speed);
}
