/*
 * Describes a short-lived permission for one integration tool to reach a single network address
 * through one adapter. ForScope issues a permit lasting ten seconds when the tool and adapter
 * agree and the adapter's scope allows the target. Matches rechecks the permit against the tool
 * before use, and SameScope compares every field but the expiry. ScannerEnabled separately reads
 * consent and scan-plan flags from a JSON configuration.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;
namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public sealed record IntegrationNetworkPermit(
    string IntegrationId,
    string Address,
    string InterfaceId,
    string LocalAddress,
    int PrefixLength,
    DateTimeOffset ExpiresAt,
    int? ServicePort = null)
{
    /// <summary>
    /// True only within the ten-second window ForScope grants; an expiry more than 10 s ahead is
    /// rejected as well as a past one.
    /// </summary>
    public bool Current(DateTimeOffset now)=>ExpiresAt>now && ExpiresAt<=now.AddSeconds(10);
    /// <summary>
    /// The local address must parse back to the identical text, so a non-canonical spelling fails,
    /// and it must be private; prefixes outside 8 to 30 fail too.
    /// </summary>
    public bool Matches(IntegrationTool tool,DateTimeOffset now)=>Current(now)&&
     tool.Provider is "NUT"or"SNMP"or"TCP_AVAILABILITY"&&tool.NetworkApproved&&
     ServicePort==tool.ServicePort&&IntegrationId==tool.Id&&Address==tool.NetworkAddress&&
     InterfaceId==tool.NetworkInterfaceId&&PrefixLength is >=8 and<=30&&
     IPAddress.TryParse(LocalAddress,out IPAddress? client)&&client.ToString()==LocalAddress&&NetworkScope.Private(client);
 /// <summary>
 /// Ignores ExpiresAt, so a renewed permit for the same target and adapter compares equal.
 /// </summary>
 public bool SameScope(IntegrationNetworkPermit previous)=>
  IntegrationId==previous.IntegrationId&&Address==previous.Address&&InterfaceId==previous.InterfaceId&&
  LocalAddress==previous.LocalAddress&&PrefixLength==previous.PrefixLength&&ServicePort==previous.ServicePort;
    public static IntegrationNetworkPermit? ForScope(IntegrationTool tool,NetworkAdapter adapter,
        NetworkSelection selected,bool cloudEnabled,DateTimeOffset now)
    {
        if(!(cloudEnabled && tool.Valid() &&
               tool.Provider is "NUT"or"SNMP"or"TCP_AVAILABILITY" &&
               tool.NetworkInterfaceId==adapter.Id))
            return null;
        // A malformed NetworkAddress makes IPAddress.Parse throw, and any exception from building
        // or checking the scope yields null rather than a permit.
        try
        {
            NetworkScope scope=new(adapter,selected);
            return scope.Allows(IPAddress.Parse(tool.NetworkAddress))
                ? new IntegrationNetworkPermit(tool.Id,tool.NetworkAddress,adapter.Id,adapter.Address,
                    adapter.PrefixLength,now.AddSeconds(10),tool.ServicePort)
                : null;
        }catch{return null;}
    }

    public static bool ScannerEnabled(JsonObject current)
    {
        // Each flag must be a JSON boolean true, so a string "true" or a missing value fails, and
        // at least one NETWORK module must be selected.
        return current["consents"]?["ENDPOINT_SCAN"] is JsonValue endpoint &&
               endpoint.TryGetValue(out bool endpointValue) &&
               endpointValue &&
               current["consents"]?["NETWORK_SCAN"] is JsonValue network &&
               network.TryGetValue(out bool networkValue) &&
               networkValue &&
               current["scope"]?["businessNetworkConfirmed"] is JsonValue business &&
               business.TryGetValue(out bool businessValue) &&
               businessValue &&
               current["scanPlan"]?["modules"] is JsonArray modules &&
               modules.Any(m=>m?["module"]?.ToString()=="NETWORK" &&
                                m["selected"] is JsonValue selected &&
                                selected.TryGetValue(out bool selectedValue) &&
                                selectedValue);
    }
}
