/*
 * Tests for the local agent status record. They check how it turns timestamps, measured against a
 * fixed clock, into connection, operational and display states, degradation reasons and collector
 * states. They also check how its UI serialization trims an oversized status to fit an 8192-byte
 * frame. Most cases start from Healthy and change single fields with `with` expressions. A second
 * class checks that the assessment collector's entries equal the collector catalog's local-module
 * entries, and that collection reports PARTIAL when the priority callback keeps it busy past its
 * deadline.
 */
using System.Text.Json;
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Agent;

public class LocalAgentStatusTests
{
    /// <summary>
    /// Fixed instant passed to every state method, so all age comparisons are deterministic and
    /// never read the real clock.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Baseline whose timestamps lie one, two and thirty minutes before Now, with zero incidents, a
    /// complete collection and a successful performance run; it yields ONLINE/CONNECTED and no
    /// degradation reasons.
    /// </summary>
    static LocalAgentStatus Healthy() => new("ENROLLED", "1.0.1", "PC-1", "Firma", "Centrala", "ENDPOINT", Now.AddMinutes(-1), Now.AddMinutes(-2), Now.AddMinutes(-30), "OK", 0,
        Collection: new CollectionDiagnostics(Now.AddMinutes(-30), 40, 0, 0, []), Performance: new PerformanceDiagnostics(Now.AddMinutes(-1), "SUCCESS", []));

    [Fact]
    public void ConnectionAndDisplayStates()
    {
        var status = Healthy();
        Assert.Equal(("ONLINE", "ONLINE", "CONNECTED"), (status.ConnectionState(Now), status.OperationalState(Now), status.DisplayState(Now)));
        // A 10-minute-old contact lands in the delayed band and a 16-minute-old one in the offline
        // band, so the thresholds lie between those ages.
        var delayed = status with { LastContact = Now.AddMinutes(-10) };
        Assert.Equal(("DELAYED", "DEGRADED", "DELAYED"), (delayed.ConnectionState(Now), delayed.OperationalState(Now), delayed.DisplayState(Now)));
        Assert.Equal(["HEARTBEAT_DELAYED"], delayed.DegradationReasons(Now));
        var offline = status with { LastContact = Now.AddMinutes(-16) };
        Assert.Equal(("OFFLINE", "CONNECTING"), (offline.OperationalState(Now), offline.DisplayState(Now)));
        // A last contact in the future counts as OFFLINE, not ONLINE.
        Assert.Equal("OFFLINE", (status with { LastContact = Now.AddMinutes(1) }).ConnectionState(Now));
        // Any incident raises the display state to ATTENTION even while the connection is healthy.
        Assert.Equal("ATTENTION", (status with { Incidents = 1 }).DisplayState(Now));
    }

    [Fact]
    public void DegradationReasons()
    {
        // A failed inventory upload five minutes old, carrying HTTP status 503.
        var failed = new AgentOperationResult("INVENTORY", "HTTP_ERROR", Now.AddMinutes(-5).ToString("O"), 503);
        var status = Healthy() with
        {
            HealthAt = null,
            Collection = new CollectionDiagnostics(Now.AddMinutes(-30), 40, 2, 0, ["OFFICE:TIMEOUT"]),
            Services = new ServiceDiagnostics(Now.AddMinutes(-30), "SUCCESS", 10, 2, 0),
            Network = new NetworkDiagnostics(true, 0, LastStatus: "SCOPE_UNAVAILABLE"),
            Operations = new AgentDiagnosticSummary(new("HEARTBEAT", "ACCEPTED", Now.ToString("O")), failed)
        };
        // Assert.Equal compares sequences, so the order in which reasons are emitted is part of
        // the contract.
        Assert.Equal(["NETWORK_SERVICES_STALE", "ENDPOINT_STATUS_STALE", "INVENTORY_PARTIAL", "LOCAL_NETWORK_SCOPE_UNAVAILABLE", "UPLOAD_FAILED"], status.DegradationReasons(Now));
        Assert.Equal("PARTIAL", status.InventoryCollectorState(Now));
        Assert.Equal("SCOPE_UNAVAILABLE", status.NetworkCollectorState(Now));

        // Paused services, a disallowed local network, no essential failures and a newer accepted
        // inventory result clear every reason, even though the older failed result is still
        // present.
        var recovered = status with
        {
            HealthAt = Now, Services = status.Services! with { Status = "PAUSED" }, Network = status.Network! with { LocalAllowed = false },
            Collection = status.Collection! with { EssentialFailures = [] },
            Operations = new AgentDiagnosticSummary(new("INVENTORY", "ACCEPTED", Now.ToString("O")), failed)
        };
        Assert.Empty(recovered.DegradationReasons(Now));
        Assert.Equal(("PASS", "NOT_CONFIGURED"), (recovered.InventoryCollectorState(Now), recovered.NetworkCollectorState(Now)));
    }

    [Fact]
    public void UiBytesFitThePipeFrameAndRoundTripWithDefaultOptions()
    {
        // Built to exceed 8192 bytes: 60 devices with 80-character names, 100 health fields and 30
        // module failures of over 150 characters each.
        var status = Healthy() with
        {
            Protection = new ProtectionStatus("OK", "ATTENTION", "UNKNOWN", "OK", "CRITICAL"),
            Devices = [.. Enumerable.Range(1, 60).Select(i => new DisplayDevice($"192.168.1.{i}", new string('n', 80), "00-11-22-33-44-55"))],
            HealthFields = new HealthDiagnostics(Now, Enumerable.Range(1, 100).ToDictionary(i => $"key.{i}", _ => "OBSERVED")),
            Collection = new CollectionDiagnostics(Now, 1, 30, 0, [.. Enumerable.Range(1, 30).Select(i => $"MODULE_{i}:" + new string('x', 150))]),
            Volumes = [new DisplayVolume("C:\\", 1000, 250, 75, "windows_api")]
        };
        Assert.True(JsonSerializer.SerializeToUtf8Bytes(status).Length > 8192);
        var bytes = LocalAgentStatus.UiBytes(status);
        Assert.InRange(bytes.Length, 1, 8192);
        var read = JsonSerializer.Deserialize<LocalAgentStatus>(bytes)!;
        // Trimming keeps 6 devices, drops health fields entirely and keeps 8 module failures.
        Assert.Equal((6, (HealthDiagnostics?)null, 8), (read.Devices!.Length, read.HealthFields, read.Collection!.ModuleFailures.Length));
        // Each retained module failure is cut to exactly 100 characters.
        Assert.All(read.Collection.ModuleFailures, f => Assert.Equal(100, f.Length));
        Assert.Equal(("ATTENTION", "CRITICAL"), (read.Protection!.Firewall, read.Protection.WindowsUpdate));
        // Re-serializing the result with default options gives identical bytes, so UiBytes must
        // emit default-option JSON.
        Assert.Equal(bytes, JsonSerializer.SerializeToUtf8Bytes(read));

        var small = Healthy();
        // A status already under the limit passes through byte-for-byte unchanged.
        Assert.Equal(JsonSerializer.SerializeToUtf8Bytes(small), LocalAgentStatus.UiBytes(small));
        Assert.Equal("ONLINE", JsonSerializer.SerializeToNode(Diagnostics.Connection(small, Now))!["overall"]!.GetValue<string>());
    }
}

public class AssessmentCatalogTests
{
    [Fact]
    public void EntriesAreTheCollectorCatalogsLocalModuleEntries()
    {
        var expected = ZennoRio.SecurityCheck.Collectors.CollectorCatalog.Entries.Where(e => ZennoRio.Security.Engine.SecurityEngineV2.LocalModules.Contains(e.Module))
            .Select(e => (e.Key, e.Module, e.ValueType, e.Counted));
        Assert.Equal(expected, AssessmentCollector.Entries.Select(e => (e.Key, e.Module, e.ValueType, e.Counted)));
    }

    [Fact]
    public async Task CollectReturnsAPartialDocumentWhenPriorityOutlastsTheDeadline()
    {
        // The provider returns nothing, the priority callback always answers true and the deadline
        // is 300 ms, so collection can only finish by timing out.
        var collector = new AssessmentCollector(new FakeProvider(_ => []), priority: () => true, deadline: TimeSpan.FromMilliseconds(300));
        Assert.Equal("PARTIAL", (await collector.Collect(CancellationToken.None))["status"]!.GetValue<string>());
    }
}
