/*
 * Each test builds a ToolIntegrationCollector over a Runner from Runner.Returns, which yields a
 * fixed exit code, output and error, then checks the status and errorCode of the result row. Some
 * tests read runner.Calls to show a tool was never started, so refusals must happen before the
 * runner is invoked.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class ToolIntegrationCollectorTests
{
    /// <summary>
    /// Collects one tool for Fixtures.Host, checks that the envelope's schemaVersion is 1 and
    /// returns the first entry of results, so every test that uses it also pins the envelope
    /// version.
    /// </summary>
    static async Task<JsonNode> One(Runner runner, IntegrationTool tool)
    {
        var envelope = await new ToolIntegrationCollector(runner).Collect([tool], Fixtures.Host, CancellationToken.None);
        Assert.Equal(1, envelope["schemaVersion"]!.GetValue<int>());
        return envelope["results"]![0]!;
    }

    [Fact]
    public async Task ResticSnapshotsBecomeOneResult()
    {
        // The $$$ raw string interpolates only triple braces, so the JSON's single braces stay
        // literal; the snapshot names Fixtures.Host as its hostname.
        var json = $$$"""[{"id":"abc123","hostname":"{{{Fixtures.Host}}}","time":"{{{Fixtures.Ago(60)}}}","summary":{"backup_end":"{{{Fixtures.Ago(50)}}}","total_files_processed":10,"total_bytes_processed":2048}}]""";
        var row = await One(Runner.Returns(0, json), Fixtures.Restic);
        Assert.Equal("SUCCESS", row["status"]!.GetValue<string>());
        Assert.Equal("BACKUP_SNAPSHOTS", row["data"]!["kind"]!.GetValue<string>());
        Assert.Equal(1, row["data"]!["observedSnapshotCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task InvalidSetIsRefusedBeforeAnyRead()
    {
        var runner = Runner.Returns(0, "[]");
        // Listing the same tool twice is an error for the whole set: Collect throws with the
        // message CONFIG_INVALID instead of returning rows.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ToolIntegrationCollector(runner).Collect([Fixtures.Restic, Fixtures.Restic], Fixtures.Host, CancellationToken.None));
        Assert.Equal("CONFIG_INVALID", error.Message);
        Assert.Equal(0, runner.Calls);
    }

    [Fact]
    public async Task ResticVerifyIsUnsupportedWithoutRunning()
    {
        var runner = Runner.Returns(0, "[]");
        var tool = new IntegrationTool { Id = "verify", Provider = "RESTIC_VERIFY", Executable = @"C:\Tools\restic.exe", Sha256 = new string('a', 64), Repository = @"D:\repo", Password = "secret",
            VerificationSnapshotId = "abc123", VerificationFile = "/etc/hosts", VerificationSha256 = new string('c', 64), VerificationSizeBytes = 10 };
        var row = await One(runner, tool);
        Assert.Equal(("UNSUPPORTED", "PROVIDER_UNAVAILABLE"), (row["status"]!.GetValue<string>(), row["errorCode"]!.GetValue<string>()));
        Assert.Equal(0, runner.Calls);
    }

    /// <summary>
    /// The cases are no exit code with error TIMEOUT giving FAILED/TIMEOUT, exit 3 with a valid
    /// empty array giving PARTIAL/TOOL_FAILED, and exit 0 with an object where the array belongs
    /// giving FAILED/RESPONSE_INVALID.
    /// </summary>
    [Theory]
    [InlineData(null, null, "TIMEOUT", "FAILED", "TIMEOUT")]
    [InlineData(3, "[]", null, "PARTIAL", "TOOL_FAILED")]
    [InlineData(0, "{\"not\":\"an array\"}", null, "FAILED", "RESPONSE_INVALID")]
    public async Task RunnerOutcomesMapToStatus(int? exit, string? json, string? error, string status, string code)
    {
        var row = await One(Runner.Returns(exit, json, error), Fixtures.Restic);
        Assert.Equal((status, code), (row["status"]!.GetValue<string>(), row["errorCode"]!.GetValue<string>()));
    }

    [Fact]
    public async Task SmartctlExitStatusMustEqualExitCode()
    {
        // The runner exits with 0 while the JSON reports exit_status 4, and that disagreement
        // makes the row RESPONSE_INVALID.
        var row = await One(Runner.Returns(0, """{"smartctl":{"exit_status":4},"device":{"name":"/dev/pd0"}}"""), Fixtures.Smartctl(0));
        Assert.Equal("RESPONSE_INVALID", row["errorCode"]!.GetValue<string>());
    }

    [Fact]
    public async Task OutputOver256KiBIsResponseLimit()
    {
        // 256*1024 spaces inside brackets is 262,146 characters of well-formed JSON, two past 256
        // KiB, so the size alone gives FAILED/RESPONSE_LIMIT.
        var row = await One(Runner.Returns(0, "[" + new string(' ', 256 * 1024) + "]"), Fixtures.Restic);
        Assert.Equal(("FAILED", "RESPONSE_LIMIT"), (row["status"]!.GetValue<string>(), row["errorCode"]!.GetValue<string>()));
    }
}
