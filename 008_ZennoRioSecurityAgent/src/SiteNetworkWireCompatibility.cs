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
            copy["devices"] = NetworkNameWireCompatibility.Observation(
                new JsonObject { ["key"] = "network.devices", ["value"] = devices.DeepClone() },
                localNames, windowsNames)["value"]!.DeepClone();
        return copy;
    }
}
