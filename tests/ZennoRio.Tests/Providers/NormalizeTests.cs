/*
 * Pins the mapping tables of Normalize: licensing status codes and channel strings, process
 * architecture, Security Center product states, and the filter that keeps Kaspersky antivirus
 * entries from the installed-products list.
 */
using System.Runtime.InteropServices;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class NormalizeTests
{
    [Fact]
    public void Licensing_values_map_to_states_and_channels()
    {
        // Two different codes both map to GRACE, and a null status is UNKNOWN.
        Assert.Equal(["NOT_ACTIVATED", "ACTIVATED", "GRACE", "GRACE", "NOTIFICATION", "UNKNOWN"], new int?[] { 0, 1, 2, 6, 5, null }.Select(Normalize.Activation));
        // Channels are found inside longer text, and TIMEBASED and null fall to UNKNOWN.
        Assert.Equal(["KMS", "VOLUME", "OEM", "RETAIL", "UNKNOWN", "UNKNOWN"], new[] { "Windows VOLUME_KMSCLIENT channel", "Office VOLUME_MAK", "OEM_DM channel", "RETAIL channel", "TIMEBASED", null }.Select(Normalize.Channel));
        Assert.Equal(["X64", "ARM64", "UNKNOWN"], new[] { Architecture.X64, Architecture.Arm64, Architecture.Wasm }.Select(Normalize.Architecture));
    }

    [Fact]
    public void Security_center_states_decide_protection_and_realtime()
    {
        Assert.True(Normalize.AnyProtection([2, 0]));
        Assert.False(Normalize.AnyProtection([1, 3]));
        // One unrecognized state makes the answer null even beside a known one, and an empty list
        // is null rather than false.
        Assert.Null(Normalize.AnyProtection([1, 5]));
        Assert.Null(Normalize.AnyProtection([]));
        Assert.True(Normalize.AggregateAntivirusActive(0, 0));
        // A nonzero second argument leaves the answer undecided.
        Assert.Null(Normalize.AggregateAntivirusActive(0, 1));
        Assert.Equal(new bool?[] { false, true, null }, new[] { 0, 1, 2 }.Select(Normalize.SignaturesUpToDate));
        Assert.True(Normalize.SecurityCenterRealtime([(false, 0)], false, null));
        // Defender's own row does not count as on; its status decides while it is active.
        Assert.False(Normalize.SecurityCenterRealtime([(true, 0)], true, false));
        // Neither row counts as on here, so the result is false rather than null.
        Assert.False(Normalize.SecurityCenterRealtime([(false, 1), (true, 2)], false, null));
        // With no rows at all, realtime stays unknown.
        Assert.Null(Normalize.SecurityCenterRealtime([], false, null));
    }

    [Fact]
    public void Installed_antivirus_keeps_distinct_kaspersky_products_only()
    {
        // One entry is kept per name once whitespace is normalized, and only from a Kaspersky
        // publisher. The other-publisher copy and ESET are dropped, and the non-numeric version
        // beta becomes null.
        var products = Normalize.InstalledAntivirus([
            new("Kaspersky Endpoint Security for Windows", "12.6.0.438", "AO Kaspersky Lab"),
            new("Kaspersky  Endpoint Security for Windows ", "12.6.0.438", "AO Kaspersky Lab"),
            new("Kaspersky Total Security", "beta", "Kaspersky"),
            new("Kaspersky Endpoint Security for Windows", "12.6.0.438", "Someone Else"),
            new("ESET Endpoint Security", "11.0", "ESET, spol. s r.o.")]);
        Assert.Equal([("Kaspersky Endpoint Security for Windows", "12.6.0.438"), ("Kaspersky Total Security", null)], products.Select(p => (p.Name, (string?)p.Version)));
    }
}
