using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Engine;

public class EngineContractTests
{
    /// <summary>
    /// Each line holds a code, a severity and a timeframe, split on single spaces. The raw literal
    /// strips the indentation, so every line starts with the code.
    /// </summary>
    private const string Rules = """
        WP3-AV-PRODUCT HIGH IMMEDIATE
        WP3-AV-DISABLED HIGH IMMEDIATE
        WP3-AV-REALTIME HIGH IMMEDIATE
        WP3-AV-DEFINITIONS MEDIUM DAYS_7
        WP3-OS-UNSUPPORTED HIGH DAYS_30
        WP3-WINDOWS-REBOOT LOW DAYS_7
        WP3-FIREWALL HIGH IMMEDIATE
        WP3-SMB1 HIGH DAYS_7
        WP3-GUEST MEDIUM DAYS_7
        WP3-INSECURE-GUEST MEDIUM DAYS_7
        WP3-BACKUP-FAILED HIGH IMMEDIATE
        WP3-BACKUP-STALE HIGH DAYS_7
        WP3-OFFICE-UNSUPPORTED MEDIUM DAYS_30
        WP3-BROWSER-UNSUPPORTED MEDIUM DAYS_30
        WP3-DATABASE-UNSUPPORTED HIGH DAYS_30
        WP3-WIFI-WEAK HIGH IMMEDIATE
        """;

    [Fact]
    public void ShippedContract()
    {
        var contract = SecurityEngineContract.Current;
        Assert.Equal(9, contract.Areas.Length);
        Assert.Equal(16, contract.Findings.Length);

        var texts = new HashSet<string>();
        foreach (var rule in Rules.Split('\n').Select(l => l.Split(' ')))
        {
            var finding = Msp.FromContract(rule[0], "test");
            Assert.Equal((rule[1], rule[2]), (finding.Severity.ToString(), finding.Timeframe.ToString()));
            // Each finding must have its own fact text. A duplicate fails with the rule code as
            // the message.
            Assert.True(texts.Add(finding.ExactFact), rule[0]);
        }
        // No shipped finding may use this generic sentence as its fact.
        Assert.DoesNotContain("Potvrđen bezbjednosni nalaz.", texts);

        // Every primary and secondary key of every area must come from a module the V3 engine runs
        // locally.
        var local = CollectorCatalog.Entries.Where(e => SecurityEngineV3.LocalModules.Contains(e.Module)).Select(e => e.Key).ToHashSet();
        Assert.All(contract.Areas.SelectMany(a => a.Primary.Concat(a.Secondary)), key => Assert.Contains(key, local));
    }
}
