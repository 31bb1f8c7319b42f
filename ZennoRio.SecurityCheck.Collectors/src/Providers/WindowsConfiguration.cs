/*
 * Builds the network.configuration observation for one adapter on a thread-pool task. It finds the
 * adapter's IP properties by id and asks the Windows network list COM object for the connection's
 * category. It then packs the category, a private gateway, up to six IPv4 DNS servers and a
 * private DHCP server into one JSON value. If the adapter cannot be found or read, the result is
 * an unknown candidate with Completed false; otherwise it is a known candidate with Completed
 * true.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// Value holds the candidates; Completed is false only when the adapter's IP properties could not
/// be read.
/// </summary>
public sealed record WindowsConfigurationObservation(IReadOnlyList<ObservationCandidate> Value, bool Completed);

/// <summary>
/// The adapter's configuration as Windows holds it: network category (Network List Manager),
/// gateway, DNS and DHCP servers.
/// </summary>
public static class WindowsConfiguration
{
    public static Task<WindowsConfigurationObservation> Collect(NetworkAdapter adapter, INetworkTransport transport, CancellationToken ct) => Task.Run(() =>
    {
        // Task.Run already skips a body whose token was cancelled before scheduling; this check
        // covers cancellation between scheduling and running.
        ct.ThrowIfCancellationRequested();
        IPInterfaceProperties properties;
        // Single throws when no interface, or more than one, has the adapter's id; that error,
        // like any read failure, becomes an unknown with WindowsCollector's reason.
        try { properties = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == adapter.Id).GetIPProperties(); }
        catch (Exception error) { return new WindowsConfigurationObservation([ObservationCandidate.Unknown("network.configuration", WindowsCollector.Reason(error))], false); }
        var category = Category(adapter.Id);
        // The gateway is kept only when it parses and NetworkScope.Private accepts it. DNS keeps
        // up to six IPv4 non-loopback addresses in adapter order. DHCP keeps the first private
        // server, or null.
        var value = new JsonObject
        {
            ["category"] = category ?? "UNKNOWN",
            ["gateway"] = IPAddress.TryParse(adapter.Gateway, out var gateway) && NetworkScope.Private(gateway) ? gateway.ToString() : null,
            ["dnsServers"] = new JsonArray(properties.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(d)).Take(6).Select(d => (JsonNode?)JsonValue.Create(d.ToString())).ToArray()),
            ["dhcpServer"] = properties.DhcpServerAddresses.FirstOrDefault(NetworkScope.Private)?.ToString()
        };
        return new WindowsConfigurationObservation([new ObservationCandidate("network.configuration", value)], true);
    }, ct);

    /// <summary>PUBLIC, PRIVATE or DOMAIN for the adapter's connection; null when unreadable.</summary>
    private static string? Category(string adapterId)
    {
        try
        {
            // Any COM, binding or parse failure, including an adapter id that is not a GUID, falls
            // into the empty catch and leaves the category null, which Collect writes as UNKNOWN.
            dynamic manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"))!)!;
            foreach (dynamic connection in manager.GetNetworkConnections())
                if (Guid.Parse(adapterId) == (Guid)connection.GetAdapterId())
                    return ((int)connection.GetNetwork().GetCategory()) switch { 0 => "PUBLIC", 1 => "PRIVATE", 2 => "DOMAIN", _ => null };
        }
        catch { }
        // Reached when no connection has the adapter's id or the read failed.
        return null;
    }
}
