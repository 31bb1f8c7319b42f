/*
 * Picks a scan scope and runs a network inventory over it. The scope is either the sole Ethernet
 * or Wi-Fi adapter's own subnet (Prepare, Choose) or a configured routed segment (PrepareRouted).
 * Collect then runs UDP discovery, DNS-SD and Windows configuration collectors concurrently under
 * one deadline. It merges their results, adds mDNS names through EnrichNames, and attaches
 * gateway, DNS and DHCP details. The task fields refuse overlapping calls, and DeviceKey turns a
 * MAC into a salted HMAC identifier.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

public sealed partial class SiteCollector {
    /// <summary>
    /// Adapter reads run on the thread pool with CancellationToken.None, so they can outlive the
    /// 3-second wait in Prepare and PrepareRouted.
    /// </summary>
    private readonly Func<NetworkAdapter[]> adapterSource;
    private readonly INetworkTransport transport;
    private readonly Func<bool> priority;
    /// <summary>
    /// Shared by Prepare and PrepareRouted; while the last read is still pending, both return null
    /// rather than start another.
    /// </summary>
    private Task<NetworkAdapter[]>? metadata;
    /// <summary>
    /// Kept after Collect returns so a call arriving while a previous run is still going throws
    /// NETWORK_BUSY.
    /// </summary>
    private Task<JsonObject>? running;

    public SiteCollector(Func<NetworkAdapter[]> adapters, INetworkTransport transport, Func<bool> priority) {
        adapterSource = adapters;
        // Every collector started by Collect receives this wrapped transport, not the raw one.
        this.transport = new PriorityTransport(transport, priority);
        this.priority = priority;
    }

    public string? CurrentDirectSubnet { get; private set; }

    /// <summary>
    /// All four keys start as null so they always appear; any exception, such as Single finding no
    /// interface with the adapter's Id, leaves the keys not yet filled as null.
    /// </summary>
    private static JsonObject Baseline(NetworkAdapter adapter) {
        var result = new JsonObject { ["gatewayIp"] = null, ["gatewayMac"] = null, ["dnsServers"] = null, ["dhcpServer"] = null };
        try {
            var properties = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == adapter.Id).GetIPProperties();
            if (IPAddress.TryParse(adapter.Gateway, out var gateway) && NetworkScope.Private(gateway))
                result["gatewayIp"] = gateway.ToString();
            // Keeps at most six IPv4 servers that are not loopback and whose first octet is 1 to
            // 223.
            result["dnsServers"] = new JsonArray(properties.DnsAddresses
                .Where(b => b.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(b) && b.GetAddressBytes()[0] is > 0 and < 224)
                .Take(6).Select(h => JsonValue.Create(h.ToString())).ToArray());
            var dhcp = properties.DhcpServerAddresses.FirstOrDefault(NetworkScope.Private);
            if (dhcp is not null) result["dhcpServer"] = dhcp.ToString();
        } catch { }
        return result;
    }

    /// <summary>
    /// Needs exactly one adapter, typed ETHERNET or WIFI, with a prefix of 24 to 30 inclusive; a
    /// /23 or /31 gives null. A non-null pinned value must equal "Id|Subnet" exactly.
    /// </summary>
    public static SiteScope? Choose(NetworkAdapter[] adapters, string? pinned) {
        if (adapters.Length != 1) return null;
        var a = adapters[0];
        if (a.Type is not ("ETHERNET" or "WIFI") || a.PrefixLength is < 24 or > 30) return null;
        try {
            var scope = new NetworkScope(a, new(a.Id, a.Address, a.PrefixLength, true));
            var segment = $"{a.Id}|{scope.Subnet}";
            return pinned is null || pinned == segment ? new(a, scope, segment, true, false) : null;
        } catch { return null; }
    }

    public async Task<SiteScope?> Prepare(string? pinned, CancellationToken ct) {
        // Returns null instead of queuing a second adapter read.
        if (metadata is not null && !metadata.IsCompleted) return null;
        metadata = Task.Run(adapterSource, CancellationToken.None);
        try {
            // A timeout, cancellation or Choose failure clears CurrentDirectSubnet and yields
            // null.
            var selected = Choose(await metadata.WaitAsync(TimeSpan.FromSeconds(3), ct), pinned);
            CurrentDirectSubnet = selected?.Scope.Subnet;
            return selected;
        } catch { CurrentDirectSubnet = null; return null; }
    }

    /// <summary>
    /// Only the address before the slash is parsed here. Any parse error, timeout or rejected route
    /// proof gives null, and CurrentDirectSubnet is left unchanged.
    /// </summary>
    public async Task<SiteScope?> PrepareRouted(string segment, string? pinned, CancellationToken ct) {
        if (metadata is not null && !metadata.IsCompleted) return null;
        metadata = Task.Run(adapterSource, CancellationToken.None);
        try {
            var adapters = await metadata.WaitAsync(TimeSpan.FromSeconds(3), ct);
            if (adapters.Length != 1) return null;
            var adapter = adapters[0];
            var configured = IPAddress.Parse(segment.Split('/')[0]);
            var proof = NetworkRouteProbe.Observe(IPAddress.Parse(adapter.Address), configured);
            var scope = NetworkScope.ForAuthorizedRoute(adapter, segment, proof);
            var value = $"{adapter.Id}|{scope.Subnet}";
            return pinned is null || pinned == value ? new(adapter, scope, value, true, false) : null;
        } catch { return null; }
    }

    public async Task<JsonObject> Collect(SiteScope selected, string salt, CancellationToken ct) {
        if (running is not null && !running.IsCompleted) throw new InvalidOperationException("NETWORK_BUSY");
        // The whole run is capped at 177 seconds on top of the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(177));
        var start = DateTimeOffset.UtcNow;
        running = Task.Run(async () => {
            JsonObject Finish(NetworkAdapter a, NetworkScope b, JsonObject summary) {
                summary["baseline"] = Baseline(a);
                summary["servicesChecked"] = selected.ScanServices;
                return summary;
            }
            var candidates = new[] { "network.devices", "network.device_names", "network.configuration" };
            var completed = new[] { false, false, false };
            // Collectors get the remaining budget minus 3 seconds, at least 1 ms. Just after start
            // this is 177000 − 0 − 3000 = 174000 ms, leaving about 3 seconds to build the summary.
            var timeout = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, (177000 - (DateTimeOffset.UtcNow - start).TotalMilliseconds) - 3000)), deadline.Token);
            // Each collector catches its own exceptions so WhenAll never faults. The flags in
            // completed record which collectors finished.
            var sockets = Task.Run(async () => {
                try { var observed = await UdpDiscovery.Collect(selected.Adapter, selected.Scope, candidates, transport, deadline.Token); completed[0] = true; return observed; }
                catch { return []; }
            }, CancellationToken.None);
            var names = Task.Run(async () => {
                try {
                    using var pipe = new DnsSdInventory();
                    var observation = await pipe.Collect(transport, candidates, deadline.Token);
                    completed[1] = observation.Completed;
                    return observation.Devices;
                } catch { return new DnsSdDevice[] { }; }
            }, CancellationToken.None);
            var config = Task.Run(async () => {
                try { var observation = await WindowsConfiguration.Collect(selected.Adapter, transport, deadline.Token); completed[2] = observation.Completed; return observation; }
                catch { return new([], false); }
            }, CancellationToken.None);
            // Whichever comes first ends the wait; collectors still running at the timeout
            // contribute empty results.
            await Task.WhenAny(Task.WhenAll(sockets, names, config), timeout);
            var summary = NetworkProbeSuite.Complete(sockets.IsCompletedSuccessfully ? await sockets : [], transport, selected.Adapter, selected.Scope, candidates, completed);
            EnrichNames(summary, names.IsCompletedSuccessfully ? await names : new DnsSdDevice[] { }, selected.Scope);
            // Only configuration entries whose key is one of the three candidates are merged.
            foreach (var item in (config.IsCompletedSuccessfully ? await config : new(Array.Empty<ObservationCandidate>(), false)).Value)
                if (candidates.Contains(item.Key)) NetworkProbeSuite.Merge(summary, item);
            var finish = Finish(selected.Adapter, selected.Scope, summary);
            // COMPLETED needs all three flags set; any failed, partial or late collector makes it
            // PARTIAL.
            finish["status"] = completed.All(c => c) ? "COMPLETED" : "PARTIAL";
            finish["startedAt"] = start.ToString("O");
            finish["completedAt"] = DateTimeOffset.UtcNow.ToString("O");
            return finish;
        }, CancellationToken.None);
        // If the deadline fires, this throws while the inner task may continue; running stays
        // incomplete, so the next Collect throws NETWORK_BUSY until it ends.
        return await running.WaitAsync(deadline.Token);
    }

    /// <summary>
    /// Strips colons and hyphens and uppercases the MAC. Rejects anything not 12 hex digits,
    /// all-zero, broadcast, or with the multicast bit set, e.g. 01-00-5E-… (0x01 &amp; 1 = 1).
    /// Otherwise returns lowercase hex HMAC-SHA256 of the ASCII text, keyed by the salt.
    /// </summary>
    public static string? DeviceKey(string? mac, string salt) {
        if (mac is null) return null;
        var normalized = mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
        if (normalized.Length != 12 || !normalized.All(Uri.IsHexDigit) || normalized is "000000000000" or "FFFFFFFFFFFF" || (Convert.ToByte(normalized[..2], 16) & 1) != 0) return null;
        var bytes = Convert.FromBase64String(salt);
        // The salt must decode from Base64 to exactly 32 bytes.
        if (bytes.Length != 32) throw new InvalidDataException();
        return Convert.ToHexString(HMACSHA256.HashData(bytes, Encoding.ASCII.GetBytes(normalized))).ToLowerInvariant();
    }

    /// <summary>
    /// Does nothing for routed scopes. Each device needs a parseable ip the scope allows, plus
    /// DNS-SD entries for that address with safe names and a known mDNS service.
    /// </summary>
    public static void EnrichNames(JsonObject payload, IReadOnlyList<DnsSdDevice> names, NetworkScope scope) {
        if (scope.IsRouted || payload["devices"] is not JsonArray devices) return;
        foreach (var node in devices) {
            if (node is not JsonObject device || !IPAddress.TryParse(device["ip"]?.GetValue<string>(), out var address) || !scope.Allows(address)) continue;
            var matches = names.Where(n => n.Address.Equals(address) && DnsSdInventory.SafeHostname(n.Hostname) && DnsSdInventory.SafeFriendly(n.FriendlyName)
                && NetworkDiscoveryProtocols.MdnsServices.Contains(n.Service)).Distinct().ToArray();
            var hostnames = matches.Select(n => n.Hostname).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Two or more hostnames differing beyond case leave the device untouched; a friendly
            // name is set only when exactly one distinct label remains.
            if (hostnames.Length != 1) continue;
            var labels = matches.Select(n => n.FriendlyName).Distinct(StringComparer.Ordinal).ToArray();
            device["mdnsHostname"] = hostnames[0];
            device["mdnsSource"] = "mdns_dns_sd";
            if (labels.Length == 1) device["friendlyName"] = labels[0];
            device["mdnsServices"] = new JsonArray(matches.Select(n => n.Service).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
            // MDNS is appended to an existing evidence array once, never duplicated.
            if (device["evidence"] is JsonArray evidence && !evidence.Any(n => n?.GetValue<string>() == "MDNS")) evidence.Add("MDNS");
        }
        // Counts cover every device, enriched or not; namesAvailable is written only when some
        // device has a Windows network name.
        if (payload["quality"] is JsonObject quality) {
            quality["hostnameResolved"] = devices.Count(d => d?["hostname"] is not null || d?["mdnsHostname"] is not null);
            quality["unknownNames"] = devices.Count(d => d?["hostname"] is null && d?["mdnsHostname"] is null && d?["windowsNetworkName"] is null);
            if (devices.Any(d => d?["windowsNetworkName"] is not null)) quality["namesAvailable"] = devices.Count(d => d?["hostname"] is not null || d?["mdnsHostname"] is not null || d?["windowsNetworkName"] is not null);
        }
    }
}
