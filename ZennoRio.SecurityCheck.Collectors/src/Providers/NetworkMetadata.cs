using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>The machine's usable adapters and the local network configuration (Windows only).</summary>
public static class NetworkMetadata
{
    /// <summary>
    /// Up physical Ethernet or Wi-Fi adapters that hold exactly one IPv4 address, a private one.
    /// </summary>
    public static NetworkAdapter[] Adapters()
    {
        var physical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var query = new ManagementObjectSearcher("SELECT GUID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
        using (var rows = query.Get())
            foreach (var row in rows) using (row) if (row["GUID"] is string id) physical.Add(id);
        var result = new List<NetworkAdapter>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            var type = n.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => "ETHERNET",
                NetworkInterfaceType.Wireless80211 => "WIFI",
                _ => null
            };
            if (type is null || n.OperationalStatus != OperationalStatus.Up || !physical.Contains(n.Id)) continue;
            var properties = n.GetIPProperties();
            var addresses = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (addresses.Length != 1 || !NetworkScope.Private(addresses[0].Address)) continue;
            var gateway = properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any));
            result.Add(new(n.Id, n.Name, addresses[0].Address.ToString(), addresses[0].PrefixLength, properties.GetIPv4Properties().Index, type, gateway?.ToString() ?? ""));
        }
        return [.. result];
    }

    /// <summary>The network.configuration value of the single usable adapter.</summary>
    public static JsonNode? LocalConfiguration()
    {
        var adapters = Adapters();
        if (adapters.Length != 1) throw new InvalidOperationException("NETWORK_UNAVAILABLE");
        return WindowsConfiguration.Collect(adapters[0], new NetworkTransport(), CancellationToken.None).GetAwaiter().GetResult().Value.Single().Value;
    }
}
