using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Desktop;

public class DesktopStatusRulesTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    static LocalAgentStatus Fresh() => new("ENROLLED", "1.0.1", "PC-1", "Firma", LastContact: Now.AddMinutes(-1),
        HealthAt: Now.AddMinutes(-2), AssessmentAt: Now.AddMinutes(-30), Health: "OK",
        Collection: new CollectionDiagnostics(Now.AddMinutes(-30), 40, 0, 2, []));

    [Fact]
    public void DisplayState_FlagsServiceErrorAndUnconfirmedHealth()
    {
        Assert.Equal("CONNECTED", Fresh().DisplayState(Now));
        Assert.Equal("ATTENTION", (Fresh() with { State = "ERROR" }).DisplayState(Now));
        Assert.Equal("ATTENTION", (Fresh() with { Health = "UNKNOWN" }).DisplayState(Now));
    }

    [Fact]
    public void NetworkAndProtection_AreShownWhileFresh()
    {
        var network = new NetworkDiagnostics(true, 1, Now.AddMinutes(-5), 3, "COMPLETED");
        Assert.Equal("PASS", (Fresh() with { Network = network }).NetworkCollectorState(Now));

        var protection = new ProtectionStatus("OK", "ATTENTION", "CRITICAL", "UNKNOWN", "OK");
        Assert.Equal("OK", protection.Visible(protection.Antivirus, Now.AddMinutes(-19), Now));
        Assert.Equal("UNKNOWN", protection.Visible(protection.Antivirus, Now.AddMinutes(-21), Now));
    }

    [Fact]
    public void StatusLabels_NameUnknownCodes()
    {
        Assert.Equal("Nema potvrđenih podataka", AgentStatusLabels.Text(null));
        Assert.Equal("Potrebna provera · QUOTA", AgentStatusLabels.Text("QUOTA"));
    }
}
