/*
 * Drives the Software, Office and Databases readers of DesktopCollectors from one in-memory
 * IMetadataSource and checks each reader's facts against its module catalog. Metadata holds plain
 * lists that the interface methods return as they are, and it looks up Office policies under an
 * application|section|value key. Names pulls one string field out of every row of an array fact,
 * so that order and filtering can be asserted briefly. Software is also checked at its size
 * bounds, Office across volume, subscription and absent installs, and Databases by how services,
 * listeners and instances are joined.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Providers;

public class DesktopCollectorsTests
{
    private sealed class Metadata : IMetadataSource
    {
        public List<InstalledProduct> Products { get; init; } = [];
        public List<OfficeConfiguration> Configurations { get; init; } = [];
        public List<OfficeLicense> Licenses { get; init; } = [];
        public Dictionary<string, int> Policies { get; init; } = [];
        public List<LocalService> ServiceRows { get; init; } = [];
        public List<LocalListener> ListenerRows { get; init; } = [];
        public List<(string, string)> Instances { get; init; } = [];
        public IReadOnlyList<InstalledProduct> Installed() => Products;
        public IReadOnlyList<OfficeConfiguration> OfficeConfigurations() => Configurations;
        public IReadOnlyList<OfficeLicense> OfficeLicenses() => Licenses;
        /// <summary>
        /// The key joins the three arguments with | exactly as the Office tests build their
        /// dictionary, so any difference in case or separator yields null.
        /// </summary>
        public int? OfficePolicy(string application, string section, string value) => Policies.TryGetValue($"{application}|{section}|{value}", out var v) ? v : null;
        public IReadOnlyList<LocalService> Services() => ServiceRows;
        public IReadOnlyList<LocalListener> Listeners() => ListenerRows;
        public IReadOnlyList<(string version, string edition)> SqlInstances() => Instances;
    }

    /// <summary>
    /// Fails the test by throwing if the fact has no value or a row lacks the field.
    /// </summary>
    private static string[] Names(ObservationCandidate fact, string field = "name") => [.. fact.Value!.AsArray().Select(r => r![field]!.GetValue<string>())];

    [Fact]
    public void Software_classifies_the_inventory_and_finds_tools_by_product_and_service()
    {
        var source = new Metadata
        {
            Products =
            [
                new("zeta tool", "1.0", ""), new("Google Chrome", "141.0.7390.65", "Google LLC"), new("AnyDesk", "9.0.4", "AnyDesk Software GmbH"),
                new("WireGuard", "0.5.3", "WireGuard LLC"), new("PostgreSQL 16", "16.4", "PostgreSQL Global Development Group"),
                new("Microsoft Dynamics NAV 2018", "11.0.19394.0", "Microsoft Corporation"), new("Veeam Agent for Microsoft Windows", "6.3.0.177", "Veeam Software Group GmbH"),
                new("Alpha", "", "Alpha Ltd"), new("Alpha", "", "alpha ltd")
            ],
            ServiceRows = [new("AnyDesk", "RUNNING", "AUTOMATIC", 10), new("tvnserver", "RUNNING", "AUTOMATIC", 11), new("Spooler", "RUNNING", "AUTOMATIC", 12)]
        };
        var facts = ProviderAssert.Valid(new DesktopCollectors(source).Software(), "SOFTWARE");
        // The inventory comes back sorted by name, and the two Alpha rows, whose publishers differ
        // only in case, collapse into one.
        Assert.Equal(["Alpha", "AnyDesk", "Google Chrome", "Microsoft Dynamics NAV 2018", "PostgreSQL 16", "Veeam Agent for Microsoft Windows", "WireGuard", "zeta tool"], Names(facts["software.inventory"]));
        // Alpha, matching no known signature, is classed UNKNOWN, ahead of a remote tool and a
        // browser.
        Assert.Equal(["UNKNOWN", "REMOTE", "BROWSER"], Names(facts["software.inventory"], "classification").Take(3));
        // AnyDesk is found both by product and by service yet listed once. TightVNC comes from the
        // tvnserver service alone, and Spooler is ignored.
        Assert.Equal(["AnyDesk", "TightVNC"], Names(facts["software.remote_tools"]));
        Assert.Equal(["WireGuard"], Names(facts["software.vpn_clients"]));
        // The database is reported under its product name without the major version.
        Assert.Equal(["PostgreSQL"], Names(facts["software.database_products"]));
        // Backup products get their provider code next to the raw name, version and publisher.
        Assert.Equal("""[{"code":"VEEAM","name":"Veeam Agent for Microsoft Windows","version":"6.3.0.177","publisher":"Veeam Software Group GmbH"}]""", facts["software.backup_products"].Value!.ToJsonString());
        Assert.Equal("""[{"signatureCode":"MS_DYNAMICS_NAV_2018","product":"Microsoft Dynamics NAV 2018","signatureVersion":1,"version":"11.0.19394.0"}]""", facts["software.business_signatures"].Value!.ToJsonString());
        // Service names map to remote tools, including a name that carries a numeric suffix, while
        // an unrelated service gives null.
        Assert.Equal(["RealVNC Server", "Chrome Remote Desktop", "TeamViewer", null], new[] { "vncserver", "CHROMOTING", "TeamViewer15", "Spooler" }.Select(RegistryMetadataSource.RemoteForService));
    }

    [Fact]
    public void Software_inventory_past_its_bound_is_unknown()
    {
        // 513 entries exceed the inventory bound, so the whole inventory turns unknown.
        var facts = ProviderAssert.Valid(new DesktopCollectors(new Metadata { Products = [.. Enumerable.Range(0, 513).Select(i => new InstalledProduct($"Tool {i}", "1.0", "Vendor"))] }).Software(), "SOFTWARE");
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, facts["software.inventory"].Reason);
        // The backup registry has a tighter bound and throws rather than returning a reason, and
        // 101 Veeam entries trip it.
        Assert.Throws<InvalidDataException>(() => BackupProviderRegistry.Inventory(Enumerable.Range(0, 101).Select(i => new InstalledProduct("Veeam Agent for Microsoft Windows", $"6.{i}", "Veeam Software AG"))));
    }

    [Fact]
    public void Office_reads_edition_activation_and_policies()
    {
        var policies = new Dictionary<string, int>();
        // Word, Excel and PowerPoint get identical settings, because the macro policy is decided
        // only when they agree, as the edit at the end of this test shows.
        foreach (var app in new[] { "word", "excel", "powerpoint" })
        {
            policies[$"{app}|security|vbawarnings"] = 4;
            foreach (var name in new[] { "disableinternetfilesinpv", "disableattachmentsinpv", "disableunsafelocationsinpv" }) policies[$"{app}|security\\protectedview|{name}"] = 0;
            policies[$"{app}|security|blockcontentexecutionfrominternet"] = 1;
            policies[$"{app}|security\\trusted locations|alllocationsdisabled"] = 0;
        }
        // The configuration lists two product IDs. Only ProPlus is asserted, as the first
        // inventory row, with its release taken from the ID and its channel from the update URL.
        var source = new Metadata
        {
            Configurations = [new("ProPlus2021Volume,VisioPro2021Volume", "16.0.14332.20812", "x64", "http://officecdn.microsoft.com/pr/55336B82-A18D-4DD6-B5F6-9E5095C314A6/")],
            Licenses = [new(1, "Office 21, Office21ProPlus2021VL_KMS_Client_AE edition, VOLUME_KMSCLIENT channel", 259200), new(1, "Office 21, Office21VisioPro2021VL_KMS_Client_AE edition", 259200)],
            Policies = policies
        };
        var facts = ProviderAssert.Valid(new DesktopCollectors(source).Office(), "OFFICE");
        Assert.Equal("""{"edition":"ProPlus","release":"2021","version":"16.0.14332.20812","architecture":"X64","updateChannel":"Monthly Enterprise"}""", facts["office.inventory"].Value![0]!.ToJsonString());
        // The grace value is divided down to days: 259200 / 1440 = 180.
        Assert.Equal(("ACTIVATED", "VOLUME", 180.0), (facts["office.activation.state"].Value!.GetValue<string>(), facts["office.activation.channel"].Value!.GetValue<string>(), facts["office.activation.grace_days"].Value!.GetValue<double>()));
        // vbawarnings 4 in every application gives BLOCKED, and all three protected-view disable
        // flags at 0 leave protected view on.
        Assert.Equal(("BLOCKED", true), (facts["office.macro_policy"].Value!.GetValue<string>(), facts["office.protected_view"].Value!.GetValue<bool>()));
        Assert.Equal("""{"blockInternet":true,"trustedLocationsAllDisabled":false}""", facts["office.security_policies"].Value!.ToJsonString());

        // The same dictionary instance backs source, so the new collector sees this edit, and one
        // application that disagrees leaves the macro policy unknown.
        policies["excel|security|vbawarnings"] = 1;
        Assert.Equal(SafeReason.PROVIDER_UNAVAILABLE, ProviderAssert.Valid(new DesktopCollectors(source).Office(), "OFFICE")["office.macro_policy"].Reason);
    }

    [Fact]
    public void Office_subscription_has_no_activation_state_and_no_office_is_not_applicable()
    {
        // A retail O365 ID with no licenses gets an edition named from the ID and the SUBSCRIPTION
        // channel, but no readable activation state.
        var facts = ProviderAssert.Valid(new DesktopCollectors(new Metadata { Configurations = [new("O365ProPlusRetail", "16.0.19127.20154", "x86", null)] }).Office(), "OFFICE");
        Assert.Equal(("Microsoft 365 Apps for enterprise", "SUBSCRIPTION"), (facts["office.inventory"].Value![0]!["edition"]!.GetValue<string>(), facts["office.activation.channel"].Value!.GetValue<string>()));
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["office.activation.state"].Reason);

        facts = ProviderAssert.Valid(new DesktopCollectors(new Metadata { Products = [new("Microsoft Edge", "141.0", "Microsoft Corporation")] }).Office(), "OFFICE");
        // With no Office configuration the inventory is a known empty array, while every other
        // Office key is not applicable.
        Assert.Equal("[]", facts["office.inventory"].Value!.ToJsonString());
        Assert.All(facts.Values.Where(f => f.Key != "office.inventory"), f => Assert.Equal(SafeReason.NOT_APPLICABLE, f.Reason));
    }

    [Fact]
    public void Databases_pair_services_instances_and_listeners()
    {
        var source = new Metadata
        {
            Products = [new("MySQL Server 8.0", "8.0.36", "Oracle Corporation"), new("Firebird 3.0.11", "3.0.11", "Firebird Project")],
            ServiceRows = [new(@"MSSQL$SQLEXPRESS", "RUNNING", "AUTOMATIC", 100), new("MySQL80", "STOPPED", "MANUAL", 0), new("Spooler", "RUNNING", "AUTOMATIC", 5)],
            ListenerRows = [new(100, 1433, false), new(100, 1434, true), new(5, 9100, false)],
            Instances = [("16.0.1000.6", "Express Edition (64-bit)")]
        };
        var facts = ProviderAssert.Valid(new DesktopCollectors(source).Databases(), "DATABASES");
        var rows = facts["databases.engines"].Value!.AsArray().Select(r => $"{r!["engine"]}|{r["version"]}|{r["serviceState"]}|{r["startup"]}|{r["port"]}|{r["exposure"]}");
        // Services are joined to listeners by process ID. The SQL Express service, process 100,
        // gives one row per listening port, each with the version from SqlInstances. Stopped
        // MySQL, process 0, has no port. Firebird has a product but no service, so it reads
        // NOT_INSTALLED with UNKNOWN startup. Spooler and its port 9100 drop out.
        Assert.Equal(["SQL_EXPRESS|16.0.1000.6|RUNNING|AUTOMATIC|1433|UNKNOWN", "SQL_EXPRESS|16.0.1000.6|RUNNING|AUTOMATIC|1434|UNKNOWN", "MYSQL|8.0.36|STOPPED|MANUAL||UNKNOWN", "FIREBIRD|3.0.11|NOT_INSTALLED|UNKNOWN||UNKNOWN"], rows);
        // When engines are found, both the unsupported list and exposure are not supported. With
        // an empty source, the unsupported list is not applicable instead.
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["databases.unsupported_engines"].Reason);
        Assert.Equal(SafeReason.NOT_SUPPORTED, facts["databases.exposure"].Reason);
        Assert.Equal(SafeReason.NOT_APPLICABLE, ProviderAssert.Valid(new DesktopCollectors(new Metadata()).Databases(), "DATABASES")["databases.unsupported_engines"].Reason);
    }
}
