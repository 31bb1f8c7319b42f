using ZennoRio.SecurityCheck.Core;

namespace ZennoRio.Tests.Core;

public class ModuleCatalogTests
{
    static readonly string[] Modules = ["ENDPOINT", "WINDOWS_UPDATE", "ANTIVIRUS", "FIREWALL", "ENCRYPTION", "ACCESS", "OFFICE", "SOFTWARE", "DATABASES", "BACKUP", "CLOUD_SYNC", "WIFI", "NETWORK"];

    [Fact]
    public void WeightsFromCatalogDriveProgress()
    {
        var weights = ModuleCatalog.Weights(Modules);
        Assert.Equal(13, weights.Count);
        Assert.All(weights.Values, weight => Assert.Equal(2, weight));
        var progress = new WeightedProgress(weights);
        Assert.Equal(0, progress.Percent);
        progress.Set("ENDPOINT", 1);
        progress.Set("FIREWALL", 0.5);
        Assert.Equal(12, progress.Percent);
        foreach (var module in Modules) progress.Set(module, 1);
        Assert.Equal(100, progress.Percent);
    }
}
