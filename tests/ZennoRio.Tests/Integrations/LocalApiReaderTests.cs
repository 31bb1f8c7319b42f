/*
 * Runs the Duplicati, UrBackup, Veeam, NetBox and Acronis readers against an in-memory HTTP
 * handler that answers each request from its path and query. Read dispatches a tool to its reader
 * with that handler, and the success theory routes it through ToolIntegrationCollector to check
 * the result row and its data kind. Other tests call the readers directly to see how a 401, a
 * NetBox reply without an API version, or an Acronis activity for another host map to error codes.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

/// <summary>The local backup and registry APIs, each on its reader's test handler, through the collector.</summary>
public class LocalApiReaderTests
{
    /// <summary>
    /// The Veeam tool and its reply share this job id, so the session in the reply belongs to the
    /// configured job.
    /// </summary>
    const string JobId = "6f1d5a34-0c1b-4d2e-9a3f-2b7c8d9e0f11";
    /// <summary>
    /// The UrBackup replies name this machine, whatever it is called.
    /// </summary>
    static readonly string Machine = Environment.MachineName;
    /// <summary>
    /// Unix seconds this many minutes before now; Unix(50) is fifty minutes ago.
    /// </summary>
    static long Unix(double minutesAgo) => DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToUnixTimeSeconds();

    static IntegrationTool Tool(string provider) => provider switch
    {
        "NETBOX" => Fixtures.NetBox,
        "ACRONIS_TASKS" => Fixtures.Acronis,
        "VEEAM_VBR" => Fixtures.Api(provider, JobId),
        _ => Fixtures.Api(provider)
    };

    /// <summary>
    /// One canned body per provider and path, with every time set within the last hour.
    /// </summary>
    static string Reply(string provider, string path) => provider switch
    {
        "DUPLICATI" when path.Contains("/log") => new JsonArray(new JsonObject { ["Type"] = "Result", ["Message"] = new JsonObject
            {
                ["MainOperation"] = "Backup", ["BeginTime"] = Fixtures.Ago(60), ["EndTime"] = Fixtures.Ago(50), ["ParsedResult"] = "Success",
                ["ErrorsActualLength"] = 0, ["WarningsActualLength"] = 0, ["FilesWithError"] = 0, ["NotProcessedFiles"] = 0, ["TooLargeFiles"] = 0,
                ["PartialBackup"] = false, ["Dryrun"] = false, ["Interrupted"] = false
            }.ToJsonString() }).ToJsonString(),
        "DUPLICATI" => $$$"""{"Backup":{"ID":"1","Name":"Documents","Metadata":{"LastBackupStarted":"{{{Fixtures.Ago(60)}}}","LastBackupFinished":"{{{Fixtures.Ago(50)}}}"} } }""",
        "URBACKUP" when path.Contains("a=status") => $$$"""{"status":[{"id":1,"name":"{{{Machine}}}","online":true,"lastseen":{{{Unix(1)}}},"lastbackup":{{{Unix(50)}}},"file_ok":true}]}""",
        "URBACKUP" => $$$"""{"lastacts":[{"clientid":1,"name":"{{{Machine}}}","del":false,"restore":0,"image":0,"id":5,"backuptime":{{{Unix(60)}}},"duration":600,"size_bytes":4096}]}""",
        "VEEAM_VBR" => $$$"""{"data":[{"jobId":"{{{JobId}}}","sessionType":"BackupJob","id":"0b6a1c2d-3e4f-4a5b-8c7d-9e0f1a2b3c4d","name":"Nightly","state":"Stopped","result":{"result":"Success","isCanceled":false},"progressPercent":100,"creationTime":"{{{Fixtures.Ago(60)}}}","endTime":"{{{Fixtures.Ago(50)}}}"}],"pagination":{"total":1,"count":1,"skip":0,"limit":1}}""",
        "NETBOX" when path.Contains("/devices/") => $$$"""{"id":7,"tenant":{"id":3},"name":"pc-7","serial":"SN7","last_updated":"{{{Fixtures.Ago(60)}}}"}""",
        "NETBOX" => """{"id":8,"device":{"id":7},"primary_mac_address":{"mac_address":"AA:BB:CC:DD:EE:02"}}""",
        _ => $$$"""{"items":[{"id":"act-1","type":"backup","state":"completed","result":{"code":"ok"},"createdAt":"{{{Fixtures.Ago(60)}}}","startedAt":"{{{Fixtures.Ago(60)}}}","completedAt":"{{{Fixtures.Ago(50)}}}","tenant":{"id":"1001","uuid":"6f1d5a34-0c1b-4d2e-9a3f-2b7c8d9e0f11"},"resource":{"id":"res-1","name":"{{{Fixtures.Host}}}"},"policy":{"id":"pol-1"}}]}"""
    };

    /// <summary>
    /// Acronis is the fallback, so any other provider name goes to the Acronis reader.
    /// </summary>
    static Task<ToolReadResult> Read(IntegrationTool tool, Handler handler, CancellationToken ct) => tool.Provider switch
    {
        "DUPLICATI" => DuplicatiInventory.Read(tool, ct, handler),
        "URBACKUP" => UrBackupInventory.Read(tool, ct, handler),
        "VEEAM_VBR" => VeeamVbrInventory.Read(tool, ct, handler),
        "NETBOX" => NetBoxInventory.Read(tool, ct, handler, ["aa-bb-cc-dd-ee-02"]),
        _ => AcronisInventory.Read(tool, Fixtures.Host, ct, handler)
    };

    [Theory]
    [InlineData("DUPLICATI", "BACKUP_JOB")]
    [InlineData("URBACKUP", "BACKUP_CLIENT")]
    [InlineData("VEEAM_VBR", "BACKUP_VBR_JOB")]
    [InlineData("NETBOX", "ASSET_REGISTRY")]
    [InlineData("ACRONIS_TASKS", "BACKUP_ACTIVITY")]
    public async Task ExpectedRepliesAreAccepted(string provider, string kind)
    {
        // Every request gets 200 with the body chosen by its path and query.
        var handler = new Handler(request => (HttpStatusCode.OK, Reply(provider, request.RequestUri!.PathAndQuery)));
        // The runner ignores its middle argument and sends each tool to its reader with the test
        // handler.
        var envelope = await new ToolIntegrationCollector(new Runner((tool, _, ct) => Read(tool, handler, ct))).Collect([Tool(provider)], Fixtures.Host, CancellationToken.None);
        var row = envelope["results"]![0]!;
        // A success row has no errorCode, so the null-conditional read gives null.
        Assert.Equal((provider, "SUCCESS", null), (row["provider"]!.GetValue<string>(), row["status"]!.GetValue<string>(), row["errorCode"]?.GetValue<string>()));
        Assert.Equal(kind, row["data"]!["kind"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("DUPLICATI")]
    [InlineData("URBACKUP")]
    [InlineData("VEEAM_VBR")]
    [InlineData("NETBOX")]
    [InlineData("ACRONIS_TASKS")]
    public async Task UnauthorizedIsPermissionRequired(string provider)
    {
        // A 401 maps to PERMISSION_REQUIRED for every provider.
        var read = await Read(Tool(provider), new Handler(_ => (HttpStatusCode.Unauthorized, "{}")), CancellationToken.None);
        Assert.Equal("PERMISSION_REQUIRED", read.ErrorCode);
    }

    [Fact]
    public async Task NetBoxWithoutApiVersionIsUnavailable()
    {
        // The bodies are the ones that succeed above; only the missing NetBox API version makes
        // the read unavailable.
        var read = await Read(Fixtures.NetBox, new Handler(request => (HttpStatusCode.OK, Reply("NETBOX", request.RequestUri!.PathAndQuery)), netBoxVersion: false), CancellationToken.None);
        Assert.Equal("PROVIDER_UNAVAILABLE", read.ErrorCode);
    }

    [Fact]
    public async Task AcronisActivityOfAnotherHostIsAnIdentityMismatch()
    {
        // Only the resource name changes, so the mismatch comes from the host check alone.
        var handler = new Handler(_ => (HttpStatusCode.OK, Reply("ACRONIS_TASKS", "").Replace(Fixtures.Host, "other-host")));
        var read = await AcronisInventory.Read(Fixtures.Acronis, Fixtures.Host, CancellationToken.None, handler);
        Assert.Equal("DEVICE_IDENTITY_MISMATCH", read.ErrorCode);
        // The first request already carries the tenant id, so the activity list is asked for per
        // tenant.
        Assert.Contains("tenantId=1001", handler.Requests[0]);
    }
}
