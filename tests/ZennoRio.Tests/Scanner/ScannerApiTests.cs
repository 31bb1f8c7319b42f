/*
 * Runs ScannerApi end to end against CheckApiStandIn, an in-process cloud that records requests
 * and stored items, with session state kept in JsonStateStore. Configure makes, in order, the
 * calls that must precede a scan, and Run fakes an engine result. The tests then upload, retry
 * after a failure, recover from a revoked token and fetch a report request. Because the store is
 * shared, a second ScannerApi built over it resumes where the first stopped, which is how a
 * restart is modeled.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.Cloud;
using ZennoRio.Security.Engine;
using ZennoRio.Security.Scanner;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.Tests.Scanner;

/// <summary>The scanner's session kept as a JSON round trip, as the DPAPI store keeps it.</summary>
sealed class JsonStateStore : IScannerStateStore
{
    /// <summary>
    /// Only the serialized text is held, so Load returns a fresh copy and any state that does not
    /// survive a JSON round trip shows up as a test failure.
    /// </summary>
    string? json;
    public ScannerState? Load() => json is null ? null : JsonSerializer.Deserialize<ScannerState>(json);
    public void Save(ScannerState state) => json = JsonSerializer.Serialize(state);
    public void Clear() => json = null;
}

public class ScannerApiTests
{
    static readonly CancellationToken None = CancellationToken.None;
    readonly CheckApiStandIn cloud = new(SecurityEngineV3.LocalModules);
    readonly JsonStateStore store = new();

    // Without it the scanner's logs would land in the working directory on Linux.
    public ScannerApiTests() => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"));

    ScannerApi Api() => new(cloud, store);
    /// <summary>
    /// The null-forgiving operator throws if no session is stored, so this is read only after
    /// Start.
    /// </summary>
    string CheckId => store.Load()!.CheckId;

    /// <summary>Start, new company, association, questionnaire, computer age, scope: the scan may begin.</summary>
    async Task Configure(ScannerApi api)
    {
        await api.Start("ME", "MNE", None);
        await api.NewCompany("ACME d.o.o.", "02345678", "Podgorica", "Ana Anić", "Ana@Acme.example", "", "", None);
        // The identity is disposed when Configure returns, after Associate has used it.
        using var identity = new CompanyDeviceIdentity(Guid.NewGuid().ToString("D"), RandomNumberGenerator.GetBytes(32));
        await api.Associate(null, "Sjedište", true, false, identity, None);
        await api.Questionnaire(new JsonArray(new JsonObject { ["code"] = "BACKUP_FREQUENCY", ["value"] = "NEVER" }, new JsonObject { ["code"] = "REMOTE_ACCESS_CONTROLLED", ["value"] = "YES" }), None);
        api.SaveComputerAge("FIVE_PLUS");
        await api.Configure("Sjedište", false, None);
        api.BeginLocalScan();
    }

    /// <summary>FIREWALL completed with 80 observations, ANTIVIRUS partial with one.</summary>
    static EngineScanResult Run()
    {
        // The 80 observations cycle through these three keys by i % 3, so the keys repeat.
        string[] keys = ["firewall.domain.enabled", "firewall.private.enabled", "firewall.public.enabled"];
        CollectorResult Result(string module, string status, IEnumerable<ObservationCandidate> observations) => new(module, status, [.. observations], [], 1, false, SafeReason.NONE);
        return new(new(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "COMPLETED", [], [], 0, [], []), new Dictionary<string, CollectorResult>
        {
            ["FIREWALL"] = Result("FIREWALL", "COMPLETED", Enumerable.Range(0, 80).Select(i => ObservationCandidate.Known(keys[i % 3], true))),
            ["ANTIVIRUS"] = Result("ANTIVIRUS", "PARTIAL", [ObservationCandidate.Known("antivirus.enabled", true)])
        });
    }

    /// <summary>
    /// The expected stored order: the 80 firewall observations arrive as two observations items,
    /// antivirus as one, and computer-profile comes last.
    /// </summary>
    static readonly string[] Items = ["modules/FIREWALL/start", "observations", "observations", "modules/FIREWALL/complete", "modules/ANTIVIRUS/start", "observations", "modules/ANTIVIRUS/complete", "computer-profile"];

    [Fact]
    public async Task WholeCheck()
    {
        var api = Api();
        await Configure(api);
        // The extra windows-inventory item in this test goes with this report object, while the
        // retry test passes none and stores Items alone.
        api.PersistLocalResult(Run(), new JsonObject { ["schemaVersion"] = 1, ["sections"] = new JsonArray(), ["facts"] = new JsonArray() });
        await api.Upload(Run(), None);
        var result = await api.Result(None);

        Assert.Equal("COMPLETED", store.Load()!.Stage);
        Assert.Equal([.. Items, "windows-inventory"], cloud.Stored(CheckId));
        Assert.Equal("1.0.1", cloud.Requests[0].Body!["appVersion"]!.GetValue<string>());
        // Requests under the check's own path must carry the stored token as bearer, and every
        // other request none.
        Assert.All(cloud.Requests, r => Assert.Equal(r.Path.StartsWith($"/api/v1/checks/{CheckId}/", StringComparison.Ordinal) ? store.Load()!.Token : null, r.Bearer));
        Assert.Equal((50, "HIGH_RISK"), (result["overallScore"]!.GetValue<int>(), result["riskLabel"]!.GetValue<string>()));
    }

    [Fact]
    public async Task UploadRetryAfterRestart()
    {
        var api = Api();
        await Configure(api);
        // Three 503 replies exhaust Upload's attempts on the first observations item, so it
        // throws.
        cloud.FailNext("/observations", 3, HttpStatusCode.ServiceUnavailable);
        await Assert.ThrowsAsync<ScannerApiException>(() => api.Upload(Run(), None));
        Assert.Equal("UPLOAD_UNAVAILABLE", api.SafeErrorCode);

        // A new ScannerApi over the same store stands for a restart and sees the pending upload.
        var restarted = Api();
        Assert.True(restarted.CanRetryUpload);
        await restarted.Retry(None);
        Assert.Equal("COMPLETED", store.Load()!.Stage);
        Assert.Equal(Items, cloud.Stored(CheckId));
        // The failed item is resent under the key it was first sent with.
        Assert.Equal([4, 1, 1], cloud.Requests.Where(r => r.Path.EndsWith("/observations", StringComparison.Ordinal)).GroupBy(r => r.IdempotencyKey).Select(g => g.Count()));
    }

    [Fact]
    public async Task InvalidTokenClearsState()
    {
        var api = Api();
        await api.Start("ME", "MNE", None);
        var revoked = CheckId;
        cloud.RevokeToken(revoked);
        // With the token revoked and nothing past Start, a fresh check replaces the old one.
        await api.Start("ME", "MNE", None, reusePendingNewCompany: true);
        Assert.NotEqual(revoked, CheckId);
        Assert.Equal("STARTED", store.Load()!.Stage);

        await Configure(api);
        api.PersistLocalResult(Run());
        cloud.RevokeToken(CheckId);
        // Once a local result awaits upload, a revoked token is raised as INVALID_TOKEN and the
        // pending stage is kept instead of starting over.
        var error = await Assert.ThrowsAsync<ScannerApiException>(() => api.Start("ME", "MNE", None, reusePendingNewCompany: true));
        Assert.Equal("INVALID_TOKEN", error.Code);
        Assert.Equal("UPLOAD_PENDING", store.Load()!.Stage);
    }

    [Fact]
    public async Task ReportRequestReady()
    {
        var api = Api();
        await api.Start("ME", "MNE", None);
        var reply = await api.RecordReportRequest(None);
        Assert.Equal("RECORDED", reply["requestStatus"]!.GetValue<string>());
        // Polls at most three more times until documentStatus becomes READY.
        for (var poll = 0; poll < 3 && reply["documentStatus"]!.GetValue<string>() != "READY"; poll++) reply = await api.ReadReportRequest(None);
        var proforma = ScannerProforma.Read(reply);
        // The proforma bytes must begin with the PDF signature, and the file name embeds the
        // public check ID.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(proforma.Bytes, 0, 5));
        Assert.Equal($"predracun-{store.Load()!.PublicCheckId}.pdf", proforma.FileName);
    }
}
