/*
 * Tests for WindowsCollector, which maps requested keys to probes, calls an IWindowsProvider for
 * each probe, raises Observation per result and folds the results into a status. A recording fake
 * provider lets the tests check which probes ran and in what order. They also check how missing,
 * invalid and failing readings become unknowns with a reason, and how Result chooses between
 * COMPLETED and PARTIAL.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Collectors;

public class WindowsCollectorTests
{
    /// <summary>
    /// A fake that logs every probe it is asked for before delegating to the given function.
    /// </summary>
    private sealed class Provider(Func<ProbeCode, IReadOnlyList<ObservationCandidate>> read) : IWindowsProvider
    {
        public List<ProbeCode> Calls { get; } = [];
        public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) { Calls.Add(probe); return read(probe); }
    }

    [Fact]
    public async Task Collect_ReadsOnlyProbesOfRequestedKeys()
    {
        var provider = new Provider(p => p == ProbeCode.Join ? [new("access.join.state", JsonValue.Create("WORKGROUP"))] : [new("access.netbios.enabled", JsonValue.Create(false))]);
        // Only the two requested keys are passed, so only Join and Netbios may be probed.
        var collector = new WindowsCollector("ACCESS", provider, true, new HashSet<string> { "access.join.state", "access.netbios.enabled" });
        var seen = new List<string>();
        // The event fires once per observation, in probe order.
        collector.Observation += o => seen.Add(o.Key);
        var result = await collector.CollectAsync(CancellationToken.None);
        Assert.Equal([ProbeCode.Join, ProbeCode.Netbios], provider.Calls);
        Assert.Equal(["access.join.state", "access.netbios.enabled"], seen);
        Assert.Equal("COMPLETED", result.Status);
        Assert.True(result.WasElevated);
    }

    [Fact]
    public async Task Collect_TurnsMissingInvalidAndFailingKeysIntoUnknowns()
    {
        // Any probe not listed returns an empty list, which leaves its keys missing.
        var provider = new Provider(p => p switch
        {
            ProbeCode.Tpm => throw new UnauthorizedAccessException(),
            ProbeCode.Boot => [new("endpoint.boot.mode", JsonValue.Create(7))],
            ProbeCode.DeviceGuard => throw new TimeoutException(),
            _ => []
        });
        var result = await new WindowsCollector("ENDPOINT", provider).CollectAsync(CancellationToken.None);
        SafeReason Reason(string key) => result.Observations.Single(o => o.Key == key).Reason;
        // The observation count equals the number of ENDPOINT keys in ProbeCatalog, even though
        // some probes throw or return nothing.
        Assert.Equal(ProbeCatalog.All.Where(p => p.Module == "ENDPOINT").Sum(p => p.Keys.Length), result.Observations.Count);
        Assert.Equal(SafeReason.PERMISSION_REQUIRED, Reason("endpoint.tpm.ready"));
        // The reading 7 for boot mode is replaced by an unknown with COLLECTION_ERROR.
        Assert.Equal(SafeReason.COLLECTION_ERROR, Reason("endpoint.boot.mode"));
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, Reason("endpoint.boot.secure_boot"));
        Assert.Equal(SafeReason.TIMEOUT, Reason("endpoint.vbs.enabled"));
        // The asserts pin Tpm as the second-to-last call and DiskHealth as the last.
        Assert.Equal(ProbeCode.Tpm, provider.Calls[^2]);
        Assert.Equal(ProbeCode.DiskHealth, provider.Calls[^1]);
        Assert.Equal("PARTIAL", result.Status);
        Assert.All(result.Observations, o => CollectorCatalog.Validate(o, "ENDPOINT"));
    }

    [Fact]
    public void Result_AppliesPartialRules()
    {
        // A NOT_APPLICABLE unknown does not make the result partial.
        Assert.Equal("COMPLETED", WindowsCollector.Result("WIFI", [ObservationCandidate.Unknown("wifi.connection", SafeReason.NOT_APPLICABLE)], 1, false).Status);
        var mixed = WindowsCollector.Result("WIFI", [ObservationCandidate.Unknown("wifi.connection", SafeReason.TIMEOUT), ObservationCandidate.Unknown("wifi.strong_auth", SafeReason.PERMISSION_REQUIRED)], 1, false);
        // With both TIMEOUT and PERMISSION_REQUIRED present, TIMEOUT is the reason reported.
        Assert.Equal(("PARTIAL", SafeReason.TIMEOUT), (mixed.Status, mixed.PartialReason));
        var twoProducts = new ObservationCandidate("cloud_sync.products", new JsonArray(new JsonObject { ["syncState"] = "OK" }, new JsonObject { ["syncState"] = "OK" }));
        // Two cloud-sync products make the result partial with PROVIDER_UNAVAILABLE, even though
        // both report OK.
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, WindowsCollector.Result("CLOUD_SYNC", [twoProducts], 1, false).PartialReason);
        var limited = new ObservationCandidate("network.configuration", new JsonObject { ["discovery"] = new JsonObject { ["limitedScope"] = true } });
        // A discovery marked limitedScope makes the NETWORK result partial with TIMEOUT.
        Assert.Equal(SafeReason.TIMEOUT, WindowsCollector.Result("NETWORK", [limited], 1, false).PartialReason);
    }
}
