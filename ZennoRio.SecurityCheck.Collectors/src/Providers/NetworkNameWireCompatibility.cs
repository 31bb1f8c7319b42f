/*
 * Produces a copy of a collected observation with device naming fields removed according to two
 * capability flags. Only observations keyed "network.devices" whose value is a JSON array are
 * changed; anything else comes back as an unmodified deep copy. When Windows naming is
 * unsupported, the Windows name fields and the WINDOWS_NETWORK evidence tag are stripped, and
 * devices left with an empty evidenceSources array are then dropped. When general naming is
 * unsupported, the hostname, DNS and mDNS fields and the REVERSE_DNS tag are stripped.
 */
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class NetworkNameWireCompatibility {
    public static JsonObject Observation(JsonObject observation, bool supported,
        bool windowsSupported = false) {
        // The caller's object is never mutated, because all removals happen on this clone.
        var copy = (JsonObject)observation.DeepClone();
        if (copy["key"]?.GetValue<string>() != "network.devices" ||
            copy["value"] is not JsonArray devices) return copy;
        foreach (var device in devices.OfType<JsonObject>()) {
            if (!windowsSupported) {
                device.Remove("windowsNetworkName"); device.Remove("windowsNetworkSource");
                // Iterating backwards keeps RemoveAt from shifting and skipping the next element.
                if (device["evidenceSources"] is JsonArray windowsSources)
                    for (var i = windowsSources.Count - 1; i >= 0; i--)
                        if (windowsSources[i]?.GetValue<string>() is "WINDOWS_NETWORK")
                            windowsSources.RemoveAt(i);
            }
            // When naming is supported, the Windows stripping above has already run and the
            // general name fields are kept.
            if (supported) continue;
            foreach (var name in new[] { "hostnameSource", "dnsName", "mdnsHostname", "friendlyName",
                "mdnsSource", "mdnsServices" }) device.Remove(name);
            if (device["evidenceSources"] is JsonArray sources)
                for (var i = sources.Count - 1; i >= 0; i--)
                    if (sources[i]?.GetValue<string>() is "REVERSE_DNS") sources.RemoveAt(i);
        }
        // A device whose only source was WINDOWS_NETWORK, for example ["WINDOWS_NETWORK"], becomes
        // [] and is removed here. Devices without an evidenceSources field are kept, and
        // REVERSE_DNS removal alone never drops a device.
        if (!windowsSupported)
            for (var i = devices.Count - 1; i >= 0; i--)
                if (devices[i]?["evidenceSources"] is JsonArray { Count: 0 }) devices.RemoveAt(i);
        return copy;
    }
}
