/*
 * Checks that CloudSyncCollector lists a sync product when it is found either as an installed
 * entry or as a running process, and that an empty match or a source failure becomes a reason. The
 * fake Source takes installed products and running process names through its primary constructor,
 * and its Failure makes Installed throw.
 */
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class CloudSyncCollectorTests
{
    private sealed class Source(InstalledProduct[] installed, params string[] running) : ICloudSyncSource
    {
        public Exception? Failure { get; init; }
        public IReadOnlyList<InstalledProduct> Installed() => Failure is null ? installed : throw Failure;
        public bool Running(string processName) => running.Contains(processName);
    }

    [Fact]
    public void Installed_or_running_products_are_listed()
    {
        // OneDrive matches despite the doubled space in its publisher. The Dropbox entry with an
        // unrelated publisher counts as not installed, but its process still marks it as running.
        var fact = ProviderAssert.Valid(new CloudSyncCollector(new Source([new("Microsoft OneDrive", "25.1", "Microsoft  Corporation"), new("Dropbox", "1", "Someone")], "Dropbox")).Read(), "CLOUD_SYNC")["cloud_sync.products"];
        Assert.Equal("""[{"product":"ONEDRIVE","installed":true,"running":false,"syncState":"UNKNOWN"},{"product":"DROPBOX","installed":false,"running":true,"syncState":"UNKNOWN"}]""", fact.Value!.ToJsonString());
    }

    [Fact]
    public void No_product_or_a_failing_source_is_unknown()
    {
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, ProviderAssert.Valid(new CloudSyncCollector(new Source([new("Google Chrome", "1", "Google LLC")])).Read(), "CLOUD_SYNC")["cloud_sync.products"].Reason);
        // An access failure maps to PERMISSION_REQUIRED here, not to the INSUFFICIENT_RIGHTS
        // reason the backup collector uses.
        Assert.Equal(SafeReason.PERMISSION_REQUIRED, ProviderAssert.Valid(new CloudSyncCollector(new Source([]) { Failure = new UnauthorizedAccessException() }).Read(), "CLOUD_SYNC")["cloud_sync.products"].Reason);
    }
}
