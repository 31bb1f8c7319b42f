/*
 * Drives one cloud check from start to completion and keeps every step in a persisted state
 * record, so an interrupted run can pick up where it stopped. Each step calls the server through
 * Send, then replaces the immutable state with a `with` copy and saves it through the store before
 * going on. Stage and RecoveryStage form a small state machine. EffectiveStage reads a recoverable
 * failure as the stage it failed in, so the guards and Continue resume from there. Local results
 * become outbox items with fixed idempotency keys, and Flush drains them one at a time.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.Security.Engine;
using ZennoRio.Security.Versioning;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Scanner;

internal sealed class ScannerApi : IDisposable
{
    /// <summary>
    /// Its timeout is 30 seconds per attempt; an expiry that the caller did not request surfaces as
    /// TaskCanceledException, which Send retries.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Modules the server's scan plan marked as selected; it is restored from SelectedModules at
    /// load and written back there by Configure, and IsLocalModule filters results through it.
    /// </summary>
    private readonly HashSet<string> selected = new();
    private readonly IScannerStateStore store;
    private readonly TimeSpan retryDelay;
    /// <summary>
    /// Null means no check exists locally; P throws in that case, and all stage predicates report
    /// false.
    /// </summary>
    private ScannerState? state;
    /// <summary>
    /// Optimistic revision sent as baseRevision with scope changes; it is kept only in memory and
    /// is refreshed from Resume and from any mutation reply that carries an integer scopeRevision.
    /// </summary>
    private int scopeRevision;
    private string? webDomain, emailDomain;

    /// <summary>
    /// Redirects and cookies are disabled on the handler, and retries back off by 1 second times
    /// the attempt number.
    /// </summary>
    public ScannerApi() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, new ScannerStateStore(), TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(1))
    {
    }

    internal ScannerApi(HttpMessageHandler handler, IScannerStateStore stateStore, TimeSpan? optionalWait = null, TimeSpan? retryDelay = null)
    {
        store = stateStore;
        // Without a given delay, retries follow each other immediately.
        this.retryDelay = retryDelay ?? TimeSpan.Zero;
        http = new HttpClient(handler) { BaseAddress = new Uri("https://check.scanner.example"), Timeout = TimeSpan.FromSeconds(30) };
        // Loading at construction lets all the Resume* properties and stage predicates answer
        // before any network call.
        state = store.Load();
        if (state is not null) { webDomain = state.WebDomain; emailDomain = state.EmailDomain; selected.UnionWith(state.SelectedModules ?? []); }
    }
    internal string? InventoryDeviceId => state?.InventoryDeviceId;

    /// <summary>
    /// Builds the absolute path of a check endpoint, with the check id escaped. For example, suffix
    /// "scan-plan" becomes /api/v1/checks/{id}/scan-plan. Every check-scoped call and every outbox
    /// item depends on a started or loaded check.
    /// </summary>
    private string P(string suffix) => "/api/v1/checks/" + Uri.EscapeDataString(state?.CheckId ?? throw new InvalidOperationException("Sesija nije pokrenuta.")) + "/" + suffix;
    private async Task<JsonObject> Send(string method, string path, JsonObject? body = null, string? key = null, CancellationToken ct = default, int maxBytes = 1024 * 1024)
    {
        // Only GET requests and requests carrying an idempotency key are repeated, so an unkeyed
        // POST is sent at most once.
        var retryable = method == "GET" || key is not null;
        // The loop makes at most three attempts. Retries wait retryDelay times the attempt number,
        // so with 1 second that is 1 s after the first attempt and 2 s after the second. On the
        // third failure the exception or status error propagates.
        for (var attempt = 1; ; attempt++)
        {
        try
        {
         using var request = new HttpRequestMessage(new HttpMethod(method), path);
         // The bearer token goes only to paths under the current check's prefix, so start, lookup
         // and questionnaire-definition are sent without it.
         if (state is not null && path.StartsWith("/api/v1/checks/" + Uri.EscapeDataString(state.CheckId) + "/", StringComparison.Ordinal) && !string.IsNullOrEmpty(state.Token))
             request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.Token);
         if (key is not null) request.Headers.Add("Idempotency-Key", key);
         if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
         using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
         var bytes = await response.Content.ReadAsByteArrayAsync(ct);
         // The size limit is checked on the fully read body; the report endpoints raise it from 1
         // MiB to 8 MiB.
         if (bytes.Length > maxBytes) throw new InvalidDataException("Odgovor servera je prevelik.");
         // A body that is not a JSON object, or not parseable, leaves o null. That still lets
         // error statuses raise ScannerApiException, but a successful status then fails below.
         JsonObject? o = null; if (bytes.Length > 0) try { o = JsonNode.Parse(bytes) as JsonObject; } catch { }
         // X-Request-ID is preferred, Request-Id is the fallback, and null is kept when neither
         // header is present.
         var request_id = response.Headers.TryGetValues("X-Request-ID", out var rid) ? rid.FirstOrDefault() : response.Headers.TryGetValues("Request-Id", out rid) ? rid.FirstOrDefault() : null;
         if (!response.IsSuccessStatusCode)
         {
             if (retryable && attempt < 3 && Transient(response.StatusCode)) { await Task.Delay(TimeSpan.FromTicks(retryDelay.Ticks * attempt), ct); continue; }
             // The server's "code" field becomes the exception code, with UNAVAILABLE when the
             // body has none; Start and OptionalCode match on these codes.
             throw new ScannerApiException(o?["code"]?.GetValue<string>() ?? "UNAVAILABLE", "Cloud zahtjev nije prihvaćen.", response.StatusCode, request_id);
         }
         // A successful response with an empty or non-object body is treated as invalid data, not
         // as an empty result.
         return o ?? throw new InvalidDataException("Neispravan odgovor servera.");
        }
        catch (HttpRequestException) when (retryable && attempt < 3) { await Task.Delay(TimeSpan.FromTicks(retryDelay.Ticks * attempt), ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested && retryable && attempt < 3) { await Task.Delay(TimeSpan.FromTicks(retryDelay.Ticks * attempt), ct); }
        }
    }

    /// <summary>
    /// Timeouts, rate limiting and 5xx gateway or server errors count as transient; any other
    /// failure status fails on the first attempt.
    /// </summary>
    private static bool Transient(System.Net.HttpStatusCode status) => status is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout;

    public async Task Start(string country, string language, CancellationToken ct, bool reusePendingNewCompany = false)
    {
        // Reusing an unfinished check under a different language is refused, so the caller can
        // switch back to the earlier language.
        if (reusePendingNewCompany && (HasPendingCompany || HasAssociation) &&
            state?.Language != language)
            throw new InvalidDataException("Nedovršena provjera koristi drugi jezik. Vratite prethodno izabrani jezik prije nastavka.");
        if (reusePendingNewCompany && (HasPendingCompany || HasAssociation) && state?.Language == language)
        {
            // A resumed check that is not yet completed is kept and no new check is started. A
            // completed one falls through and starts a fresh check.
            try { if (await Resume(ct) is { } resumed && resumed["status"]?.ToString() != "COMPLETED") return; }
            catch (ScannerApiException ex) when (ex.Code == "INVALID_TOKEN" && !HasDurableLocalResult && !CanRetryUpload)
            {
                // An expired token with nothing left to upload discards all local progress and
                // continues to a fresh start. If a result is still waiting to upload, the error
                // propagates so that result is kept.
                store.Clear(); state = null; selected.Clear(); webDomain = null; emailDomain = null; scopeRevision = 0;
            }
        }
        var o = await Send("POST", "/api/v1/checks/start", new JsonObject
        {
            ["schemaVersion"] = 2, ["country"] = country, ["language"] = language,
            ["appVersion"] = ScannerProductVersion.Current, ["product"] = "ZENNORIO_SECURITY_SCANNER", ["scannerContractVersion"] = 3, ["engineVersion"] = 3
        }, ct: ct);
        // Only questionnaire version 3 is accepted; any other version aborts before state is
        // replaced, so the previous saved state stays intact.
        if (o["questionnaireVersion"]!.GetValue<int>() != 3) throw new InvalidDataException("Scanner V3 ugovor nije dostupan.");
        var extensions = o["inventoryExtensionsVersion"]?.GetValue<int>() ?? 0;
        // A missing or non-boolean value is read as false, and the computer-profile flag below is
        // read the same way.
        var supportsNetwork = o["networkNamesSupported"] is JsonValue networkValue &&
                              networkValue.TryGetValue<bool>(out var networkNamesSupported) &&
                              networkNamesSupported;
        var supportsComputerProfile = o["computerProfileSupported"] is JsonValue profileValue &&
                                      profileValue.TryGetValue<bool>(out var computerProfileSupported) &&
                                      computerProfileSupported;
        var supportsWindowsNetwork = o["windowsNetworkNamesSupported"]?.GetValue<bool>() == true;
        // The positional record starts at stage STARTED with storage version 2, an empty outbox
        // and the capability flags taken from the reply.
        state = new(2, o["checkId"]!.GetValue<string>(), o["publicCheckId"]!.GetValue<string>(), o["sessionToken"]!.GetValue<string>(), language, "STARTED", [], null, null, null, null, null, null, false, null, null,
            null, null, null, null, null, null, null,
            extensions, supportsNetwork, null,
            supportsComputerProfile, supportsWindowsNetwork);
        // Saving immediately makes the new check id and token durable before any later step can
        // fail.
        store.Save(state);
    }

    public async Task<JsonObject> Resume(CancellationToken ct)
    {
        if (state is null) throw new InvalidOperationException("Nema sačuvane provjere.");
        var o = await Send("GET", P("resume"), ct: ct);
        // The revision is overwritten on every resume, and 0 is used when the server omits it.
        scopeRevision = o["scopeRevision"]?.GetValue<int>() ?? 0;
        // Support for the computer profile can change between start and resume, and the persisted
        // flag gates the computer-profile item in PersistLocalResult.
        if (o["computerProfileSupported"] is JsonValue p &&
            p.TryGetValue<bool>(out var supported))
        {
            state = state with { ComputerProfileSupported = supported };
            store.Save(state);
        }
        if (o["status"]?.ToString() == "COMPLETED")
        {
            // A server-side completion clears all pending upload and failure data, so CanResume
            // turns false and the public id becomes the result reference.
            state = state with { Stage = "COMPLETED", ResultReference = state.PublicCheckId, Outbox = [], DurableUploadPlan = null, RecoveryStage = null, SafeErrorCode = null, SafeHttpStatus = null, SafeRequestId = null };
            store.Save(state);
        }
        return o;
    }
    internal async Task<ZennoRio.SecurityCheck.Collectors.Integrations.IntegrationNetworkPermit?> AuthorizeIntegrationNetwork(
        ZennoRio.SecurityCheck.Collectors.Integrations.IntegrationTool tool,
        ZennoRio.SecurityCheck.Collectors.Providers.NetworkSelection? selection,
        CancellationToken ct)
    {
        if (selection is null) return null;
        // The linked source caps the refresh at 3 seconds while still honoring the caller's
        // cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        var resume = await Resume(timeout.Token);
        // SingleOrDefault yields null when no adapter has the selected id, and it throws when more
        // than one does.
        var adapter = ZennoRio.SecurityCheck.Collectors.Providers.NetworkMetadata.Adapters()
            .SingleOrDefault(a => a.Id == selection.AdapterId);
        // An unknown adapter yields no permit rather than an error.
        return adapter is null ? null :
            IntegrationNetworkPermit.ForScope(
                tool,
                adapter,
                selection,
                IntegrationNetworkPermit.ScannerEnabled(resume),
                DateTimeOffset.UtcNow);
    }
    public Task<JsonObject> QuestionnaireDefinition(string language, CancellationToken ct) => Send("GET", "/api/v1/checks/questionnaire-definition?language=" + Uri.EscapeDataString(language), ct: ct);
    /// <summary>
    /// A blank query is left out of the body, and any other query is sent trimmed.
    /// </summary>
    public Task<JsonObject> Lookup(string code, string? query, CancellationToken ct)
    { var body = new JsonObject { ["code"] = code }; if (!string.IsNullOrWhiteSpace(query)) body["query"] = query.Trim(); return Send("POST", "/api/v1/company/lookup", body, ct: ct); }
    public Task<JsonObject> AssociationSummary(CancellationToken ct) => Send("GET", P("company-association"), ct: ct);
    internal bool ResumeQuestionnaireRecorded => state?.QuestionnaireRecorded == true;
    internal IReadOnlyDictionary<string, string> ResumeDraft => state?.QuestionnaireDraft ?? new Dictionary<string, string>();
    internal string? ResumeLocation => state?.Location;
    internal string? ResumeWebDomain => state?.WebDomain;
    internal string? ResumeEmailDomain => state?.EmailDomain;
    internal string? ResumeComputerAge => state?.ComputerAge;
    public void SaveComputerAge(string age)
    {
        // Only three age values are accepted, and the check runs even when no check exists.
        if (age is not ("UNDER_5" or "FIVE_PLUS" or "UNKNOWN"))
            throw new ArgumentException("Nevažeća starost računara.");
        if (state is null) return;
        // Once a local result is durable the age is frozen, because it may already be queued as a
        // computer-profile item.
        if (HasDurableLocalResult)
            throw new InvalidOperationException("Sačuvani rezultat se ne menja.");
        state = state with { ComputerAge = age };
        store.Save(state);
    }
    /// <summary>
    /// Flags checks saved under storage version 1 that were mid-scan or mid-upload but hold no
    /// outbox items, so no stored upload can be replayed.
    /// </summary>
    internal bool LegacyResultUnavailable => state is { StorageVersion: 1 } and ({ Stage: "CONFIGURED" or "LOCAL_SCAN_RUNNING" or "UPLOAD_PENDING" } or { Stage: "FAILED_RECOVERABLE", RecoveryStage: "CONFIGURED" or "LOCAL_SCAN_RUNNING" or "UPLOAD_PENDING" }) && state.Outbox.Count == 0;
    /// <summary>
    /// A non-empty upload plan alone counts as a durable result, even when the stage has moved on.
    /// </summary>
    internal bool HasDurableLocalResult => state is not null && ((state.DurableUploadPlan?.Count ?? 0) > 0 ||
        state.Stage is "LOCAL_SCAN_COMPLETE" or "UPLOAD_PENDING" or "OPTIONAL_SCOPE_PENDING" or "FINALIZING" ||
        (state.Stage == "FAILED_RECOVERABLE" && state.RecoveryStage is "LOCAL_SCAN_COMPLETE" or "UPLOAD_PENDING" or "OPTIONAL_SCOPE_PENDING" or "FINALIZING"));
    /// <summary>
    /// For a failure at UPLOAD_PENDING, for example, EffectiveStage is UPLOAD_PENDING, so a retry
    /// is possible only while outbox items or the saved plan remain. The optional and finalizing
    /// stages rebuild their own work, so they are always retryable.
    /// </summary>
    internal bool CanRetryUpload => state is not null && EffectiveStage switch
    {
        "LOCAL_SCAN_COMPLETE" or "UPLOAD_PENDING" => state.Outbox.Count > 0 || (state.DurableUploadPlan?.Count ?? 0) > 0,
        "OPTIONAL_SCOPE_PENDING" or "FINALIZING" => true,
        _ => false
    };
    internal bool CanResume => state is not null && state.Stage != "COMPLETED";
    /// <summary>
    /// A FAILED_RECOVERABLE state reads as its RecoveryStage, so every guard below treats a failed
    /// check as the stage it failed in.
    /// </summary>
    private string? EffectiveStage => state?.Stage == "FAILED_RECOVERABLE" ? state.RecoveryStage : state?.Stage;
    internal bool HasAssociation => EffectiveStage is "ASSOCIATED" or "CONFIGURED" or "LOCAL_SCAN_COMPLETE" or "LOCAL_SCAN_RUNNING" or "UPLOAD_PENDING" or "OPTIONAL_SCOPE_PENDING" or "FINALIZING" or "QUESTIONNAIRE_SAVED";
    internal bool HasPendingCompany => EffectiveStage is "STARTED" or "COMPANY_SUBMITTED";
    internal string? ResumePublicId => state?.PublicCheckId;
    internal string? ResumeCompanyCode => state?.CompanyCode;
    /// <summary>
    /// Without a loaded check, the MNE fallback is used.
    /// </summary>
    internal string Language => state?.Language ?? "MNE";
    internal string? SafeErrorCode => state?.SafeErrorCode;
    internal void RecoverAssociation(JsonObject summary)
    {
        // The server must confirm the association before local state is rebuilt from its summary.
        // A missing code, location or questionnaire flag throws instead of being saved.
        if (summary["associated"]?.GetValue<bool>() != true) throw new InvalidDataException("Povezivanje firme nije potvrđeno u Cloud-u.");
        // The device id falls back to the stored one when the summary omits it. The pending
        // company key and hash are cleared because the company step is past.
        state = state! with { Stage = "ASSOCIATED", CompanyCode = summary["companyCode"]!.GetValue<string>(), Location = summary["locationName"]!.GetValue<string>(), QuestionnaireRecorded = summary["questionnaireRecorded"]!.GetValue<bool>(), InventoryDeviceId = summary["zennoRioDeviceId"]?.GetValue<string>() ?? state.InventoryDeviceId, PendingCompanyKey = null, PendingCompanyBodyHash = null };
        store.Save(state);
    }
    public async Task<JsonObject> NewCompany(string name, string taxId, string city, string contact, string email, string phone, string address, CancellationToken ct, string? postalCode = null, int? employeeCount = null, int? estimatedDeviceCount = null)
    {
        // Fields are trimmed and the email lowercased before hashing, so retyped input that
        // differs only in spacing or email case gives the same hash.
        var body = new JsonObject { ["companyName"] = name.Trim(), ["taxId"] = taxId.Trim(), ["city"] = city.Trim(), ["contactName"] = contact.Trim(), ["contactEmail"] = email.Trim().ToLowerInvariant() };
        if (Blank(phone) is { } p) body["contactPhone"] = p; if (Blank(address) is { } a) body["address"] = a;
        if (Blank(postalCode) is { } postal) body["postalCode"] = postal;
        if (employeeCount is not null) body["employeeCount"] = employeeCount.Value;
        if (estimatedDeviceCount is not null) body["estimatedDeviceCount"] = estimatedDeviceCount.Value;
        // Asking the server first covers a submission whose reply was lost: if it already holds
        // the company, the stage advances without posting again, and the summary is returned in
        // place of the post reply.
        var summary = await AssociationSummary(ct);
        if (summary["companySubmitted"]?.GetValue<bool>() == true)
        {
            state = state! with { Stage = "COMPANY_SUBMITTED", PendingCompanyKey = null, PendingCompanyBodyHash = null };
            store.Save(state);
            return summary;
        }
        // The hash fingerprints the exact serialized body and is compared with the one stored
        // alongside the pending idempotency key.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString())));
        // Changed data under an outstanding key is refused, because the server could match the key
        // to the earlier body.
        if (state?.PendingCompanyBodyHash is { } existingHash && existingHash != hash)
            throw new InvalidDataException("Podaci firme su promijenjeni tokom ponovnog pokušaja. Vratite prethodne podatke ili započnite novu provjeru.");
        // A stored key is reused so a retry after an unknown outcome repeats the same idempotent
        // request.
        var key = state?.PendingCompanyKey ?? Guid.NewGuid().ToString("N");
        // The key must reach durable storage before a timeout can make the
        // request outcome unknown.
        state = state! with { PendingCompanyKey = key, PendingCompanyBodyHash = hash };
        store.Save(state);
        var result = await Send("POST", P("company"), body, key, ct);
        // Clearing the key after success means a later submission gets a fresh key.
        state = state! with { Stage = "COMPANY_SUBMITTED", PendingCompanyKey = null, PendingCompanyBodyHash = null };
        store.Save(state);
        return result;
    }
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    public async Task<JsonObject> Associate(string? code, string location, bool createNew, bool confirmSimilar, CompanyDeviceIdentity identity, CancellationToken ct)
    {
        // The body carries the device identity and its claim secret together with this machine's
        // name.
        var body = new JsonObject { ["location"] = new JsonObject { ["name"] = location.Trim(), ["createNew"] = createNew, ["confirmSimilar"] = confirmSimilar }, ["zennoRioDeviceId"] = identity.DeviceId, ["claimSecret"] = identity.ClaimForAssociation(), ["computerName"] = Environment.MachineName };
        if (code is not null) body["companyCode"] = code;
        // Mutate uses a fresh idempotency key on every call, and that key is not persisted.
        var r = await Mutate("company-association", body, ct);
        // Association clears any recorded recovery stage and error code, so an earlier failure no
        // longer affects the stage predicates.
        state = state! with { Stage = "ASSOCIATED", CompanyCode = r["companyCode"]!.GetValue<string>(), Location = r["locationName"]!.GetValue<string>(), QuestionnaireRecorded = r["questionnaireRecorded"]!.GetValue<bool>(), InventoryDeviceId = identity.DeviceId, RecoveryStage = null, SafeErrorCode = null };
        store.Save(state);
        return r;
    }
    /// <summary>
    /// Associates through the installed identity task: its SYSTEM side hands over this computer's
    /// identity, the association is posted with it, and the confirmed code and location go back as
    /// the device hint. The reply of the association is returned.
    /// </summary>
    public async Task<JsonObject> AssociateScan(string? code, string location, bool createNew, bool confirmSimilar, CancellationToken ct)
    {
        JsonObject? reply = null;
        await CompanyIdentityBroker.AssociateInstalled(async identity =>
        {
            reply = await Associate(code, location, createNew, confirmSimilar, identity, ct);
            return new CompanyAssociationHint(reply["companyCode"]!.GetValue<string>(), reply["locationName"]!.GetValue<string>());
        }, ct);
        return reply!;
    }
    /// <summary>
    /// The answers are copied into a new dictionary, so later changes to the caller's collection do
    /// not alter the saved draft.
    /// </summary>
    public void SaveDraft(IReadOnlyDictionary<string, string> answers) { if (state is not null) { state = state with { QuestionnaireDraft = new Dictionary<string, string>(answers) }; store.Save(state); } }
    public async Task Questionnaire(JsonArray answers, CancellationToken ct)
    {
        // Returns at once when the questionnaire is already saved or the check has moved past it,
        // so repeated calls post nothing.
        if (EffectiveStage is "QUESTIONNAIRE_SAVED" or "LOCAL_SCAN_COMPLETE" or "CONFIGURED" or "FINALIZING" or "LOCAL_SCAN_RUNNING" or "UPLOAD_PENDING" or "OPTIONAL_SCOPE_PENDING") return;
        // The base revision is always 0 here, unlike the scope change, which sends the tracked
        // scopeRevision.
        await Mutate("questionnaire", new JsonObject { ["questionnaireVersion"] = 3, ["baseRevision"] = 0, ["answers"] = answers }, ct);
        state = state! with { Stage = "QUESTIONNAIRE_SAVED" }; store.Save(state);
    }
    public async Task Configure(string location, bool network, CancellationToken ct)
    {
        // Configuration runs once; a check already configured or further on is left untouched.
        if (EffectiveStage is "CONFIGURED" or "LOCAL_SCAN_RUNNING" or "LOCAL_SCAN_COMPLETE" or "UPLOAD_PENDING" or "OPTIONAL_SCOPE_PENDING" or "FINALIZING") return;
        webDomain = null; emailDomain = null;
        var scope = new JsonObject { ["scannedLocationName"] = location, ["businessNetworkConfirmed"] = network };
        // The scope goes first with the current revision, and Mutate then stores the revision the
        // server returns.
        await Mutate("scope", new JsonObject { ["schemaVersion"] = 2, ["baseRevision"] = scopeRevision, ["scope"] = scope }, ct);
        var def = await Send("GET", P("consents?language=" + Language), ct: ct);
        // ENDPOINT_SCAN is always granted, NETWORK_SCAN only when the business network was
        // confirmed, and every other consent type is sent as not granted.
        var consents = new JsonArray(); foreach (var c in def["consents"]!.AsArray()) { var t = c!["consentType"]!.GetValue<string>(); consents.Add(new JsonObject { ["consentType"] = t, ["granted"] = t == "ENDPOINT_SCAN" || (t == "NETWORK_SCAN" && network) }); }
        await Mutate("consents", new JsonObject { ["consentTextVersion"] = 2, ["consents"] = consents }, ct);
        // The selection is rebuilt from the server's plan, keeping only modules flagged as
        // selected.
        var plan = await Send("GET", P("scan-plan"), ct: ct); selected.Clear(); foreach (var m in plan["modules"]!.AsArray().Where(m => m!["selected"]!.GetValue<bool>())) selected.Add(m!["module"]!.GetValue<string>());
        // Any earlier outbox, plan and recovery data are dropped, so a new scan starts from an
        // empty upload queue.
        state = state! with { StorageVersion = 2, Stage = "CONFIGURED", WebDomain = webDomain, EmailDomain = emailDomain, SelectedModules = selected.ToArray(), Outbox = [], DurableUploadPlan = null, RecoveryStage = null, SafeErrorCode = null };
        store.Save(state);
    }
    internal void BeginLocalScan()
    {
        // LOCAL_SCAN_RUNNING is accepted as well, so a scan interrupted or failed through
        // FailLocalScan can be started again.
        if (state is null || EffectiveStage is not ("CONFIGURED" or "LOCAL_SCAN_RUNNING"))
            throw new InvalidOperationException("Provjera nije spremna za lokalno skeniranje.");
        state = state with { StorageVersion = 2, Stage = "LOCAL_SCAN_RUNNING", RecoveryStage = null, SafeErrorCode = null, SafeHttpStatus = null, SafeRequestId = null };
        store.Save(state);
    }
    internal void FailLocalScan()
    {
        if (state is null) return;
        // Recording LOCAL_SCAN_RUNNING as the recovery stage makes EffectiveStage read
        // LOCAL_SCAN_RUNNING, which lets BeginLocalScan run again. Outbox and plan are emptied, so
        // no partial result is kept.
        state = state with { StorageVersion = 2, Stage = "FAILED_RECOVERABLE", RecoveryStage = "LOCAL_SCAN_RUNNING", SafeErrorCode = "LOCAL_SCAN_FAILED", SafeHttpStatus = null, SafeRequestId = null, Outbox = [], DurableUploadPlan = null };
        store.Save(state);
        ScannerPilotLog.Write("LOCAL_SCAN_RUNNING", "LOCAL_SCAN", "LOCAL_SCAN_FAILED");
    }
    /// <summary>
    /// A module counts as local only if the plan selected it and it is either one of the engine's
    /// local modules or NETWORK.
    /// </summary>
    private bool IsLocalModule(string module) => selected.Contains(module) && (SecurityEngineV3.LocalModules.Contains(module) || module == "NETWORK");
    internal void PersistLocalResult(EngineScanResult run, JsonObject? windowsInventory = null)
    {
        // The result is accepted only while the scan is running, including after a failure
        // recorded during the scan.
        if (state is null || EffectiveStage != "LOCAL_SCAN_RUNNING") throw new InvalidOperationException("Lokalno skeniranje nije pokrenuto.");
        var items = new List<ScannerOutbox>();
        // OrderBy is stable, so NETWORK moves last while the other modules keep their enumeration
        // order.
        foreach (var module in run.CollectorResults.Keys.Where(IsLocalModule)
            .OrderBy(module => module == "NETWORK" ? 1 : 0))
        {
            if (!run.CollectorResults.TryGetValue(module, out var result)) throw new InvalidDataException("Lokalni rezultat nije potpun.");
            Add(items, $"modules/{module}/start", []);
            // Observations are converted to the wire form the server supports and then sent in
            // groups of 75. For example, 160 observations give three posts of 75, 75 and 10,
            // placed between the module's start and complete items.
            foreach (var chunk in result.Observations.Select(o => NetworkNameWireCompatibility.Observation(o.ToWire(), state.NetworkNamesSupported, state.WindowsNetworkNamesSupported)).Chunk(75)) Add(items, "observations", new JsonObject { ["schemaVersion"] = 2, ["observations"] = new JsonArray([.. chunk]) });
            Add(items, $"modules/{module}/complete", new JsonObject { ["status"] = result.Status });
        }
        // An empty queue means none of the collected modules was selected, and saving it would
        // later leave nothing to upload.
        if (items.Count == 0) throw new InvalidDataException("Lokalni rezultat nema izabrane module.");
        // The computer profile is queued only when the server supports it and an age was saved.
        if (state.ComputerProfileSupported && state.ComputerAge is { } age)
            Add(items, "computer-profile", new JsonObject
            {
                ["schemaVersion"] = 1,
                ["ageRange"] = age
            });
        if (windowsInventory is not null)
        {
            // The inventory is deep-cloned so the compatibility step edits a copy, not the
            // caller's object.
            var wire = (JsonObject)windowsInventory.DeepClone();
            InventoryWireCompatibility.Apply(
                wire,
                state.InventoryExtensionsVersion);
            Add(items, "windows-inventory", wire);
        }
        // Outbox and DurableUploadPlan are built as two separate lists, so draining the outbox
        // leaves the plan whole for a later replay. The stage is saved twice, first as
        // LOCAL_SCAN_COMPLETE, then as UPLOAD_PENDING.
        state = state with { StorageVersion = 2, Stage = "LOCAL_SCAN_COMPLETE", Outbox = [.. items], DurableUploadPlan = [.. items], RecoveryStage = null, SafeErrorCode = null, SafeHttpStatus = null, SafeRequestId = null }; store.Save(state);
        state = state with { Stage = "UPLOAD_PENDING" }; store.Save(state);
    }
    /// <summary>
    /// Each item stores its absolute path and an idempotency key generated once, so every resend of
    /// that item after a restart carries the same key.
    /// </summary>
    private void Add(List<ScannerOutbox> target, string path, JsonObject body)
        => target.Add(new(P(path), body.ToJsonString(), Guid.NewGuid().ToString("N")));
    public async Task Upload(EngineScanResult run, CancellationToken ct)
    {
        // A result is persisted only while the scan still counts as running; otherwise the run
        // argument is ignored and the saved queue is used.
        if (EffectiveStage == "LOCAL_SCAN_RUNNING") PersistLocalResult(run);
        await Continue(ct);
    }
    public async Task Retry(CancellationToken ct)
    {
        // Refuses when there is nothing stored to resend, so a retry never starts an upload from
        // empty state.
        if (!CanRetryUpload) throw new InvalidOperationException("Nema sačuvanog prenosa za ponovni pokušaj.");
        await Continue(ct);
    }

    private async Task Continue(CancellationToken ct)
    {
        // The three blocks run in order, and each rechecks EffectiveStage. One call can therefore
        // go from upload to completion, and a retry that starts at a later stage skips the earlier
        // ones.
        if (EffectiveStage is "LOCAL_SCAN_COMPLETE" or "UPLOAD_PENDING")
        {
            // An empty outbox with a saved plan is refilled from a copy of the plan, replaying
            // every item with its original idempotency key.
            if (state.Outbox.Count == 0 && state.DurableUploadPlan is { Count: > 0 })
                state = state with { Outbox = new List<ScannerOutbox>(state.DurableUploadPlan) };
            if (state.Outbox.Count == 0) throw new InvalidOperationException("Sačuvani rezultat nije dostupan; pokrenite novu provjeru.");
            state = state with { Stage = "UPLOAD_PENDING", RecoveryStage = null, SafeErrorCode = null }; store.Save(state);
            try { await Flush(ct); }
            catch (Exception ex) { RecordFailure("UPLOAD_PENDING", UploadCode(ex), ex); throw; }
            // The plan is discarded only after every item was sent.
            state = state with { Stage = "OPTIONAL_SCOPE_PENDING", Outbox = [], DurableUploadPlan = null, RecoveryStage = null, SafeErrorCode = null }; store.Save(state);
        }
        if (EffectiveStage == "OPTIONAL_SCOPE_PENDING")
        {
            try { await RunOptional(ct); }
            catch (Exception ex) { RecordFailure("OPTIONAL_SCOPE_PENDING", OptionalCode(ex), ex); throw; }
            // The completion item is queued before FINALIZING is saved, so a retry in that stage
            // finds it in the outbox.
            EnsureFinalization();
        }
        if (EffectiveStage == "FINALIZING")
        {
            // Calling it again here adds the completion item only when the outbox is empty, so a
            // retry does not queue it twice.
            EnsureFinalization();
            try { await Flush(ct); }
            catch (Exception ex) { RecordFailure("FINALIZING", "FINALIZATION_FAILED", ex); throw; }
        }
    }

    /// <summary>
    /// A 4xx ScannerApiException, such as 409, counts as rejected. Server errors left after the
    /// retries, network failures, timeouts and any other exception count as unavailable.
    /// </summary>
    private static string UploadCode(Exception ex) => ex is ScannerApiException { Status: >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError } ? "UPLOAD_REJECTED" : "UPLOAD_UNAVAILABLE";
    private static string OptionalCode(Exception ex) => ex is ScannerApiException { Code: "OPTIONAL_SCAN_TIMEOUT" } ? "OPTIONAL_SCAN_TIMEOUT" : "OPTIONAL_SCAN_FAILED";

    private void RecordFailure(string recoveryStage, string code, Exception ex)
    {
        if (state is null) return;
        var ex_http = ex as ScannerApiException;
        // Only the HTTP status and request id of a ScannerApiException are stored; other
        // exceptions leave both null.
        state = state with { Stage = "FAILED_RECOVERABLE", RecoveryStage = recoveryStage, SafeErrorCode = code, SafeHttpStatus = ex_http?.Status is { } status ? (int)status : null, SafeRequestId = ex_http?.RequestId };
        store.Save(state); ScannerPilotLog.Write(recoveryStage, recoveryStage, code, ex_http?.RequestId);
    }
    private void EnsureFinalization()
    {
        if (state is null) return;
        // The item is added to the current list in place, and the `with` copy below carries that
        // same list into the new state.
        if (state.Outbox.Count == 0) Add(state.Outbox, "complete", []);
        state = state with { Stage = "FINALIZING", RecoveryStage = null, SafeErrorCode = null }; store.Save(state);
    }
    private async Task Flush(CancellationToken ct)
    {
        // Items are drained from the head one at a time. Each is removed and saved only after its
        // POST succeeds, so after a crash the queue restarts at the first unconfirmed item.
        while (state?.Outbox is { Count: > 0 })
        {
            var item = state.Outbox[0];
            await Send("POST", item.Path, JsonNode.Parse(item.Body)!.AsObject(), item.Key, ct);
            state.Outbox.RemoveAt(0);
            // A successful completion request ends the check: the stage becomes COMPLETED and the
            // upload plan and failure data are cleared.
            if (item.Path == P("complete")) state = state with { Stage = "COMPLETED", ResultReference = state.PublicCheckId, DurableUploadPlan = null, RecoveryStage = null, SafeErrorCode = null, SafeHttpStatus = null, SafeRequestId = null };
            store.Save(state);
        }
    }

    private Task RunOptional(CancellationToken ct)
    {
        // Cancellation is checked first; after that the method only clears the domain fields in
        // memory and in the saved state, and finishes synchronously.
        ct.ThrowIfCancellationRequested();
        webDomain = null; emailDomain = null;
        if (state is not null) { state = state with { WebDomain = null, EmailDomain = null }; store.Save(state); }
        return Task.CompletedTask;
    }
    public Task<JsonObject> Result(CancellationToken ct) => Send("GET", P("public-result"), ct: ct);
    /// <summary>
    /// Each call gets a fresh idempotency key, so Send can retry within the call, but a second call
    /// is a new request. The report endpoints allow replies up to 8 MiB.
    /// </summary>
    public Task<JsonObject> RequestReport(CancellationToken ct) => Send("POST", P("proforma"), new(), Guid.NewGuid().ToString("N"), ct, maxBytes: 8 * 1024 * 1024);
    public Task<JsonObject> RecordReportRequest(CancellationToken ct) => Send("POST", P("report-request"), new(), Guid.NewGuid().ToString("N"), ct, maxBytes: 8 * 1024 * 1024);
    public Task<JsonObject> ReadReportRequest(CancellationToken ct) => Send("GET", P("report-request"), ct: ct, maxBytes: 8 * 1024 * 1024);
    /// <summary>
    /// Every mutation gets a new key, and a reply carrying an integer scopeRevision updates the
    /// revision that later scope changes send as their base.
    /// </summary>
    private async Task<JsonObject> Mutate(string operation, JsonObject body, CancellationToken ct) { var r = await Send("POST", P(operation), body, Guid.NewGuid().ToString("N"), ct); if (r["scopeRevision"] is JsonValue v && v.TryGetValue<int>(out var rev)) scopeRevision = rev; return r; }
    /// <summary>
    /// Disposing the client also disposes the handler it was constructed with.
    /// </summary>
    public void Dispose() => http.Dispose();
}
