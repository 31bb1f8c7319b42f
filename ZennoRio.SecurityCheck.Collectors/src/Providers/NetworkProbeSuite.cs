using System.Buffers.Binary;
using System.Net;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>Turns discovery replies, neighbours and reverse names into the devices summary.</summary>
public static class NetworkProbeSuite
{
    /// <summary>
    /// {devices:[{ip, mac?, hostname?, windowsNetworkName?, evidence[]}], quality:{…}}, allowed
    /// addresses only, at most 64; limitedScope when a part of the discovery did not finish.
    /// </summary>
    public static JsonObject Complete(IReadOnlyList<DiscoveryReply> replies, INetworkTransport transport, NetworkAdapter adapter, NetworkScope scope, string[] candidates, bool[] completed)
    {
        var devices = new SortedDictionary<uint, JsonObject>();
        // A new address past the 64th device is left out.
        JsonObject? Device(IPAddress address)
        {
            var key = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
            if (!devices.TryGetValue(key, out var device) && devices.Count < 64) devices[key] = device = new JsonObject { ["ip"] = address.ToString(), ["evidence"] = new JsonArray() };
            return device;
        }
        void Evidence(JsonObject device, string source) { var list = device["evidence"]!.AsArray(); if (!list.Any(e => e?.GetValue<string>() == source)) list.Add(source); }
        foreach (var reply in replies.Where(r => scope.Allows(r.Address)))
        {
            if (Device(reply.Address) is not { } device) continue;
            Evidence(device, reply.Protocol);
            if (reply.Mac is not null) device["mac"] ??= reply.Mac;
            if (reply.Protocol == "WINDOWS_NETWORK" && reply.Name is not null) { device["windowsNetworkName"] ??= reply.Name; device["windowsNetworkSource"] ??= WindowsNetworkInventory.Source; }
        }
        IReadOnlyList<(IPAddress, string)> neighbours = [];
        try { neighbours = transport.Neighbours(scope); } catch { }
        foreach (var (address, mac) in neighbours.Where(n => scope.Allows(n.Item1)))
        {
            if (Device(address) is not { } device) continue;
            Evidence(device, "ARP"); device["mac"] ??= mac;
        }
        if (candidates.Contains("network.device_names"))
        {
            var lookups = devices.Values.Select(async d =>
            {
                try { return (d, await transport.ReverseName(scope, IPAddress.Parse(d["ip"]!.GetValue<string>()), CancellationToken.None)); }
                catch { return (d, (string?)null); }
            }).ToArray();
            // Names that are not back within five seconds are left out.
            Task.WhenAll(lookups).Wait(TimeSpan.FromSeconds(5));
            foreach (var lookup in lookups.Where(l => l.IsCompletedSuccessfully && l.Result.Item2 is not null))
            {
                lookup.Result.d["hostname"] = lookup.Result.Item2; Evidence(lookup.Result.d, "REVERSE_DNS");
            }
        }
        var list = new JsonArray([.. devices.Values]);
        var summary = new JsonObject { ["devices"] = list, ["quality"] = Quality(new JsonObject(), list) };
        if (completed.Any(c => !c)) summary["limitedScope"] = true;
        return summary;
    }

    /// <summary>Keeps the configuration read beside the devices.</summary>
    public static void Merge(JsonObject summary, ObservationCandidate item) => summary["configuration"] = item.Value?.DeepClone();

    /// <summary>
    /// Adds mDNS names to devices in a direct scope: one safe hostname per address, a friendly name
    /// when there is exactly one, the services, and recounts the name quality.
    /// </summary>
    public static void EnrichNames(JsonObject payload, IReadOnlyList<DnsSdDevice> names, NetworkScope scope)
    {
        if (scope.IsRouted || payload["devices"] is not JsonArray devices) return;
        foreach (var node in devices)
        {
            if (node is not JsonObject device || !IPAddress.TryParse(device["ip"]?.GetValue<string>(), out var address) || !scope.Allows(address)) continue;
            var matches = names.Where(n => n.Address.Equals(address) && DnsSdInventory.SafeHostname(n.Hostname) && DnsSdInventory.SafeFriendly(n.FriendlyName)
                && NetworkDiscoveryProtocols.MdnsServices.Contains(n.Service)).Distinct().ToArray();
            var hostnames = matches.Select(n => n.Hostname).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (hostnames.Length != 1) continue;
            var labels = matches.Select(n => n.FriendlyName).Distinct(StringComparer.Ordinal).ToArray();
            device["mdnsHostname"] = hostnames[0];
            device["mdnsSource"] = "mdns_dns_sd";
            if (labels.Length == 1) device["friendlyName"] = labels[0];
            device["mdnsServices"] = new JsonArray(matches.Select(n => n.Service).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
            if (device["evidence"] is JsonArray evidence && !evidence.Any(n => n?.GetValue<string>() == "MDNS")) evidence.Add("MDNS");
        }
        if (payload["quality"] is JsonObject quality) Quality(quality, devices);
    }

    /// <summary>Counts the devices with a reverse or mDNS name, those with no name, and those with any name once a Windows network name is seen.</summary>
    private static JsonObject Quality(JsonObject quality, JsonArray devices)
    {
        quality["hostnameResolved"] = devices.Count(d => d?["hostname"] is not null || d?["mdnsHostname"] is not null);
        quality["unknownNames"] = devices.Count(d => d?["hostname"] is null && d?["mdnsHostname"] is null && d?["windowsNetworkName"] is null);
        if (devices.Any(d => d?["windowsNetworkName"] is not null)) quality["namesAvailable"] = devices.Count(d => d?["hostname"] is not null || d?["mdnsHostname"] is not null || d?["windowsNetworkName"] is not null);
        return quality;
    }
}
