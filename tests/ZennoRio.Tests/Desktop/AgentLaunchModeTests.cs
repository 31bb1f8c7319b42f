using ZennoRio.Security.Agent.Desktop;

namespace ZennoRio.Tests.Desktop;

public class AgentLaunchModeTests
{
    [Fact]
    public void Parse_PicksTrayWindowOrElevatedSetup_AndRefusesEverythingElse()
    {
        Assert.Equal(new AgentLaunchMode(true, true, false), AgentLaunchMode.Parse([]));
        Assert.Equal(new AgentLaunchMode(true, false, false), AgentLaunchMode.Parse(["--tray"]));
        Assert.Equal(new AgentLaunchMode(false, true, true), AgentLaunchMode.Parse(["--setup"]));
        Assert.Null(AgentLaunchMode.Parse(["--enroll"]));
        Assert.Null(AgentLaunchMode.Parse(["--tray", "--setup"]));
    }
}
