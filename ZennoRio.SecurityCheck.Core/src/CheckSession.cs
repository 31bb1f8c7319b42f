/*
 * Runs one security-check session against a remote API and saves a CheckState through the store
 * after each meaningful change, so a restart can resume where it stopped. Most public calls go
 * through RunAsync, which lets one action run at a time, sets Busy and Offline, and raises
 * Changed. Every write goes through a single Pending slot: it is recorded and saved before it is
 * posted, and it stays there on transient failures so it can be replayed. Scan uploads wait in
 * ScanOutbox and FlushScanAsync drains them through that same slot. After most writes,
 * RefreshAsync reloads the server's resume view into Status, the revisions, the expiry and the
 * confirmed answers.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Core;

public sealed partial class CheckSession(ICheckTransport api, IStateStore store, AppConfig config)
{
    /// <summary>
    /// Single-entry lock taken by RunAsync. SemaphoreSlim is not reentrant, so actions passed to
    /// RunAsync call Req and MutateCoreAsync directly instead of the gated public wrappers; a
    /// nested RunAsync would wait forever.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Serializes whole CompleteHostingAsync runs on a separate lock, so the hosting loop can call
    /// gated wrappers such as GetAsync and MutateAsync between its own steps.
    /// </summary>
    private readonly SemaphoreSlim hostingGate = new(1, 1);
    public CheckState? State { get; private set; }
    public QuestionnaireModel? Model { get; private set; }
    public bool Offline { get; private set; }
    /// <summary>
    /// True only while a RunAsync action is executing.
    /// </summary>
    public bool Busy { get; private set; }
    public event Action? Changed;
    public void Load()
    {
        // With no stored state, or no stored API URL, the session stays empty and no model is
        // loaded.
        State = store.Load();
        if (State is null || State.ApiBaseUrl.Length == 0) return;
        // A stored URL that the current configuration rejects blocks loading instead of silently
        // talking to another server.
        if (!config.AcceptsStoredUrl(State.ApiBaseUrl)) throw new ApiFault("UPGRADE_REQUIRED",0);
        // The model is rebuilt only from a definition already cached for the stored language;
        // otherwise Model stays null until one is fetched.
        if (State.Definitions.TryGetValue(State.Language, out var model)) Model = new QuestionnaireModel(model);
    }
    /// <summary>
    /// No-op while State is null; otherwise stamps LastActivity on each save.
    /// </summary>
    public void Persist() { if (State is not null) { State.LastActivity = DateTimeOffset.UtcNow; store.Save(State); } }
    public void Edit(string code, JsonNode? value)
    {
        // Edits are ignored once the check has left the two editable statuses, and also before a
        // model exists.
        if (State is null || Model is null || State.Status is not ("CREATED" or "QUESTIONNAIRE_IN_PROGRESS")) return;
        // The value is deep-cloned because a JsonNode can have only one parent, and attaching the
        // caller's node directly would fail if it already sits in another tree.
        State.Draft[code] = value?.DeepClone();
        // Normalize runs over the whole draft after each edit. The edit is only saved locally
        // here; SyncAsync sends it later.
        Model.Normalize(State.Draft);
        Persist();
        Changed?.Invoke();
    }
    public async Task BeginAsync(string country, string language) => await RunAsync(async () =>
    {
        // StartUncertain is saved as true before the start request and cleared only after the
        // reply is stored. If it is still set, an earlier start may have created a server check
        // whose id was never kept, so a new start is refused.
        if (State?.StartUncertain == true) throw new ApiFault("START_UNCERTAIN",0);
        // A stored check that has not expired and is not COMPLETED or FAILED still counts as
        // active and blocks a new start.
        if (State?.CheckId?.Length > 0 && !State.Expired && State.Status is not ("COMPLETED" or "FAILED")) throw new ApiFault("ACTIVE_SESSION",0);
        // The old state is replaced and saved before any network call, so the uncertain marker
        // survives a crash during the request.
        State = new CheckState { Country=country, Language=language, ApiBaseUrl=config.ApiBase.ToString(), StartUncertain=true };
        Persist();
        var body = WireJson.Node(new { apiVersion=1,country,language,clientVersion="1.2.1" }).ToJsonString();
        var response = await api.SendAsync("POST","/api/v1/checks/start",null,body);
        // Any API, schema or questionnaire version other than the exact 1, 2, 2 this client
        // handles forces an upgrade.
        if (WireJson.Number(response["apiVersion"],0)!=1 || WireJson.Number(response["schemaVersion"],0)!=2 || WireJson.Number(response["questionnaireVersion"],0)!=2)
            throw new ApiFault("UPGRADE_REQUIRED",0);
        State.CheckId=WireJson.Text(response["checkId"]); State.PublicCheckId=WireJson.Text(response["publicCheckId"]);
        State.SessionToken=WireJson.Text(response["sessionToken"]);
        State.ExpiresAt=DateTimeOffset.Parse(WireJson.Text(response["expiresAt"]));
        State.StartUncertain=false;
        // The chosen country is seeded into the draft as the COUNTRY answer.
        State.Draft["COUNTRY"]=country;
        Persist();
        // Loads the chosen language first, which sets Model and State.Language.
        await LoadModelAsync(language);
        // Prefetches the other two languages; each is built into a QuestionnaireModel before
        // caching, so only definitions the constructor accepts are stored. A transient fault stops
        // the prefetch without failing the start, while other ApiFaults propagate after the check
        // is already saved.
        foreach (var other in new[]{"MNE","SRB","ENG"}.Where(l=>l!=language))
            try{var model=await Req($"questionnaire?language={other}");new QuestionnaireModel(model);State.Definitions[other]=model;Persist();}catch(ApiFault fault) when(fault.IsTransient){break;}
    });
    /// <summary>
    /// Local only: clears the store and memory without telling the server.
    /// </summary>
    public void DiscardLocalSession() { store.Clear(); State=null; Model=null; }
    /// <summary>
    /// Company lookup is sent without the session token and outside the gate, so it can run while
    /// another action is busy.
    /// </summary>
    public Task<JsonObject> LookupCompanyAsync(string code, CancellationToken ct = default) => api.SendAsync("POST","/api/v1/company/lookup",null,WireJson.Node(new {code}).ToJsonString(),cancellationToken:ct);
    public async Task SetLanguageAsync(string language)
    {
        // The language is checked before taking the gate, so an unsupported value never blocks
        // other work.
        if (!new[]{"MNE","SRB","ENG"}.Contains(language)) throw new ArgumentException("Unsupported language.");
        await RunAsync(async () =>
        {
            if (State is not null)
            {
                // A cached definition is applied at once, so switching still works offline or
                // after expiry.
                if (State.Definitions.TryGetValue(language,out var model))
                {
                    Model=new QuestionnaireModel(model);
                    State.Language=language;
                    Persist();
                }
                // When the session is live, a fresh definition is then fetched and replaces both
                // the cache and Model. An uncached language on an expired session changes nothing.
                if (!State.Expired && State.CheckId.Length>0) await LoadModelAsync(language);
            }
        });
    }
    async Task LoadModelAsync(string language)
    {
        var model=await Req($"questionnaire?language={language}");
        // Parsed before anything is stored, so a definition the constructor rejects leaves the
        // cache, Language and Model unchanged.
        var parsed=new QuestionnaireModel(model);
        State!.Definitions[language]=model;
        State.Language=language;
        Model=parsed;
        Persist();
    }
    public async Task ResumeAsync() => await RunAsync(ResumeCore);
    void Authority()
    {
        // Local guard used before each authenticated call; it raises a 401-style TOKEN_EXPIRED
        // without contacting the server.
        if (State is null||State.CheckId.Length==0||State.Expired) throw new ApiFault("TOKEN_EXPIRED",401);
    }
    Task<JsonObject> Req(string suffix,CancellationToken ct=default)
    {
        Authority();
        return api.SendAsync("GET",CheckPath(suffix),State!.SessionToken,cancellationToken:ct);
    }
    /// <summary>
    /// The check id is escaped as one path segment; for example an id "a/b" gives
    /// "/api/v1/checks/a%2Fb/resume".
    /// </summary>
    string CheckPath(string suffix) => "/api/v1/checks/"+Uri.EscapeDataString(State!.CheckId)+"/"+suffix;
    public async Task<JsonObject> GetAsync(string suffix, CancellationToken cancellationToken = default)
    {
        // The result is captured inside the lambda because RunAsync returns only a Task.
        JsonObject result=default!;
        await RunAsync(async () => result=await Req(suffix,cancellationToken));
        return result;
    }
    /// <summary>
    /// Overwrites Confirmed with the server's answers but never touches Draft, so local edits not
    /// yet synced survive a refresh.
    /// </summary>
    async Task RefreshAsync()
    {
        var resumed=await Req("resume");
        State!.ServerState=resumed;
        State.Status=WireJson.Text(resumed["status"]);
        State.ExpiresAt=DateTimeOffset.Parse(WireJson.Text(resumed["expiresAt"]));
        State.QuestionnaireRevision=WireJson.Number(resumed["questionnaireRevision"],0);
        State.ScopeRevision=WireJson.Number(resumed["scopeRevision"],0);
        State.Confirmed=WireJson.Map(resumed["answers"]);
        Persist();
    }
    public async Task SubmitCompanyAsync()
    {
        await RunAsync(SubmitCompanyCore);
        // Sync runs after the gate is released because SyncAsync takes the gate itself.
        await SyncAsync();
    }
    async Task SubmitCompanyCore()
    {
        Authority();
        if (Model is null) return;
        // Validates the company questions: required ones always, optional ones only when they hold
        // a value. Any invalid one raises INCOMPLETE.
        foreach (var q in Model.Questions.Where(Company))
            if ((WireJson.Flag(q["required"])||State!.Draft[WireJson.Text(q["code"])] is not null)
                && !Model.Valid(q,State!.Draft[WireJson.Text(q["code"])],State.Draft)) throw new ApiFault("INCOMPLETE",0);
        // Validation still runs in other statuses, but the company is posted only while the check
        // is CREATED.
        if (State!.Status!="CREATED") return;
        JsonObject body=new();
        // Maps draft codes to wire field names and copies only answers that are not null.
        foreach(var pair in new[]{("COMPANY_NAME","companyName"),("TAX_ID","taxId"),("CITY","city"),("CONTACT_NAME","contactName"),("CONTACT_EMAIL","contactEmail"),("CONTACT_PHONE","contactPhone")})
            if(State.Draft[pair.Item1]!=null) body[pair.Item2]=State.Draft[pair.Item1]!.DeepClone();
        await MutateCoreAsync("company",body);
        await RefreshAsync();
    }
    /// <summary>
    /// A question counts as a company question when its code appears in the presentation's
    /// companyQuestions list.
    /// </summary>
    bool Company(JsonNode q) => WireJson.Items(Model!.Presentation["companyQuestions"]).Any(c=>WireJson.Text(c)==WireJson.Text(q["code"]));
    /// <summary>
    /// Only required questions can be bad; an invalid optional answer passes here.
    /// </summary>
    bool Bad(JsonNode q) => WireJson.Flag(q["required"]) && !Model!.Valid(q,State!.Draft[WireJson.Text(q["code"])],State.Draft);
    public async Task SyncAsync()
    {
        // Sync stops while a conflict is flagged; ResolveConflict must clear it first.
        if (State is null || Model is null || State.Status is not ("CREATED"or"QUESTIONNAIRE_IN_PROGRESS") || State.Conflict) return;
        await RunAsync(SyncCore);
    }
    async Task SyncCore()
    {
        Authority();
        if (State!.Pending is not null)
        {
            // A pending write that has used its six attempts, or is still inside its backoff
            // window, blocks new patches, so later edits wait behind it.
            if (State.Pending.Attempts>=6 || State.Pending.NextAttempt>DateTimeOffset.UtcNow) return;
            try
            {
                await SendPendingCore();
                await RefreshAsync();
            }
            catch (ApiFault fault) when (fault.Code=="REVISION_CONFLICT") { await ReconcileConflictAsync(); return; }
        }
        // Patch builds the answers to send from Draft against Confirmed; an empty result means
        // there is nothing to send.
        var patch=Model!.Patch(State.Draft,State.Confirmed);
        if (patch.Count==0)return;
        try
        {
            // baseRevision tells the server which confirmed revision the patch was built on, which
            // lets it answer REVISION_CONFLICT when that revision has moved.
            await MutateCoreAsync("questionnaire/partial",new JsonObject{["questionnaireVersion"]=2,["baseRevision"]=State.QuestionnaireRevision,["answers"]=patch});
            await RefreshAsync();
        }
        catch (ApiFault fault) when (fault.Code=="REVISION_CONFLICT") { await ReconcileConflictAsync(); }
    }
    async Task ReconcileConflictAsync()
    {
        // Relies on Pending still being set: SendPendingCore keeps the operation on
        // REVISION_CONFLICT, except for scope paths, so it can be compared here.
        var pending=State!.Pending!;
        await RefreshAsync();
        var conflict=false;
        foreach (var answer in WireJson.Items(JsonNode.Parse(pending.Body)!["answers"]))
        {
            var code=WireJson.Text(answer["code"]);
            // A conflict is only a server value that moved away from the baseline and also differs
            // from what was sent. Example: baseline X=1 and sent X=2; a server X=3 conflicts,
            // while a server X=2 or X=1 does not.
            if (!JsonNode.DeepEquals(pending.Baseline[code],State.Confirmed[code]) && !JsonNode.DeepEquals(State.Confirmed[code],answer["value"])) conflict=true;
        }
        foreach (var question in Model!.Questions)
        {
            var code=WireJson.Text(question["code"]);
            // Draft answers still equal to the baseline were not edited locally, so they take the
            // server's value; edited answers are kept and go out in the next patch.
            if (JsonNode.DeepEquals(State.Draft[code],pending.Baseline[code])) State.Draft[code]=State.Confirmed[code]?.DeepClone();
        }
        // The pending write is dropped so the next sync builds a fresh patch against the refreshed
        // Confirmed.
        State.Pending=null;
        State.Conflict=conflict;
        Model.Normalize(State.Draft);
        Persist();
    }
    public void ResolveConflict(bool keepLocal)
    {
        if (State is null) return;
        // Keeping local leaves Draft as it is, so the next sync sends its difference from the new
        // Confirmed. Otherwise Draft becomes a copy of the server's answers.
        if (!keepLocal) State.Draft=(JsonObject)State.Confirmed.DeepClone();
        State.Conflict=false;
        State.Pending=null;
        Model?.Normalize(State.Draft);
        Persist();
    }
    /// <summary>
    /// Syncs first, then under the gate refuses to finalize while a write is pending, a conflict is
    /// open, or any active required answer is invalid; the remaining difference goes with the final
    /// submission.
    /// </summary>
    public async Task FinalizeQuestionnaireAsync() { await SyncAsync(); await RunAsync(async()=>{Authority();if(State!.Pending!=null||State.Conflict||Model==null||Model.Active(State.Draft).Any(Bad))throw new ApiFault("INCOMPLETE",0);await MutateCoreAsync("questionnaire",new JsonObject{["questionnaireVersion"]=2,["baseRevision"]=State.QuestionnaireRevision,["answers"]=Model.Patch(State.Draft,State.Confirmed)});await RefreshAsync();}); }
    public async Task<JsonObject> MutateAsync(string suffix,JsonObject body)
    {
        JsonObject result=default!;
        // Scope writes are refused before taking the gate once a scope conflict has been recorded.
        if(suffix=="scope" && State?.ScopeConflict==true) throw new ApiFault("SCOPE_CHANGED",409);
        await RunAsync(async()=>
        {
            if(State!.Pending is not null)
            {
                // A leftover pending write is replayed first. If it has the same path and body as
                // this request, its reply is returned and nothing new is sent. If the replay
                // throws, the new write is not sent.
                var same=State.Pending.Path==CheckPath(suffix)&&JsonNode.DeepEquals(JsonNode.Parse(State.Pending.Body),body);
                var sent=await SendPendingCore();
                if(same){result=sent;return;}
            }
            result=await MutateCoreAsync(suffix,body);
        });
        return result;
    }
    async Task<JsonObject> MutateCoreAsync(string suffix,JsonObject body)
    {
        Authority();
        // Only one write can be in flight, so a filled slot raises PENDING_OPERATION.
        if (State!.Pending is not null) throw new ApiFault("PENDING_OPERATION",0);
        // The write is saved with snapshots of Confirmed and Draft before posting, so an
        // interrupted send can be replayed and later reconciled against its Baseline.
        State.Pending=new PendingOperation{Path=CheckPath(suffix),Body=body.ToJsonString(),Baseline=(JsonObject)State.Confirmed.DeepClone(),DraftAtSend=(JsonObject)State.Draft.DeepClone()};
        Persist();
        return await SendPendingCore();
    }
    async Task<JsonObject> SendPendingCore()
    {
        Authority();
        PendingOperation operation=State!.Pending!;
        try
        {
            // The operation's stored Key is passed with every send and replay of the same
            // operation.
            var result=await api.SendAsync("POST",operation.Path,State.SessionToken,operation.Body,operation.Key);
            if (result["bindingId"] is not null) State.PerimeterBindingId=WireJson.Text(result["bindingId"]);
            if (result["jobId"] is not null) State.PerimeterJobId=WireJson.Text(result["jobId"]);
            if (result["status"] is not null) State.Status=WireJson.Text(result["status"]);
            if (result["questionnaireRevision"] is not null) State.QuestionnaireRevision=WireJson.Number(result["questionnaireRevision"],0);
            // Replies from public-scan paths may not overwrite ScopeRevision; other replies update
            // it when they carry one.
            if (!operation.Path.Contains("/public-scan/",StringComparison.Ordinal)&&result["scopeRevision"] is not null) State.ScopeRevision=WireJson.Number(result["scopeRevision"],0);
            // When the sent operation is the outbox head (same Key), it is dequeued here;
            // FlushScanAsync depends on this to move forward.
            if (State.ScanOutbox.FirstOrDefault()?.Key==operation.Key) State.ScanOutbox.RemoveAt(0);
            State.Pending=null;
            Persist();
            return result;
        }
        catch(ApiFault fault)
        {
            // Scope revision conflicts are not kept for reconciliation: the write is dropped,
            // ScopeConflict is set, and the server state is reloaded before SCOPE_CHANGED is
            // raised.
            if (fault.Code=="REVISION_CONFLICT"&&operation.Path.EndsWith("/scope",StringComparison.Ordinal))
            {
                State.Pending=null;
                State.ScopeConflict=true;
                Persist();
                await RefreshAsync();
                throw new ApiFault("SCOPE_CHANGED",409);
            }
            operation.Attempts++;
            // 429 replies wait the server's RetrySeconds; otherwise the delay is 5·2^attempts
            // seconds, capped at 300. Attempts are counted first, so the waits are 10, 20, 40, 80
            // and 160 seconds, and 300 from the sixth failure on.
            operation.NextAttempt=DateTimeOffset.UtcNow.AddSeconds(fault.Status==429?fault.RetrySeconds:Math.Min(300,5*Math.Pow(2,Math.Min(operation.Attempts,6))));
            // Transient failures and revision conflicts keep the write for retry or
            // reconciliation; any other failure discards it.
            if(!fault.IsTransient&&fault.Code!="REVISION_CONFLICT") State.Pending=null;
            Persist();throw;
        }
    }
    async Task RunAsync(Func<Task> action)
    {
        await gate.WaitAsync(); Busy=true;
        // Offline becomes true only for transient ApiFaults, and other exception types leave it
        // unchanged. A fault that ends the session moves the stored expiry to the minimum value,
        // so the saved session reads as expired.
        try{await action();Offline=false;}catch(ApiFault fault){Offline=fault.IsTransient;if(fault.IsSessionEnded&&State!=null){State.ExpiresAt=DateTimeOffset.MinValue;Persist();}throw;}
        finally{Busy=false;gate.Release();Changed?.Invoke();}
    }
    public async Task<bool> HostingGrantedAsync(CancellationToken ct)
    {
        // Returns false without a network call when there is no state or a cancel was requested.
        // Otherwise this uses GetAsync, so it takes the gate and must not run inside a RunAsync
        // action.
        if (State is null || State.CancelRequested) return false;
        var resume=await GetAsync("resume",ct);
        // Needs both the server-side HOSTING_SCAN consent and a non-empty website domain in the
        // scope draft.
        return WireJson.Flag(resume["consents"]?["HOSTING_SCAN"]) && WireJson.Text(State.ScopeDraft["websiteDomain"]).Length>0;
    }

    public async Task<(Core.Hosting.HostingClient?, Core.Hosting.AccessStatus)> TestHostingAccessAsync(Core.Hosting.HostingCredentials credentials, bool authorized, CancellationToken ct)
    {
        // Credentials are disposed on every early exit; once a client is created, it owns them.
        if (!authorized || !await HostingGrantedAsync(ct)) { credentials.Dispose(); throw new OperationCanceledException(ct);}
        var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{credentials.Provider}|{credentials.Endpoint.GetLeftPart(UriPartial.Authority)}")));
        State!.HostingAttempts.TryGetValue(key,out var attempts);
        // From the third counted attempt for the same key on, INVALID_CREDENTIAL is returned
        // without contacting the provider.
        if (attempts>=3) { credentials.Dispose();return(null,Core.Hosting.AccessStatus.INVALID_CREDENTIAL);}
        // The attempt is counted and saved before the test runs, so a crash during the test still
        // counts.
        State.HostingAttempts[key]=attempts+1;
        Persist();
        // The client gets HostingGrantedAsync as a callback for checking consent.
        var client = new Core.Hosting.HostingClient(credentials,HostingGrantedAsync);
        try
        {
            var status=await client.TestAccessAsync(ct);
            ct.ThrowIfCancellationRequested();
            // Only a confirmed client is returned, and the caller then owns and disposes it; any
            // other status disposes it here.
            if (status!=Core.Hosting.AccessStatus.ACCESS_CONFIRMED){client.Dispose();return(null,status);}  
            return(client,status);
        }
        catch { client.Dispose();throw;}
    }
    public async Task CompleteHostingAsync(Func<string,string,CancellationToken,Task<Core.Hosting.HostingClient?>>? decision, CancellationToken ct)
    {
        await hostingGate.WaitAsync(ct);
        try
        {
            // No decision callback or no hosting consent means nothing is done.
            if (decision is null || !await HostingGrantedAsync(ct)) return;
            var plan=await GetAsync("scan-plan",ct);
            foreach (var module in new[]{"HOSTING","WORDPRESS"})
            {
                // Each module is handled at most once across runs, because HostingHandled is
                // saved; modules not selected in the scan plan are skipped.
                if (State!.HostingHandled.Contains(module)||!WireJson.Items(plan["modules"]).Any(m=>WireJson.Text(m["module"])==module&&WireJson.Flag(m["selected"]))) continue;
                var domain=WireJson.Text(State.ScopeDraft["websiteDomain"]);
                var current=await GetAsync("resume",ct);
                var entry=WireJson.Items(current["modules"]).FirstOrDefault(item=>WireJson.Text(item["module"])==module);
                var state=entry is null?null:WireJson.Text(entry["status"]);
                // A module the server already reports as finished is marked handled without asking
                // the callback.
                if (state is "COMPLETED" or "PARTIAL" or "FAILED" or "SKIPPED")
                {
                    State.HostingHandled.Add(module);
                    Persist();
                    continue;
                }
                // The callback returns a client to run the module with, or null to decline it.
                var client=await decision(module,domain,ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    if (client is null)
                    {
                        // Declining a module the server shows as RUNNING closes it as FAILED so it
                        // does not stay open.
                        if (state=="RUNNING")
                            await MutateAsync($"modules/{module}/complete",new JsonObject{["status"]="FAILED",["errorCode"]="UNAVAILABLE"});
                        State.HostingHandled.Add(module);
                        Persist();
                        continue;
                    }
                    // Consent is checked again after the callback because the user may have
                    // withdrawn it during the decision.
                    if (!await HostingGrantedAsync(ct)) throw new OperationCanceledException(ct);
                    // Start is skipped when the module is already RUNNING, so a resumed run
                    // continues the same module.
                    if (state != "RUNNING") await MutateAsync($"modules/{module}/start",new JsonObject{["authorized"]=true,["domain"]=domain,["provider"]=client.ProviderName});
                    JsonArray? observations=null;
                    var failed=false;
                    // Only HostingFault counts as a collection failure; other exceptions propagate
                    // through the finally block.
                    try{observations=await client.CollectAsync(ct);}catch(Core.Hosting.HostingFault){failed=true;}
                    if (failed)
                    {
                        await MutateAsync($"modules/{module}/complete",new JsonObject{["status"]="FAILED",["errorCode"]="UNAVAILABLE"});
                        State.HostingHandled.Add(module);
                        Persist();
                        continue;
                    }
                    // Cancellation discards this one in-flight batch (the batch is not
                    // committed to the outbox). Everything already flushed stays.
                    ct.ThrowIfCancellationRequested();
                    // A third consent check runs just before the results are committed to the
                    // outbox.
                    if (!await HostingGrantedAsync(ct)) throw new OperationCanceledException(ct);
                    // The observations and a PARTIAL completion are inserted just ahead of the
                    // overall completion entry, so that entry stays last. QueueScan must have
                    // queued it first; without it the state is INVALID_STATE.
                    int index=State.ScanOutbox.FindIndex(IsCompletion);
                    if(index<0) throw new ApiFault("INVALID_STATE",0);
                    State.ScanOutbox.Insert(index,new PendingOperation{Path=CheckPath("observations"),Body=new JsonObject{["schemaVersion"]=2,["observations"]=observations}.ToJsonString()});
                    State.ScanOutbox.Insert(index+1,new PendingOperation{Path=CheckPath($"modules/{module}/complete"),Body="{\"status\":\"PARTIAL\"}"});
                    State.HostingHandled.Add(module);
                    Persist();
                    // deferCompletion keeps the overall completion queued for a later phase.
                    await FlushScanAsync(ct,true);
                }
                finally
                {
                    // Releases the client whether the collection succeeded, failed or
                    // was cancelled.
                    client?.Dispose();
                }
            }
        }
        finally{hostingGate.Release();}
    }
    // Public-surface phase: publishes the consented scope, starts each
    // consented public scan, then polls for about three minutes before
    // cancelling whatever is still running.
    public async Task CompletePublicScanAsync(CancellationToken ct)
    {
        // Not gated as a whole: each status read and write below takes the gate on its own call.
        Authority();
        if (State!.PublicScanHandled) return;
        if (!State.DomainAuthorized)
        {
            // No website-domain authorization: the automatic phase is skipped.
            State.PublicScanHandled=true;
            Persist();
            return;
        }
        ct.ThrowIfCancellationRequested();
        // Consents are read once from resume at the start; status is fetched again after each
        // change.
        var status=await GetAsync("public-scan/status",ct);
        var resume=await GetAsync("resume",ct);
        // The scope is published only when not yet authorized, using the status's scopeRevision as
        // the base, and status is then re-read.
        if (!WireJson.Flag(status["authorized"]))
        {
            await MutateAsync("public-scan/scope",new JsonObject
            {
                ["version"]=1,["baseRevision"]=WireJson.Number(status["scopeRevision"],0),
                ["webDomain"]=State.ScopeDraft["websiteDomain"]?.DeepClone(),
                ["emailDomain"]=State.ScopeDraft["emailDomain"]?.DeepClone(),
                ["authorized"]=true,
            });
            status=await GetAsync("public-scan/status",ct);
        }
        try
        {
            foreach (var entry in new[]{("WEB","WEB_DOMAIN_SCAN","webDomain"),("EMAIL","EMAIL_SECURITY_SCAN","emailDomain")})
            {
                ct.ThrowIfCancellationRequested();
                // A scan kind is skipped when its consent is missing or its target domain is empty
                // in the status.
                if (resume["consents"] is not JsonNode consents || !WireJson.Flag(consents[entry.Item2]) || WireJson.Text(status[entry.Item3]).Length==0) continue;
                // A job is started only when none of that kind exists, so a resumed run does not
                // start a duplicate; the start reply replaces status and its jobs drive the poll.
                if (!WireJson.Items(status["jobs"]).Any(j=>WireJson.Text(j["kind"])==entry.Item1))
                {
                    status=await MutateAsync("public-scan/start",new JsonObject
                    {
                        ["kind"]=entry.Item1,
                        ["scopeRevision"]=WireJson.Number(status["scopeRevision"],0),
                    });
                }
                // Each kind gets its own 185-second ceiling, polled every 2 seconds.
                var deadline=DateTimeOffset.UtcNow.AddSeconds(185);
                while (WireJson.Items(status["jobs"]).Any(j=>WireJson.Text(j["kind"])==entry.Item1&&WireJson.Text(j["jobStatus"]) is "QUEUED" or "RUNNING"))
                {
                    ct.ThrowIfCancellationRequested();
                    if (DateTimeOffset.UtcNow >= deadline)
                    {
                        // Wallclock ceiling reached: cancel the remainder
                        // and take one final look.
                        await CancelPublicScanAsync();
                        status=await GetAsync("public-scan/status",ct);
                        break;
                    }
                    await Task.Delay(2000,ct);
                    status=await GetAsync("public-scan/status",ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including from Task.Delay, cancels the server jobs before rethrowing;
            // CancelPublicScanAsync takes no token, so it still runs.
            await CancelPublicScanAsync();
            throw;
        }
        // Summarizes every job as "kind: status" pairs joined by " · ", for example "WEB: <status>
        // · EMAIL: <status>".
        State.PublicScanOutcome=string.Join(" · ",WireJson.Items(status["jobs"]).Select(j=>WireJson.Text(j["kind"])+": "+WireJson.Text(j["jobStatus"])));
        State.PublicScanHandled=true;
        Persist();
    }
    /// <summary>
    /// Cancels each queued or running job one at a time, each in its own gated write.
    /// </summary>
    public async Task CancelPublicScanAsync()
    {
        var summary=await GetAsync("public-scan/status");
        foreach (var job in WireJson.Items(summary["jobs"]).Where(j=>WireJson.Text(j["jobStatus"]) is "QUEUED" or "RUNNING"))
            await MutateAsync("public-scan/cancel",new JsonObject{["jobId"]=WireJson.Text(job["jobId"])});
    }
    public void QueueScan(IReadOnlyList<(string Module, JsonArray Observations,string Status)> modules)
    {
        Authority();
        // Refused while any write or outbox entry exists.
        if (State!.Pending!=null||State.ScanOutbox.Count>0) throw new ApiFault("PENDING_OPERATION",0);
        // The ENDPOINT module must be present, otherwise CONSENT_REQUIRED is raised.
        if (!modules.Any(m=>m.Module=="ENDPOINT")) throw new ApiFault("CONSENT_REQUIRED",403);
        foreach(var module in modules)
        {
            if (!new[]{"ENDPOINT","WINDOWS_UPDATE","ANTIVIRUS","FIREWALL","ENCRYPTION","ACCESS",
                "OFFICE","SOFTWARE","DATABASES","BACKUP","CLOUD_SYNC","WIFI","NETWORK"}.Contains(module.Module)) throw new ApiFault("INVALID_REQUEST",0);
            // Each module adds start, observations and complete entries, and one overall
            // completion follows, so two modules queue seven entries.
            State.ScanOutbox.Add(new PendingOperation{Path=CheckPath("modules/"+module.Module+"/start"),Body="{}"});
            State.ScanOutbox.Add(new PendingOperation{Path=CheckPath("observations"),Body=new JsonObject{["schemaVersion"]=2,["observations"]=module.Observations.DeepClone()}.ToJsonString()});
            State.ScanOutbox.Add(new PendingOperation{Path=CheckPath("modules/"+module.Module+"/complete"),Body=new JsonObject{["status"]=module.Status}.ToJsonString()});
        }
        State.ScanOutbox.Add(new PendingOperation{Path=CheckPath("complete"),Body="{}"});
        State.RealScan=true;
        Persist();
    }
    public async Task FlushScanAsync(CancellationToken cancellationToken=default,bool deferCompletion=false)
    {
        await RunAsync(async () =>
        {
            Authority();
            // Entries are sent one at a time; a success dequeues the head inside SendPendingCore.
            while (State!.ScanOutbox.Count>0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A pending write left from an interrupted flush is sent before the head.
                var operation=State.Pending??State.ScanOutbox[0];
                // Before hosting or WordPress observations are uploaded, the cancel flag and the
                // server's HOSTING_SCAN consent are checked again.
                if (operation.Path==CheckPath("observations")
                    && JsonNode.Parse(operation.Body) is JsonNode observed
                    && WireJson.Items(observed["observations"]).Any(entry=>WireJson.Text(entry?["module"]) is "HOSTING" or "WORDPRESS"))
                {
                    var resumed=await Req("resume",cancellationToken);
                    if(State.CancelRequested || resumed["consents"] is not JsonNode consents || !WireJson.Flag(consents["HOSTING_SCAN"]))
                        throw new OperationCanceledException(cancellationToken);
                }
                // The final terminal action is deferred while a later phase
                // is still due.
                if(deferCompletion&&operation.Path==CheckPath("complete"))break;
                // An entry that has used its attempts or is still in backoff stops the flush with
                // UNAVAILABLE.
                if(operation.Attempts>=6||operation.NextAttempt>DateTimeOffset.UtcNow)throw new ApiFault("UNAVAILABLE",0);
                // The entry is placed in Pending and saved before sending, so a crash mid-send
                // replays it.
                State.Pending=operation;
                Persist();
                await SendPendingCore();
            }
            // Refresh runs after the queue empties or after the completion entry is deferred.
            await RefreshAsync();
        });
    }
    bool IsCompletion(PendingOperation operation)=>operation.Path==CheckPath("complete");
}
