using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Engine;

public class ResultProjectionTests
{
    [Fact]
    public async Task Free()
    {
        // The adverse scan gives 12 confirmed findings, 8 of them priority.
        var free = ResultProjection.Free((await AdverseProvider.Scan()).Snapshot, 3, "CRITICAL");
        Assert.Equal((12, 8), (free.TotalConfirmedFindingCount, free.PriorityFindingCount));

        // No Wi-Fi adapter: the Wi-Fi keys are not applicable, so NETWORK_LOCAL is not counted.
        var noWifi = (await AdverseProvider.Scan(p => p == ProbeCode.Wifi ? WifiMetadata.Read(() => false) : null)).Snapshot;
        Assert.Equal(AreaStatus.NotAvailable, noWifi.Areas.Single(a => a.Area == "NETWORK_LOCAL").Status);
        // Coverage is the mean confidence of the primary areas, rounded to three places.
        // NETWORK_LOCAL is left out here because it is NotAvailable.
        var counted = noWifi.Areas.Where(a => a.Primary && a.Area != "NETWORK_LOCAL").Average(a => a.Confidence);
        Assert.Equal(Math.Round(counted, 3), ResultProjection.Free(noWifi, 3, "CRITICAL").TechnicalEvidenceCoverage);
    }
}
