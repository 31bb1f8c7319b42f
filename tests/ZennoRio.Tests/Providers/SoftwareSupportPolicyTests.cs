/*
 * Checks SoftwareSupportPolicy.Observe, which rates matched products against a dated maintenance
 * catalog and returns one SOFTWARE fact. It also checks SoftwareMaintenance.Evaluate, which gives
 * the per-product verdict behind that fact. Match builds a ProductMatch whose code doubles as its
 * name.
 */
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class SoftwareSupportPolicyTests
{
    private static ProductMatch Match(string code, string? version) => new(code, code, "RISK_SOFTWARE", version!, "VENDOR", "X64");

    [Fact]
    public void Observe_rates_each_product_against_the_maintenance_catalog_of_the_day()
    {
        var day = new DateOnly(2026, 10, 20);
        // On the chosen day, 25.01 is supported, while 25.00 is older in a known branch yet rated
        // UNKNOWN. The Reader version is unsupported, and a null version or an unlisted product is
        // UNKNOWN. Every row carries the same catalog tag.
        var fact = SoftwareSupportPolicy.Observe("software.risk_software_support", [Match("7ZIP", "25.01"), Match("7ZIP", "25.00"), Match("READER", "11.0.23"), Match("JAVA", null), Match("UNLISTED", "1.0")], day);
        CollectorCatalog.Validate(fact, "SOFTWARE");
        var rows = fact.Value!.AsArray().Select(r => (r!["version"]!.GetValue<string>(), r["status"]!.GetValue<string>(), r["evidenceVersion"]!.GetValue<string>())).ToArray();
        Assert.Equal([("25.01", "SUPPORTED", "vendor-current-2026-10-09"), ("25.00", "UNKNOWN", "vendor-current-2026-10-09"), ("11.0.23", "UNSUPPORTED", "vendor-current-2026-10-09"), ("UNKNOWN", "UNKNOWN", "vendor-current-2026-10-09"), ("1.0", "UNKNOWN", "vendor-current-2026-10-09")], rows);
        Assert.Equal(("UPDATE_AVAILABLE", "OLDER_IN_KNOWN_BRANCH"), (SoftwareMaintenance.Evaluate("7ZIP", "25.00", day).UpdateStatus, SoftwareMaintenance.Evaluate("7ZIP", "25.00", day).Reason));
    }

    [Fact]
    public void Outside_the_catalog_window_or_without_products_nothing_is_rated()
    {
        // A later day lies outside the catalog window and nothing is rated. An earlier day is also
        // reported as CATALOG_EXPIRED.
        Assert.Equal(SafeReason.NOT_SUPPORTED, SoftwareSupportPolicy.Observe("software.browser_support", [Match("CHROME", "141.0.7390.65")], new DateOnly(2026, 12, 15)).Reason);
        Assert.Equal("CATALOG_EXPIRED", SoftwareMaintenance.Evaluate("CHROME", "141.0.7390.65", new DateOnly(2026, 10, 8)).Reason);
        // An empty product list is not applicable rather than unknown.
        Assert.Equal(SafeReason.NOT_APPLICABLE, SoftwareSupportPolicy.Observe("software.browser_support", [], new DateOnly(2026, 10, 20)).Reason);
    }
}
