using System.Text.Json.Nodes;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Engine;

/// <summary>
/// A device that is wrong in every way the engine rules look at; <paramref name="change"/> answers a probe
/// instead when it returns a list.
/// </summary>
internal sealed class AdverseProvider(Func<ProbeCode, IReadOnlyList<ObservationCandidate>?>? change = null) : IWindowsProvider
{
    public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) => change?.Invoke(probe) ?? probe switch
    {
        ProbeCode.Antivirus => [K("antivirus.products", Array.Empty<object>()), K("antivirus.enabled", false), K("antivirus.realtime", false), K("antivirus.definitions_age_hours", 100)],
        ProbeCode.Os => [K("endpoint.os.supported", false)],
        ProbeCode.UpdateFast => [K("windows_update.pending_reboot", true)],
        ProbeCode.Firewall => [K("firewall.service.state", "STOPPED"), K("firewall.public.enabled", false)],
        ProbeCode.Accounts => [K("access.guest.enabled", true)],
        ProbeCode.Smb => [K("access.smb1.enabled", true), K("access.smb.insecure_guest", true)],
        ProbeCode.Backup => [K("backup.last_job_state", "FAILED"), K("backup.last_success_age_hours", 100)],
        ProbeCode.Office => [K("office.supported", false)],
        ProbeCode.Software => [Unsupported("software.browser_support", "Browser")],
        ProbeCode.Databases => [Unsupported("databases.unsupported_engines", "Database")],
        ProbeCode.Wifi => [K("wifi.open_or_wep", true)],
        _ => []
    };

    /// <summary>The live V3 path over this provider, as the agent runs it with a provider.</summary>
    internal static Task<EngineScanResult> Scan(Func<ProbeCode, IReadOnlyList<ObservationCandidate>?>? change = null) =>
        new SecurityEngineV3(new ProviderCollectorRunner(new AdverseProvider(change))).ScanLocalDetailedAsync();

    internal static ObservationCandidate K(string key, object value) => ObservationCandidate.Known(key, value);

    private static ObservationCandidate Unsupported(string key, string product) => new(key, new JsonArray(new JsonObject
    {
        ["product"] = product, ["version"] = "1.0", ["status"] = "UNSUPPORTED", ["evidenceVersion"] = "vendor-current-2026-10-09"
    }));
}
