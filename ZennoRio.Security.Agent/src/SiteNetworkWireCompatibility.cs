using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

/// <summary>The site snapshot as the cloud accepts it: device names only where it announced them.</summary>
public static class SiteNetworkWireCompatibility
{
    public static JsonObject Project(JsonObject payload, bool localNames, bool windowsNames)
    {
        var copy = (JsonObject)payload.DeepClone();
        if (copy["devices"] is JsonArray devices)
        {
            // Site devices list their sources as "evidence"; a network.devices value names them "evidenceSources".
            foreach (var device in devices.OfType<JsonObject>()) if (device.Remove("evidence", out var sources)) device["evidenceSources"] = sources;
            copy["devices"] = NetworkNameWireCompatibility.Observation(
                new JsonObject { ["key"] = "network.devices", ["value"] = devices.DeepClone() },
                localNames, windowsNames)["value"]!.DeepClone();
            foreach (var device in copy["devices"]!.AsArray().OfType<JsonObject>()) if (device.Remove("evidenceSources", out var sources)) device["evidence"] = sources;
        }
        return copy;
    }
}
