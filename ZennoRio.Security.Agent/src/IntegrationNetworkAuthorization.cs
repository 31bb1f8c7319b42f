/*
 * Returns a permit only when every check passes, with null as the single failure result. Local
 * permission must be granted, and the configuration must be enabled with a location, a revision
 * and a segment list. Exactly one adapter must carry the tool's interface id, and its subnet must
 * be one of the authorized segments.
 */
using System.Linq;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Collectors.Providers;
namespace ZennoRio.Security.Agent;
/// <summary>
/// Positively authorizes declared tool traffic using the current adapter table and
/// the current site configuration. A missing current policy yields no permit.
/// </summary>
public static class IntegrationNetworkAuthorization {
    public static IntegrationNetworkPermit? Permit(
        SiteConfiguration config,
        IntegrationTool tool,
        NetworkAdapter[] adapters,
        bool localAllowed,
        DateTimeOffset now
    ) {
        if (
            !localAllowed
            || !config.Enabled
            || String.IsNullOrWhiteSpace(config.LocationId)
            || String.IsNullOrWhiteSpace(config.Revision)
            || config.AuthorizedSegments == null
        ) {
            return null;
        }
        NetworkAdapter[] matches = [.. adapters.Where(candidate => candidate.Id == tool.NetworkInterfaceId)];
        // Zero adapters or duplicate ids both deny.
        if (matches.Length != 1) return null;
        NetworkAdapter adapter = matches[0];
        NetworkSelection selection = new(adapter.Id, adapter.Address, adapter.PrefixLength, true);
        try {
            NetworkScope scope = new(adapter, selection);
            // Uses an exact, case-sensitive string match against the configured segments.
            if (!config.AuthorizedSegments.Contains(scope.Subnet, StringComparer.Ordinal))
                return null;
            return IntegrationNetworkPermit.ForScope(tool, adapter, selection, true, now);
        }
        catch {
            return null;
        }
    }
}
