using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.Cloud;
using ZennoRio.Security.Agent.UpdateCore;
using ZennoRio.Tests.UpdateCore;

namespace ZennoRio.Tests.Agent;

public class AgentUpdaterTests
{
    /// <summary>
    /// Offer publishes the public half of this key in trusted-keys.json under the id release-test,
    /// the same id the manifest is built with.
    /// </summary>
    static readonly ECDsa ReleaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    // The updater's own folder, as the agent computes it (Program Files on Windows).
    static readonly string UpdaterRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZennoRio", "SecurityAgentUpdater");
    /// <summary>
    /// The package holds the three agent files; the staging test checks that the dll comes out on
    /// extraction.
    /// </summary>
    static readonly byte[] Package = ReleaseTests.Zip("ZennoRio.Security.Agent.exe", "ZennoRio.Security.Agent.dll", "ZennoRio.Security.Agent.runtimeconfig.json");

    sealed record Staging(AgentApiStandIn Cloud, string Data, string Id, string ReleaseId);

    /// <summary>An enrolled agent whose update check is due, a trusted release key, and an offer signed with it.</summary>
    static async Task<Staging> Offer(byte[] served, string minimumUpdater = "1.0.1")
    {
        Directory.CreateDirectory(UpdaterRoot);
        File.WriteAllText(Path.Combine(UpdaterRoot, "trusted-keys.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["release-test"] = Convert.ToBase64String(ReleaseKey.ExportSubjectPublicKeyInfo()) }));
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        // The manifest is always built over the untampered Package, not over the served bytes.
        // That mismatch is what the hash test relies on.
        var manifest = ReleaseTests.Manifest("release-test", Package, minimumUpdater: minimumUpdater);
        var releaseId = JsonSerializer.Deserialize<ReleaseManifest>(manifest, Release.Json)!.ReleaseId;
        // The signature covers the raw manifest bytes in P1363 format, and the manifest travels
        // base64-encoded next to it.
        cloud.UpdateOffer = new JsonObject
        {
            ["updateAvailable"] = true, ["releaseId"] = releaseId, ["installAuthorized"] = true, ["manifest"] = Convert.ToBase64String(manifest),
            ["signature"] = Convert.ToBase64String(ReleaseKey.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        };
        cloud.Packages[releaseId] = served;
        var data = Directory.CreateTempSubdirectory().FullName;
        // The saved state names the agent and holds a time one minute in the past, which makes the
        // update check due as soon as the updater starts.
        Release.Atomic(Path.Combine(data, "update-state.json"), new global::ZennoRio.Security.Agent.UpdateState(id, DateTimeOffset.UtcNow.AddMinutes(-1)));

        var updater = new global::ZennoRio.Security.Agent.AgentUpdater(data, () => signer, () => id, transport, new SemaphoreSlim(1, 1));
        using var stop = new CancellationTokenSource();
        var run = updater.RunAsync(stop.Token);
        // The loop polls up to 200 times at 50 ms, about ten seconds, stopping early once
        // pending.json exists or the reported status is FAILED or MANUAL_UPDATER_REQUIRED. A
        // timeout is not an error here; the tests' assertions catch it.
        for (var i = 0; i < 200 && !File.Exists(Path.Combine(data, "Updates", "pending.json"))
            && Reported(data, "status") is not ("FAILED" or "MANUAL_UPDATER_REQUIRED"); i++)
            await Task.Delay(50);
        stop.Cancel();
        // Awaiting the run after cancelling requires RunAsync to end without throwing; an
        // OperationCanceledException would fail the test here.
        await run;
        return new(cloud, data, id, releaseId);
    }

    static global::ZennoRio.Security.Agent.UpdateState State(string data) =>
        JsonSerializer.Deserialize<global::ZennoRio.Security.Agent.UpdateState>(File.ReadAllBytes(Path.Combine(data, "update-state.json")), Release.Json)!;

    /// <summary>
    /// The state's Report is a JSON string, so this parses it and returns the field, or null when
    /// there is no report or the field is absent.
    /// </summary>
    static string? Reported(string data, string field) => State(data).Report is { } report ? JsonNode.Parse(report)![field]?.GetValue<string>() : null;

    [Fact]
    public async Task StagesASignedReleaseTheUpdaterAccepts()
    {
        var staged = await Offer(Package);
        var updates = Path.Combine(staged.Data, "Updates");

        // The pending record must name this release and agent, with an authorization time within
        // the last two minutes.
        var pending = JsonSerializer.Deserialize<ZennoRio.Security.Agent.Updater.Pending>(File.ReadAllBytes(Path.Combine(updates, "pending.json")), Release.Json)!;
        Assert.Equal((staged.ReleaseId, staged.Id), (pending.ReleaseId, pending.AgentId));
        Assert.InRange(DateTimeOffset.UtcNow - pending.AuthorizedAt, TimeSpan.Zero, TimeSpan.FromMinutes(2));

        // The staged manifest and signature are checked again against the trusted key file, then
        // for installability, in the way the updater would before installing.
        var manifest = Release.Verify(File.ReadAllBytes(Path.Combine(updates, "manifest.json")), File.ReadAllBytes(Path.Combine(updates, "manifest.sig")),
            Release.Keys(Path.Combine(UpdaterRoot, "trusted-keys.json")));
        Release.Installable(manifest, "1.0.1", "1.0.1", pending.ReleaseId);
        using (var zip = File.OpenRead(Path.Combine(updates, "agent.zip")))
        {
            // The zip is checked against the manifest first and then extracted from the same open
            // stream.
            Release.Package(zip, manifest);
            Release.Extract(zip, Path.Combine(staged.Data, "next"));
        }
        Assert.True(File.Exists(Path.Combine(staged.Data, "next", "ZennoRio.Security.Agent.dll")));
        // No temporary download file may be left once the package is staged.
        Assert.False(File.Exists(Path.Combine(updates, "agent.zip.tmp")));

        var reports = staged.Cloud.Requests.Where(r => r.Path == "/api/agent/v1/update/report").Select(r => r.Body!["status"]!.GetValue<string>());
        // Exactly one update report reaches the cloud, DOWNLOADED, while the locally saved report
        // reads INSTALL_PENDING.
        Assert.Equal(["DOWNLOADED"], reports);
        Assert.Equal("INSTALL_PENDING", Reported(staged.Data, "status"));
    }

    [Fact]
    public async Task HashMismatchStagesNothing()
    {
        var tampered = (byte[])Package.Clone();
        // Flipping one bit of the last byte makes the served package differ from the bytes the
        // manifest describes.
        tampered[^1] ^= 1;
        var staged = await Offer(tampered);
        // Nothing may be staged: the Updates folder must hold no files, and the state must record
        // FAILED with VERIFICATION_FAILED.
        Assert.Empty(Directory.GetFiles(Path.Combine(staged.Data, "Updates")));
        Assert.Equal(("FAILED", "VERIFICATION_FAILED"), (Reported(staged.Data, "status"), Reported(staged.Data, "error")));
    }

    [Fact]
    public async Task NewerUpdaterRequiredIsReportedWithoutDownload()
    {
        // Raising the manifest's minimum updater version to 1.0.2 must stop the agent before any
        // download.
        var staged = await Offer(Package, minimumUpdater: "1.0.2");
        Assert.Equal(("MANUAL_UPDATER_REQUIRED", "UPDATER_TOO_OLD"), (Reported(staged.Data, "status"), Reported(staged.Data, "error")));
        // No package download path may have been requested.
        Assert.DoesNotContain(staged.Cloud.Requests, r => r.Path.StartsWith("/api/agent/v1/update/package/"));
        Assert.Empty(Directory.GetFiles(Path.Combine(staged.Data, "Updates")));
    }
}
