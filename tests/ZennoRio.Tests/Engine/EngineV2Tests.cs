using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Engine;

public class EngineV2Tests
{
    private static ProviderCollectorRunner Runner() => new(new AdverseProvider());

    [Fact]
    public async Task Adapters()
    {
        // Both sides are ordered and compared as sequences. Order does not matter, but each code
        // must appear exactly as often as listed.
        string[] expected = ["WP2-AV-001", "WP2-AV-002", "WP-ENDPOINT-007", "WP2-LIFECYCLE-OS", "WPV2-WINDOWS-REBOOT", "WP2-FW-001", "WP2-ACCESS-001",
            "WP2-ACCESS-002", "WP2-BACKUP-001", "WP-BACKUP-002", "WP2-LIFECYCLE-OFFICE", "WP2-LIFECYCLE-DB", "WP2-WIFI-001"];
        foreach (ILocalSecurityEngine adapter in new ILocalSecurityEngine[] { new SecurityCheckEngineAdapter(Runner()), new ManagedAgentEngineAdapter(Runner()) })
        {
            var snapshot = await adapter.ScanLocalAsync();
            Assert.Equal(expected.Order(), snapshot.ConfirmedFindings.Select(f => f.Code).Order());
            var firewall = snapshot.Areas.Single(a => a.Area == "FIREWALL");
            Assert.Equal(AreaStatus.Alert, firewall.Status);
            Assert.Contains(firewall.Findings, f => f.Code == "WP2-FW-001");
        }
    }

    [Fact]
    public async Task Interface()
    {
        // Each engine and adapter, fed by the same adverse provider, must report the same nine
        // areas.
        ILocalSecurityEngine[] engines = [new SecurityEngineV2(Runner()), new SecurityEngineV3(Runner()), new SecurityCheckEngineAdapter(Runner()), new ManagedAgentEngineAdapter(Runner())];
        foreach (var engine in engines)
            Assert.Equal(9, (await engine.ScanLocalAsync()).Areas.Count);
        // A concurrency of 3 is refused. The constructor accepts it, and the error only appears
        // when the scan starts.
        ILocalSecurityEngine tooWide = new SecurityEngineV3(Runner(), new EngineOptions(MaximumConcurrency: 3));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => tooWide.ScanLocalAsync());
    }
}
