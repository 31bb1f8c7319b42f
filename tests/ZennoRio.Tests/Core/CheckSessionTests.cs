/*
 * Tests for CheckSession, which drives a check against FakeCheckApi with a MemoryStore. Started
 * begins a session for country ME in MNE. The tests then follow the recorded calls through company
 * and questionnaire sync, revision conflicts, resuming a stored state, the scan outbox with its
 * retry and expiry rules, the hosting module and the public scan. Each step asserts the exact
 * method and path sequence, so adding or reordering a request breaks these tests.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;
using ZennoRio.SecurityCheck.Core;
using ZennoRio.SecurityCheck.Core.Hosting;

namespace ZennoRio.Tests.Core;

public class CheckSessionTests
{
    /// <summary>
    /// Load runs before BeginAsync. Afterwards the call log holds the start call and the three
    /// questionnaire fetches that Flow checks.
    /// </summary>
    static async Task<(FakeCheckApi Api, MemoryStore Store, CheckSession Session)> Started()
    {
        FakeCheckApi api = new();
        MemoryStore store = new();
        var session = new CheckSession(api, store, new AppConfig());
        session.Load();
        await session.BeginAsync("ME", "MNE");
        return (api, store, session);
    }

    /// <summary>
    /// Renders calls as "METHOD path" so whole sequences can be compared.
    /// </summary>
    static string[] Sent(FakeCheckApi api) => api.Calls.Select(c => c.Method + " " + c.Path).ToArray();
    /// <summary>
    /// Compares JSON structurally and shows the actual text when the comparison fails.
    /// </summary>
    static void Same(string expected, JsonNode? actual) => Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), actual), actual?.ToJsonString());
    /// <summary>
    /// A scan entry: the module name, a single observation row for it, and a COMPLETED status.
    /// </summary>
    static (string, JsonArray, string) Module(string module) => (module, new JsonArray(new JsonObject { ["module"] = module, ["key"] = "probe" }), "COMPLETED");

    [Fact]
    public async Task Flow()
    {
        var (api, store, session) = await Started();
        // Start is posted to an absolute path, then questionnaires for all three languages follow,
        // the chosen one first.
        Assert.Equal(["POST /api/v1/checks/start", "GET questionnaire?language=MNE", "GET questionnaire?language=SRB", "GET questionnaire?language=ENG"], Sent(api));
        // The start call carries no token; every later call here uses the "tok" it returned.
        Assert.Null(api.Calls[0].Token);
        Same("""{"apiVersion":1,"country":"ME","language":"MNE","clientVersion":"1.2.1"}""", api.Calls[0].Body);
        Assert.All(api.Calls.Skip(1), c => Assert.Equal("tok", c.Token));
        Assert.Equal(("c1", "tok"), (session.State!.CheckId, session.State.SessionToken));
        Assert.True(session.State.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal(["ENG", "MNE", "SRB"], session.State.Definitions.Keys.Order());
        Assert.Equal("MNE", session.Model!.Definition["language"]!.GetValue<string>());

        // Edits stay local until SubmitCompanyAsync, which posts both fields and then re-reads
        // resume.
        session.Edit("COMPANY_NAME", "ACME");
        session.Edit("CONTACT_EMAIL", "info@acme.example");
        api.Calls.Clear();
        await session.SubmitCompanyAsync();
        Assert.Equal(["POST company", "GET resume"], Sent(api));
        Same("""{"companyName":"ACME","contactEmail":"info@acme.example"}""", api.Calls[0].Body);

        api.Calls.Clear();
        session.Edit("Q1", "YES");
        await session.SyncAsync();
        Assert.Equal(["POST questionnaire/partial", "GET resume"], Sent(api));
        // Only the edited answer is sent, against baseRevision 1.
        Same("""{"questionnaireVersion":2,"baseRevision":1,"answers":[{"code":"Q1","value":"YES"}]}""", api.Calls[0].Body);

        api.Calls.Clear();
        await session.FinalizeQuestionnaireAsync();
        Assert.Equal(["POST questionnaire", "GET resume"], Sent(api));
        // Finalizing sets the status to QUESTIONNAIRE_COMPLETED after the resume re-read.
        Assert.Equal("QUESTIONNAIRE_COMPLETED", session.State.Status);

        api.Calls.Clear();
        await session.LookupCompanyAsync("02000000");
        // Company lookup goes to an absolute path without the session token.
        Assert.Equal(("POST", "/api/v1/company/lookup", null), (api.Calls[0].Method, api.Calls[0].Path, api.Calls[0].Token));
        Same("""{"code":"02000000"}""", api.Calls[0].Body);
        await session.SetLanguageAsync("ENG");
        // Switching language swaps the model's definition for the ENG one fetched at start.
        Assert.Equal("ENG", session.Model!.Definition["language"]!.GetValue<string>());

        // The store is the same, but the ApiBase differs from the one saved with the state, so
        // Load refuses the state with UPGRADE_REQUIRED.
        var moved = new CheckSession(api, store, new AppConfig { ApiBase = new Uri("https://other.example/") });
        Assert.Equal("UPGRADE_REQUIRED", Assert.Throws<ApiFault>(moved.Load).Code);
    }

    [Fact]
    public async Task RevisionConflict()
    {
        var (api, _, session) = await Started();
        // The server holds NO for Q1, and the partial sync is refused with a revision conflict.
        api.Answers["Q1"] = "NO";
        api.Faults["questionnaire/partial"] = new ApiFault("REVISION_CONFLICT", 409);
        session.Edit("Q1", "YES");
        await session.SyncAsync();
        // A differing server answer sets Conflict and clears Pending. Further syncs send nothing
        // until ResolveConflict is called.
        Assert.True(session.State!.Conflict);
        Assert.Null(session.State.Pending);
        var sent = api.Calls.Count;
        await session.SyncAsync();
        Assert.Equal(sent, api.Calls.Count);
        // Passing false keeps the server's answer, so the draft takes NO.
        session.ResolveConflict(false);
        Assert.False(session.State.Conflict);
        Assert.Equal("NO", session.State.Draft["Q1"]!.GetValue<string>());

        (api, _, session) = await Started();
        // Same refusal, but the server has no answer for Q1: no conflict is raised and the local
        // YES stays in the draft.
        api.Faults["questionnaire/partial"] = new ApiFault("REVISION_CONFLICT", 409);
        session.Edit("Q1", "YES");
        await session.SyncAsync();
        Assert.False(session.State!.Conflict);
        Assert.Equal("YES", session.State.Draft["Q1"]!.GetValue<string>());
    }

    [Fact]
    public async Task Resume()
    {
        // Server state: in progress at revision 3, with Q1 answered.
        FakeCheckApi api = new() { Status = "QUESTIONNAIRE_IN_PROGRESS", Revision = 3 };
        api.Answers["Q1"] = "NO";
        MemoryStore store = new();
        // The stored token expires in five minutes, and Load takes the state without building a
        // model.
        store.Save(new CheckState { CheckId = "c1", SessionToken = "tok", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5), ApiBaseUrl = new AppConfig().ApiBase.ToString() });
        var session = new CheckSession(api, store, new AppConfig());
        session.Load();
        Assert.Null(session.Model);
        await session.ResumeAsync();
        // Resume reads the server state first, then the questionnaire in MNE.
        Assert.Equal(["GET resume", "GET questionnaire?language=MNE"], Sent(api));
        Assert.Equal(("QUESTIONNAIRE_IN_PROGRESS", 3), (session.State!.Status, session.State.QuestionnaireRevision));
        // Resuming extends the expiry past thirty minutes.
        Assert.True(session.State.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));
        Assert.Equal("NO", session.State.Confirmed["Q1"]!.GetValue<string>());
        Assert.NotNull(session.Model);
    }

    [Fact]
    public async Task ScanOutbox()
    {
        var (api, store, session) = await Started();
        // FIREWALL alone is refused for missing consent and an unknown module is refused as
        // invalid, while ENDPOINT together with FIREWALL is accepted.
        Assert.Equal("CONSENT_REQUIRED", Assert.Throws<ApiFault>(() => session.QueueScan([Module("FIREWALL")])).Code);
        Assert.Equal("INVALID_REQUEST", Assert.Throws<ApiFault>(() => session.QueueScan([Module("PRINTERS"), Module("ENDPOINT")])).Code);
        session.QueueScan([Module("ENDPOINT"), Module("FIREWALL")]);
        // Queuing again while the first scan is still pending is refused.
        Assert.Equal("PENDING_OPERATION", Assert.Throws<ApiFault>(() => session.QueueScan([Module("ENDPOINT")])).Code);
        api.Calls.Clear();
        // With deferCompletion, each module's start, observations and complete calls go out but
        // the check completion is held back. The next flush sends it between two resume reads.
        await session.FlushScanAsync(deferCompletion: true);
        await session.FlushScanAsync();
        Assert.Equal(["POST modules/ENDPOINT/start", "POST observations", "POST modules/ENDPOINT/complete",
            "POST modules/FIREWALL/start", "POST observations", "POST modules/FIREWALL/complete", "GET resume", "POST complete", "GET resume"], Sent(api));
        var posts = api.Calls.Where(c => c.Method == "POST").ToArray();
        Assert.All(posts, c => Assert.Equal("tok", c.Token));
        // Each of the seven POSTs carries its own Key.
        Assert.Equal(7, posts.Select(c => c.Key).OfType<string>().Distinct().Count());
        Assert.Empty(session.State!.ScanOutbox);

        (api, _, session) = await Started();
        session.QueueScan([Module("ENDPOINT")]);
        // A rate limit with a 30-second wait.
        api.Faults["modules/ENDPOINT/start"] = new ApiFault("RATE_LIMITED", 429, retrySeconds: 30);
        await Assert.ThrowsAsync<ApiFault>(() => session.FlushScanAsync());
        // The failure switches the session offline and leaves four entries in the outbox.
        Assert.True(session.Offline);
        Assert.Equal(4, session.State!.ScanOutbox.Count);
        var sent = api.Calls.Count;
        // While the wait lasts, flushing fails at once with UNAVAILABLE and sends nothing.
        Assert.Equal("UNAVAILABLE", (await Assert.ThrowsAsync<ApiFault>(() => session.FlushScanAsync())).Code);
        Assert.Equal(sent, api.Calls.Count);

        (api, _, session) = await Started();
        session.QueueScan([Module("ENDPOINT")]);
        // With a zero wait, the next flush retries at once and drains the outbox.
        api.Faults["modules/ENDPOINT/start"] = new ApiFault("RATE_LIMITED", 429, retrySeconds: 0);
        await Assert.ThrowsAsync<ApiFault>(() => session.FlushScanAsync());
        await session.FlushScanAsync();
        var starts = api.Calls.Where(c => c.Path == "modules/ENDPOINT/start").ToArray();
        Assert.Equal(2, starts.Length);
        // The retried start reuses the first attempt's Key.
        Assert.Equal(starts[0].Key, starts[1].Key);
        Assert.Empty(session.State!.ScanOutbox);

        (api, store, session) = await Started();
        session.QueueScan([Module("ENDPOINT")]);
        // An expired token marks the stored state Expired, and later flushes fail with
        // TOKEN_EXPIRED without sending any call.
        api.Faults["modules/ENDPOINT/start"] = new ApiFault("TOKEN_EXPIRED", 401);
        await Assert.ThrowsAsync<ApiFault>(() => session.FlushScanAsync());
        Assert.True(store.Load().Expired);
        sent = api.Calls.Count;
        Assert.Equal("TOKEN_EXPIRED", (await Assert.ThrowsAsync<ApiFault>(() => session.FlushScanAsync())).Code);
        Assert.Equal(sent, api.Calls.Count);
    }

    [Fact]
    public async Task Hosting()
    {
        var (api, _, session) = await Started();
        session.QueueScan([Module("ENDPOINT")]);
        // ENDPOINT is sent, but the check completion stays queued.
        await session.FlushScanAsync(deferCompletion: true);
        session.State!.ScopeDraft["websiteDomain"] = "example.com";
        // The domain, the HOSTING_SCAN consent and a selected HOSTING plan row are set up before
        // hosting runs.
        api.Consents["HOSTING_SCAN"] = true;
        api.Plan.Add(new JsonObject { ["module"] = "HOSTING", ["selected"] = true });
        api.Calls.Clear();
        // The factory gets the module and the domain. It builds a cPanel client whose grant
        // callback is the session's HostingGrantedAsync, and confirms access before returning the
        // client.
        await session.CompleteHostingAsync(async (module, domain, ct) =>
        {
            var credentials = new HostingCredentials(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com:2083/", "user", domain, new SecretBuffer("token"));
            var client = new HostingClient(credentials, session.HostingGrantedAsync, PanelHandler.Cpanel(), null);
            Assert.Equal(AccessStatus.ACCESS_CONFIRMED, await client.TestAccessAsync(ct));
            return client;
        }, CancellationToken.None);
        var posts = api.Calls.Where(c => c.Method == "POST").ToArray();
        Assert.Equal(["modules/HOSTING/start", "observations", "modules/HOSTING/complete"], posts.Select(c => c.Path));
        // The start body records the authorization, the domain and the provider.
        Same("""{"authorized":true,"domain":"example.com","provider":"CPANEL"}""", posts[0].Body);
        Assert.Contains(posts[1].Body!["observations"]!.AsArray(), o => o!["key"]!.GetValue<string>() == "hosting.context" && o["assessmentStatus"]!.GetValue<string>() == "OBSERVED");
        // The hosting module completes as PARTIAL.
        Same("""{"status":"PARTIAL"}""", posts[2].Body);
        // Only the deferred check completion is left in the outbox.
        Assert.EndsWith("/complete", Assert.Single(session.State.ScanOutbox).Path);
        Assert.Contains("HOSTING", session.State.HostingHandled);

        var sent = api.Calls.Count;
        var refused = new HostingCredentials(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/", "user", "example.com", new SecretBuffer("token"));
        // Credentials that differ only in the panel URL are refused with a cancellation before any
        // call is sent.
        await Assert.ThrowsAsync<OperationCanceledException>(() => session.TestHostingAccessAsync(refused, false, CancellationToken.None));
        Assert.Equal(sent, api.Calls.Count);
    }

    [Fact]
    public async Task PublicScan()
    {
        var (api, _, session) = await Started();
        // With no authorized domain, the public scan is marked handled and no call is made beyond
        // the four from Started.
        await session.CompletePublicScanAsync(CancellationToken.None);
        Assert.True(session.State!.PublicScanHandled);
        Assert.Equal(4, api.Calls.Count);

        // Builds a started session with an authorized domain, WEB_DOMAIN_SCAN consent and the
        // given job status, then clears the call log.
        async Task<(FakeCheckApi, CheckSession)> Authorized(string jobStatus)
        {
            var (api, _, session) = await Started();
            session.State!.DomainAuthorized = true;
            session.State.ScopeDraft["websiteDomain"] = "example.com";
            api.Consents["WEB_DOMAIN_SCAN"] = true;
            api.JobStatus = jobStatus;
            api.Calls.Clear();
            return (api, session);
        }
        (api, session) = await Authorized("COMPLETED");
        await session.CompletePublicScanAsync(CancellationToken.None);
        var posts = api.Calls.Where(c => c.Method == "POST").ToArray();
        Assert.Equal(["public-scan/scope", "public-scan/start"], posts.Select(c => c.Path));
        // The start body names the WEB kind and scope revision 1.
        Same("""{"kind":"WEB","scopeRevision":1}""", posts[1].Body);
        // The outcome joins the scan kind and the final job status.
        Assert.Equal("WEB: COMPLETED", session.State!.PublicScanOutcome);

        (api, session) = await Authorized("RUNNING");
        using CancellationTokenSource cancel = new();
        // Cancels right after the start request is sent, while the fake reports the job as
        // RUNNING.
        api.OnSend = path => { if (path == "public-scan/start") cancel.Cancel(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.CompletePublicScanAsync(cancel.Token));
        // On cancellation, the last call posts public-scan/cancel with the job id j1 that the fake
        // handed out.
        Assert.Equal(("POST public-scan/cancel", "j1"), (Sent(api)[^1], api.Calls[^1].Body!["jobId"]!.GetValue<string>()));
    }
}
