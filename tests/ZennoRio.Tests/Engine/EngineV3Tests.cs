using System.Text.Json.Nodes;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
using static ZennoRio.Tests.Engine.AdverseProvider;

namespace ZennoRio.Tests.Engine;

public class EngineV3Tests
{
    [Fact]
    public async Task AdverseScan()
    {
        // Uses the default adverse answer for every probe.
        var snapshot = (await AdverseProvider.Scan()).Snapshot;

        Assert.Equal(9, snapshot.Areas.Count);
        foreach (var area in snapshot.Areas)
            Assert.Equal(area.Area switch { "SOFTWARE" => AreaStatus.Warn, "DEVICE_CONTEXT" => AreaStatus.NotAvailable, _ => AreaStatus.Alert }, area.Status);
        Assert.False(snapshot.Areas.Single(a => a.Area == "DEVICE_CONTEXT").Primary);
        // All 16 contract codes appear across the areas, yet only 12 count as confirmed.
        Assert.Equal(SecurityEngineContract.Current.Findings.Select(f => f.Code).Order(),
            snapshot.Areas.SelectMany(a => a.Findings).Select(f => f.Code).Distinct().Order());
        Assert.Equal(12, snapshot.ConfirmedFindings.Count);
        // Antivirus fails on product, enablement, realtime and definitions at once. The AV family
        // still yields one confirmed finding, the disabled one.
        var av = snapshot.ConfirmedFindings.Single(f => f.Family == "AV");
        Assert.Equal("WP3-AV-DISABLED", av.Code);
        Assert.Equal("Alert", snapshot.Areas[0].Status.ToString());
        Assert.Equal("HIGH", av.Severity.ToString());
        // The provider answers only some keys per probe. The unknown keys that remain make the
        // scan PARTIAL.
        Assert.Equal("PARTIAL", snapshot.CompletionStatus);
        Assert.True(snapshot.UnknownCount > 0);
    }

    [Fact]
    public async Task BackupInventory()
    {
        // An empty backup answer leaves every backup key unknown, so the area starts as Unknown.
        var run = await AdverseProvider.Scan(p => p == ProbeCode.Backup ? [] : null);
        Assert.Equal(AreaStatus.Unknown, Backup(run).Status);
        // The time is one hour ago, in UTC with a Z suffix, so it counts as recent.
        var finishedAt = DateTimeOffset.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var inventory = JsonNode.Parse("""
            {"extensions":{"localIntegrations":{"results":[{"provider":"DUPLICATI","status":"SUCCESS","data":{"scope":"LOCAL_CONFIGURED_JOB",
            "latestRun":{"source":"duplicati_result_log","dryRun":false,"reportedResult":"ERROR","finishedAt":"WHEN"}}}]}}}
            """.Replace("WHEN", finishedAt))!.AsObject();

        // A failed run that is not a dry run turns the area to Alert and adds the failed finding.
        var merged = SecurityEngineV3.ApplyBackupInventory(run, inventory);

        Assert.Equal(AreaStatus.Alert, Backup(merged).Status);
        Assert.Contains(merged.Snapshot.ConfirmedFindings, f => f.Code == "WP3-BACKUP-FAILED");
        // With no inventory extension, the very same result instance comes back.
        Assert.Same(run, SecurityEngineV3.ApplyBackupInventory(run, new JsonObject()));
    }

    [Fact]
    public async Task GoodBackupAndDatabases_AreOk()
    {
        // The "O" format keeps the offset, so the value parses back unambiguously.
        var success = DateTimeOffset.UtcNow.AddHours(-2).ToString("O");
        var run = await AdverseProvider.Scan(p => p switch
        {
            // As BackupCollector and DesktopCollectors answer: no failure count, and the exposure is never known.
            ProbeCode.Backup => [K("backup.products", new[] { new { product = "VEEAM", serviceState = "RUNNING", jobState = "SUCCESS" } }), K("backup.job_detected", true),
                K("backup.last_job_state", "SUCCESS"), K("backup.last_success", success), K("backup.last_failure", DateTimeOffset.UtcNow.AddDays(-3).ToString("O")), K("backup.last_success_age_hours", 2.0),
                K("backup.destination_class", new[] { "EXTERNAL_DISK" }), ObservationCandidate.Unknown("backup.recent_failure_count", SafeReason.NOT_SUPPORTED)],
            ProbeCode.Databases => [K("databases.engines", Array.Empty<object>()), K("databases.unsupported_engines", Array.Empty<object>()), ObservationCandidate.Unknown("databases.exposure", SafeReason.NOT_SUPPORTED)],
            _ => null
        });
        Assert.Equal(AreaStatus.Ok, Backup(run).Status);
        Assert.Equal(AreaStatus.Ok, run.Snapshot.Areas.Single(a => a.Area == "DATABASES").Status);
    }

    private static NormalizedArea Backup(EngineScanResult run) => run.Snapshot.Areas.Single(a => a.Area == "BACKUP");
}
