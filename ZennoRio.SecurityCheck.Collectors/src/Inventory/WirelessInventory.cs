using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// The wireless part of hardware.details: the Wi-Fi adapters that are up.
/// </summary>
public static class WirelessInventory
{
    public static JsonObject Empty(string status, string? reason) => new() { ["status"] = status, ["adapters"] = new JsonArray(), ["errorCode"] = reason, ["source"] = "windows_api" };

    /// <summary>
    /// At most eight up Wireless80211 interfaces, each with its name and description.
    /// </summary>
    public static JsonObject Read()
    {
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up).Take(8)
                .Select(n => (JsonNode)new JsonObject { ["name"] = n.Name, ["description"] = n.Description }).ToArray();
            var result = Empty("SUCCESS", null);
            result["adapters"] = new JsonArray(adapters);
            return result;
        }
        catch { return Empty("FAILED", "COLLECTION_ERROR"); }
    }
}
