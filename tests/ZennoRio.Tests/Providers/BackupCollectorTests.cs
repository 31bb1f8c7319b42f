/*
 * Exercises BackupCollector against an in-memory IBackupSource. ReadProviders turns installed
 * products, service states, per-product event logs and the File History state into one record per
 * known provider. ToObservations, or Read, then folds those records into BACKUP facts that
 * ProviderAssert.Valid checks against the catalog. Working builds the baseline machine, and the
 * later tests change or replace it to reach the failure and unknown paths.
 */
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class BackupCollectorTests
{
    /// <summary>
    /// Captured once, so the seeded event times and the reference time given to ToObservations come
    /// from the same instant and the ages work out to whole hours.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Setting Failure makes Installed, Events and FileHistory throw it, while Service keeps
    /// answering, so the failure tests reach the collector's exception mapping.
    /// </summary>
    private sealed class Source : IBackupSource
    {
        public List<InstalledProduct> Products { get; } = [];
        public Dictionary<string, BackupEvent[]> Log { get; } = [];
        public FileHistoryState History { get; init; } = new(false, false, null);
        public Exception? Failure { get; init; }
        public IReadOnlyList<InstalledProduct> Installed() => Failure is null ? Products : throw Failure;
        /// <summary>
        /// RUNNING is returned for these two names only, so the Windows backup provider reports
        /// NOT_INSTALLED.
        /// </summary>
        public string Service(string name) => name is "VeeamEndpointBackupSvc" or "fhsvc" ? "RUNNING" : "NOT_INSTALLED";
        public IReadOnlyList<BackupEvent> Events(string product) => Failure is null ? Log.GetValueOrDefault(product, []) : throw Failure;
        public FileHistoryState FileHistory() => Failure is null ? History : throw Failure;
    }

    private static Source Working()
    {
        var source = new Source { History = new(true, true, 2) };
        source.Products.Add(new("Veeam Agent for Microsoft Windows", "6.3.0.177", "Veeam Software Group GmbH"));
        // The assertions show three things about these Veeam entries: the entry five hours ahead
        // is not taken as a run, the entry whose first value is 7 is not counted, and the
        // nine-day-old failure falls outside the recent count. That leaves the -2h entry as last
        // run and last failure, and the -30h entry as last success.
        source.Log["VEEAM"] = [new(190, 0, 4, Now.AddHours(-30)), new(190, 0, 2, Now.AddHours(-2)), new(190, 0, 2, Now.AddDays(-9)), new(7, 0, 2, Now.AddHours(-1)), new(190, 0, 4, Now.AddHours(5))];
        source.Log["WINDOWS_BACKUP"] = [new(4, 0, 4, Now.AddHours(-50))];
        return source;
    }

    [Fact]
    public void Providers_read_detection_service_and_job_results()
    {
        var results = new BackupCollector(Working()).ReadProviders().ToDictionary(r => r.Product);
        // All five providers come back in this fixed order, whether detected or not.
        Assert.Equal(["VEEAM", "ACRONIS", "MACRIUM", "WINDOWS_BACKUP", "FILE_HISTORY"], results.Keys);
        var veeam = results["VEEAM"];
        Assert.Equal((true, "6.3.0.177", "RUNNING", true, "FAILED"), (veeam.ProductDetected, veeam.ProductVersion, veeam.ServiceState, veeam.JobDetected, veeam.JobState));
        Assert.Equal((Now.AddHours(-2), Now.AddHours(-30), Now.AddHours(-2), 1), (veeam.LastRunAt, veeam.LastSuccessAt, veeam.LastFailureAt, veeam.RecentFailureCount));
        Assert.Equal((BackupEvidenceLevel.LAST_SUCCESS, SafeReason.NONE), (veeam.EvidenceLevel, veeam.SafeReason));
        // Working has no Acronis product, so nothing is detected and the evidence level stays
        // NONE.
        Assert.Equal((false, false, BackupEvidenceLevel.NONE), (results["ACRONIS"].ProductDetected, results["ACRONIS"].JobDetected, results["ACRONIS"].EvidenceLevel));
        // Windows backup is detected from its event log alone, with no installed product behind
        // it.
        Assert.Equal((true, "SUCCESS", "NOT_INSTALLED"), (results["WINDOWS_BACKUP"].ProductDetected, results["WINDOWS_BACKUP"].JobState, results["WINDOWS_BACKUP"].ServiceState));
        Assert.Equal((true, true, "EXTERNAL_DISK", BackupEvidenceLevel.DESTINATION), (results["FILE_HISTORY"].ProductDetected, results["FILE_HISTORY"].JobDetected, results["FILE_HISTORY"].DestinationClass, results["FILE_HISTORY"].EvidenceLevel));
        var other = new Source();
        other.Products.AddRange([new("Acronis True Image 2021", "25.6", "Acronis International GmbH"), new("Macrium Reflect Free Edition", "8.0", "Paramount Software (UK) Ltd")]);
        // Product names that carry edition or year text still match their providers.
        Assert.Equal([true, true], new BackupCollector(other).ReadProviders().Where(r => r.Product is "ACRONIS" or "MACRIUM").Select(r => r.ProductDetected));
    }

    [Fact]
    public void Observations_report_the_latest_run_its_ages_and_the_destination()
    {
        var facts = ProviderAssert.Valid(BackupCollector.ToObservations(new BackupCollector(Working()).ReadProviders(), Now), "BACKUP");
        // Eight distinct keys: products, job_detected, last_job_state, last_success,
        // last_success_age_hours, last_failure, destination_class and recent_failure_count.
        Assert.Equal(8, facts.Count);
        // Only detected providers are listed, and File History, which has no job result, shows
        // UNKNOWN.
        Assert.Equal("""[{"product":"VEEAM","serviceState":"RUNNING","jobState":"FAILED"},{"product":"WINDOWS_BACKUP","serviceState":"NOT_INSTALLED","jobState":"SUCCESS"},{"product":"FILE_HISTORY","serviceState":"RUNNING","jobState":"UNKNOWN"}]""", facts["backup.products"].Value!.ToJsonString());
        Assert.True(facts["backup.job_detected"].Value!.GetValue<bool>());
        // The latest run across all providers is Veeam's failure two hours back, not the older
        // Windows backup success.
        Assert.Equal("FAILED", facts["backup.last_job_state"].Value!.GetValue<string>());
        Assert.Equal(Now.AddHours(-30).ToUniversalTime().ToString("O"), facts["backup.last_success"].Value!.GetValue<string>());
        // Now is the reference time, so the success 30 hours back gives exactly 30.
        Assert.Equal(30, facts["backup.last_success_age_hours"].Value!.GetValue<double>());
        Assert.Equal(Now.AddHours(-2).ToUniversalTime().ToString("O"), facts["backup.last_failure"].Value!.GetValue<string>());
        Assert.Equal("""["EXTERNAL_DISK"]""", facts["backup.destination_class"].Value!.ToJsonString());
        // ReadProviders counted one recent failure, yet the fact itself is reported as not
        // supported.
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["backup.recent_failure_count"].Reason);
    }

    [Theory]
    [InlineData(typeof(UnauthorizedAccessException), SafeReason.INSUFFICIENT_RIGHTS)]
    [InlineData(typeof(TimeoutException), SafeReason.TIMEOUT)]
    [InlineData(typeof(InvalidOperationException), SafeReason.COLLECTION_ERROR)]
    public void A_failing_source_leaves_every_key_unknown_with_its_reason(Type error, SafeReason reason)
    {
        // Activator needs a public parameterless constructor, and each of the three exception
        // types has one.
        var collector = new BackupCollector(new Source { Failure = (Exception)Activator.CreateInstance(error)! });
        // Every provider record loses its detection and carries the mapped reason.
        Assert.All(collector.ReadProviders(), p => Assert.Equal((null, reason), (p.ProductDetected, p.SafeReason)));
        Assert.All(ProviderAssert.Valid(collector.Read(), "BACKUP").Values, f => Assert.Equal(reason, f.Reason));
    }

    [Fact]
    public void An_unreadable_event_version_or_an_undecided_provider_leaves_the_products_unknown()
    {
        var source = Working();
        // A second field of 1 is an event version the collector cannot read, and it turns both the
        // products and the last-failure facts unknown.
        source.Log["VEEAM"] = [new(190, 1, 4, Now.AddHours(-1))];
        var facts = ProviderAssert.Valid(new BackupCollector(source).Read(), "BACKUP");
        Assert.Equal(SafeReason.UNSUPPORTED_VERSION, facts["backup.products"].Reason);
        Assert.Equal(SafeReason.UNSUPPORTED_VERSION, facts["backup.last_failure"].Reason);

        // With no products and a File History state made of nulls, no provider can be decided.
        facts = ProviderAssert.Valid(new BackupCollector(new Source { History = new(null, null, null) }).Read(), "BACKUP");
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, facts["backup.products"].Reason);
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["backup.job_detected"].Reason);
    }
}
