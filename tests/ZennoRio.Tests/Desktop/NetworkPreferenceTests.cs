using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Desktop;

public class NetworkPreferenceTests
{
    /// <summary>
    /// Each call gets a fresh temp directory. A null json writes no preference file, which tests
    /// the missing-file case.
    /// </summary>
    static string Settings(string? json)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        if (json is not null) File.WriteAllText(Path.Combine(directory, "network-preference.json"), json);
        return directory;
    }

    /// <summary>
    /// A missing file means allowed. An extra field, another schema version or unparsable text all
    /// read as not allowed.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("""{"schemaVersion":1,"allowed":true}""", true)]
    [InlineData("""{"schemaVersion":1,"allowed":false}""", false)]
    [InlineData("""{"schemaVersion":1,"allowed":true,"scope":"all"}""", false)]
    [InlineData("""{"schemaVersion":2,"allowed":true}""", false)]
    [InlineData("not json", false)]
    public void Allowed_ReadsOnlyTheExactShape_AndFailsClosed(string? json, bool allowed) =>
        Assert.Equal(allowed, NetworkMonitoringPreference.Allowed(Settings(json)));

    [Fact]
    public void Allowed_IsFalseWithoutTheSettingsDirectory() =>
        Assert.False(NetworkMonitoringPreference.Allowed(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
}
