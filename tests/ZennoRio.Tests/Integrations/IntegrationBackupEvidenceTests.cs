using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class IntegrationBackupEvidenceTests
{
    static readonly string[] Keys = ["backup.products", "backup.job_detected", "backup.last_job_state", "backup.last_success", "backup.last_failure",
        "backup.last_success_age_hours", "backup.destination_class", "backup.recent_failure_count"];
    /// <summary>
    /// Every backup key starts unknown, so any value after Apply must come from the inventory.
    /// </summary>
    static CollectorResult Unknown => WindowsCollector.Result("BACKUP", Keys.Select(k => ObservationCandidate.Unknown(k)).ToArray(), 1, false);
    /// <summary>
    /// Wraps one provider row in the envelope that Apply reads. The row status is copied from the
    /// data's own status.
    /// </summary>
    static JsonObject Inventory(string provider, JsonObject data) => new()
    {
        ["extensions"] = new JsonObject { ["localIntegrations"] = new JsonObject { ["results"] = new JsonArray(new JsonObject
        { ["id"] = "x", ["provider"] = provider, ["status"] = data["status"]!.GetValue<string>(), ["errorCode"] = null, ["data"] = data }) } }
    };
    static JsonNode? Value(CollectorResult result, string key) => result.Observations.Single(o => o.Key == key).Value;

    [Fact]
    public void CompletedLocalUrBackupMarksAJob()
    {
        var now = DateTimeOffset.UtcNow;
        long ago = now.AddHours(-1).ToUnixTimeSeconds();
        var status = JsonNode.Parse($$$"""{"status":[{"id":1,"name":"{{{Fixtures.Host}}}"}]}""");
        // One completed file backup for the same client id and host, one hour old. It is not an
        // image, not a restore and not deleted.
        var actions = JsonNode.Parse($$$"""{"lastacts":[{"clientid":1,"name":"{{{Fixtures.Host}}}","del":false,"restore":0,"image":0,"id":5,"backuptime":{{{ago}}},"duration":60}]}""");
        var data = UrBackupInventory.Project(status, actions, Fixtures.Api("URBACKUP"), Fixtures.Host, now);
        Assert.IsType<JsonObject>(data["completedFile"]);
        var result = IntegrationBackupEvidence.Apply(Unknown, Inventory("URBACKUP", data), now);
        Assert.True(Value(result, "backup.job_detected")!.GetValue<bool>());
        // A completed file backup proves a job exists but sets no job state.
        Assert.Null(Value(result, "backup.last_job_state"));
    }

    [Fact]
    public void FailedDuplicatiRunSetsTheLastJobState()
    {
        var now = DateTimeOffset.UtcNow;
        // An error result that finished an hour ago and had file errors.
        var run = new JsonObject
        {
            ["MainOperation"] = "Backup", ["BeginTime"] = now.AddHours(-2).ToString("O"), ["EndTime"] = now.AddHours(-1).ToString("O"), ["ParsedResult"] = "Error",
            ["ErrorsActualLength"] = 2, ["FilesWithError"] = 1
        };
        var response = JsonNode.Parse("""{"Backup":{"ID":"1","Name":"Documents","Metadata":{}}}""");
        // The run is stored as JSON text inside a Result log entry.
        var logs = new JsonArray(new JsonObject { ["Type"] = "Result", ["Message"] = run.ToJsonString() });
        var data = DuplicatiInventory.Project(response, logs, Fixtures.Api("DUPLICATI"), now);
        var result = IntegrationBackupEvidence.Apply(Unknown, Inventory("DUPLICATI", data), now);
        Assert.Equal("FAILED", Value(result, "backup.last_job_state")!.GetValue<string>());
        // The failure time is taken from the run's end time, not its begin time.
        Assert.Equal(now.AddHours(-1).ToString("O"), Value(result, "backup.last_failure")!.GetValue<string>());
        Assert.True(Value(result, "backup.job_detected")!.GetValue<bool>());
    }
}
