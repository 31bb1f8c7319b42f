using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Contracts;

/// <summary>
/// Client check state. Early questions live in the server state under the target
/// hash; after association the loaded questionnaire and editable answer draft
/// live under the check id.
/// </summary>
public sealed class CheckState
{
    /// <summary>The check runs through the company platform flow.</summary>
    public bool CompanyPlatformFlow { get; set; }
    /// <summary>The company already existed at association.</summary>
    public bool ExistingCompany { get; set; }
    /// <summary>Association with the company completed.</summary>
    public bool AssociationComplete { get; set; }
    /// <summary>False until association completed and the inherited questionnaire was bound.</summary>
    public bool InheritedQuestionnaire { get; set; }
    /// <summary>When the association claim — and this client session — lapses.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>Questionnaire version the current draft corresponds to.</summary>
    public int QuestionnaireRevision { get; set; }
    /// <summary>Business-network scope revision the server reported.</summary>
    public int ScopeRevision { get; set; }
    /// <summary>Server-projected target answers (client stays display-dumb).</summary>
    public JsonObject ServerState { get; set; }
    /// <summary>Pending mutation currently sending or last uncertain.</summary>
    public PendingOperation? Pending { get; set; }
    /// <summary>Hosting providers confirmed on the server.</summary>
    public bool DomainAuthorized { get; set; }
    /// <summary>The signed public single-domain scan was handled.</summary>
    public bool PublicScanHandled { get; set; }
    /// <summary>The user chose the optional extra verified check.</summary>
    public bool AdditionalCheckChosen { get; set; }
    /// <summary>An extra check was requested at least once (survives an offline start).</summary>
    public bool PerimeterRequested { get; set; }
    /// <summary>The questionnaire continuation was released (the run was offered to the isolate).</summary>
    public bool PerimeterHandled { get; set; }
    /// <summary>Once the isolate reaches a terminal scan decision, relaunch uses the real scanner.</summary>
    public bool RealScan { get; set; }
    /// <summary>A perimeter launch may already have started; recovery must not offer a second physical launch.</summary>
    public bool StartUncertain { get; set; }
    /// <summary>The user asked to stop an already launched isolate run.</summary>
    public bool CancelRequested { get; set; }
    /// <summary>The server reported a conflicting questionnaire revision.</summary>
    public bool Conflict { get; set; }
    /// <summary>The server reported a conflicting scope revision.</summary>
    public bool ScopeConflict { get; set; }
    /// <summary>True once the association claim has lapsed.</summary>
    public bool Expired => ExpiresAt <= DateTimeOffset.UtcNow;
    /// <summary>Project-signed public perimeter binding id.</summary>
    public string PerimeterBindingId { get; set; } = "";
    /// <summary>Server perimeter job id.</summary>
    public string PerimeterJobId { get; set; } = "";
    public int StorageVersion { get; set; } = 1;
    public int ApiVersion { get; set; } = 1;
    public int SchemaVersion { get; set; } = 2;
    public int QuestionnaireVersion { get; set; } = 2;
    public string CheckId { get; set; } = "";
    /// <summary>Server-issued nine-character public check number (check-result page).</summary>
    public string PublicCheckId { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string LocationName { get; set; } = "";
    public string SessionToken { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public DateTimeOffset LastActivity { get; set; } = DateTimeOffset.UtcNow;
    public string Language { get; set; } = "MNE";
    public string Country { get; set; } = "ME";
    public string Page { get; set; } = "Company";
    public string Section { get; set; } = "A";
    public JsonObject Draft { get; set; } = new();
    public JsonObject Confirmed { get; set; } = new();
    /// <summary>Server question definitions (localized label, required/optional) by code.</summary>
    public Dictionary<string, JsonObject> Definitions { get; set; } = [];
    public JsonObject ConsentDraft { get; set; } = new();
    /// <summary>Business-network scope draft: a confirmation flag plus presence targets (URL or owned domain).</summary>
    public JsonObject ScopeDraft { get; set; } = new JsonObject { ["businessNetworkConfirmed"] = false };
    /// <summary>Bounded hosting-check re-presentations per provider code.</summary>
    public Dictionary<string, int> HostingAttempts { get; set; } = [];
    /// <summary>Hosting acknowledgements the server already holds, per provider code.</summary>
    public List<string> HostingHandled { get; set; } = [];
    /// <summary>Projected public scan outcome label (informational).</summary>
    public string PublicScanOutcome { get; set; } = "NOT_ASSESSED";
    /// <summary>Projected perimeter outcome label (informational).</summary>
    public string PerimeterOutcome { get; set; } = "NOT_ASSESSED";
    /// <summary>Saved unsubmitted scan attempts; Start resubmits, Cancel deletes them.</summary>
    public List<PendingOperation> ScanOutbox { get; set; } = [];
    public string Status { get; set; } = "CREATED";
}

/// <summary>One remembered mutation for explicit safe retry or reconciliation.</summary>
public sealed class PendingOperation
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string Body { get; set; } = "{}";
    public int Attempts { get; set; }
    public DateTimeOffset NextAttempt { get; set; }
    public JsonObject Baseline { get; set; } = new();
    public JsonObject DraftAtSend { get; set; } = new();
}

/// <summary>
/// One typed failure from the central API: the stable contract code, the
/// locally knowable HTTP status, and any request id for support correlation.
/// </summary>
public sealed class ApiFault(
    string code,
    int status = 0,
    string? requestId = null,
    int retrySeconds = 0) : Exception("Check request was not accepted.")
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public string? RequestId { get; } = Guid.TryParse(requestId, out var parsed)
        ? parsed.ToString()
        : null;
    /// <summary>
    /// Seconds the API says to wait before retrying — the <c>Retry-After</c>
    /// header, which stays advisory even for failures whose BODY deadline was
    /// server-anchored (such a body's own <c>retryAfterSeconds</c> is
    /// <c>notBefore - serverNow</c>). 0 when the API sent none.
    /// </summary>
    public int RetrySeconds { get; } = retrySeconds;
    /// <summary>True when this client session ended (401): token expired or revoked.</summary>
    public bool IsSessionEnded =>
        Status == 401 || Code is "TOKEN_EXPIRED" or "INVALID_TOKEN";
    /// <summary>True for failures where the request may simply be retried later.</summary>
    public bool IsTransient => Status is 0 or 429 || Status >= 500;
}
