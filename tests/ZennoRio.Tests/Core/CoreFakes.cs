/*
 * Test doubles for the check core. FakeCheckApi is an in-memory check API: it records each request
 * in Calls and updates a little shared state per path (status, revision, answers, consents and
 * public-scan jobs). MemoryStore keeps the last saved state as JSON, PanelHandler imitates a
 * hosting panel over HttpClient, and CoreData generates questionnaire definitions. Tests set the
 * public fields first, then run the core and inspect Calls. Faults injects one-shot exceptions,
 * and OnSend runs after each reply has been built.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.Tests.Core;

/// <summary>One request the check core sent: the path is relative to the check when it lies under it.</summary>
public sealed record Call(string Method, string Path, string? Token, JsonObject? Body, string? Key);

/// <summary>Test transport: records every request and answers as a small in-memory check API.</summary>
sealed class FakeCheckApi : ICheckTransport
{
    /// <summary>
    /// Matches the checkId "c1" returned by start; paths under it are stripped to relative form
    /// such as "company", while other paths keep their full form, e.g. "/api/v1/checks/start".
    /// </summary>
    const string Prefix = "/api/v1/checks/c1/";
    /// <summary>
    /// Maps answer codes to company body fields, so a company save also records those values as
    /// answers that resume later returns.
    /// </summary>
    static readonly (string Code, string Field)[] CompanyFields = [("COMPANY_NAME", "companyName"), ("CONTACT_EMAIL", "contactEmail"), ("CONTACT_PHONE", "contactPhone")];
    public readonly List<Call> Calls = [];
    /// <summary>Faults thrown once, by relative path.</summary>
    public readonly Dictionary<string, ApiFault> Faults = [];
    public Action<string>? OnSend;
    /// <summary>
    /// Status moves from CREATED to QUESTIONNAIRE_IN_PROGRESS to QUESTIONNAIRE_COMPLETED; JobStatus
    /// is stamped on each public-scan job when it is started.
    /// </summary>
    public string Status = "CREATED", JobStatus = "COMPLETED";
    /// <summary>
    /// Incremented before each company or questionnaire save is returned, so the first save reports
    /// 1.
    /// </summary>
    public int Revision;
    public JsonObject Answers = new(), Consents = new();
    public JsonArray Plan = new();
    public JsonObject Public = new() { ["authorized"] = false, ["scopeRevision"] = 0, ["jobs"] = new JsonArray() };
    /// <summary>
    /// Recomputed on each read as one hour past the real clock, so returned sessions and answers
    /// never look expired during a test.
    /// </summary>
    static string Expiry => DateTimeOffset.UtcNow.AddHours(1).ToString("O");

    public Task<JsonObject> SendAsync(string method, string path, string? token = null, string? body = null, string? key = null, CancellationToken cancellationToken = default)
    {
        // The call is recorded before faults are checked, so a faulted request still appears in
        // Calls; AsObject throws if a body is JSON but not an object.
        var call = new Call(method, path.StartsWith(Prefix) ? path[Prefix.Length..] : path, token, body is null ? null : JsonNode.Parse(body)!.AsObject(), key);
        Calls.Add(call);
        // Remove takes the fault out, so only the first request to that path throws and a retry
        // gets a normal answer.
        if (Faults.Remove(call.Path, out var fault)) throw fault;
        // A missing body becomes an empty object, so optional field reads return null instead of
        // dereferencing null.
        var reply = Answer(call.Path, call.Body ?? new JsonObject());
        // Runs after the state change, so the hook sees updated state; it does not run when a
        // fault was thrown.
        OnSend?.Invoke(call.Path);
        return Task.FromResult(reply);
    }

    JsonObject Answer(string path, JsonObject body)
    {
        switch (path)
        {
            case "/api/v1/checks/start":
                return new() { ["apiVersion"] = 1, ["schemaVersion"] = 2, ["questionnaireVersion"] = 2, ["checkId"] = "c1", ["publicCheckId"] = "P00000001", ["sessionToken"] = "tok", ["expiresAt"] = Expiry };
            case "/api/v1/company/lookup":
                return new() { ["name"] = "ACME d.o.o." };
            case "company":
                // Only fields present in the body are copied; DeepClone is needed because a
                // JsonNode can belong to one parent only.
                foreach (var (code, field) in CompanyFields) if (body[field] is { } value) Answers[code] = value.DeepClone();
                Status = "QUESTIONNAIRE_IN_PROGRESS";
                return new() { ["status"] = Status, ["questionnaireRevision"] = ++Revision };
            case "questionnaire/partial" or "questionnaire":
                // Partial and final saves both merge answers by code, with later values
                // overwriting earlier ones; only the final save marks the questionnaire completed.
                foreach (var answer in body["answers"]!.AsArray()) Answers[answer!["code"]!.GetValue<string>()] = answer["value"]?.DeepClone();
                if (path == "questionnaire") Status = "QUESTIONNAIRE_COMPLETED";
                return new() { ["questionnaireRevision"] = ++Revision };
            // Rebuilds the answer list from Answers, marking each one CONFIRMED; clones keep
            // callers from mutating the fake's state.
            case "resume":
                return new()
                {
                    ["status"] = Status, ["expiresAt"] = Expiry, ["questionnaireRevision"] = Revision, ["scopeRevision"] = 0,
                    ["answers"] = new JsonArray(Answers.Select(p => (JsonNode)new JsonObject { ["code"] = p.Key, ["value"] = p.Value?.DeepClone(), ["status"] = "CONFIRMED", ["expiresAt"] = Expiry }).ToArray()),
                    ["consents"] = Consents.DeepClone(), ["modules"] = new JsonArray(),
                };
            case "scan-plan":
                return new() { ["modules"] = Plan.DeepClone() };
            // Each scope call authorizes the scan and bumps scopeRevision, so the first call
            // returns 1.
            case "public-scan/scope":
                Public["authorized"] = true;
                Public["webDomain"] = body["webDomain"]?.DeepClone();
                Public["scopeRevision"] = Public["scopeRevision"]!.GetValue<int>() + 1;
                return new() { ["scopeRevision"] = Public["scopeRevision"]!.GetValue<int>() };
            // Every start appends a job with id "j1", so repeated starts produce duplicate ids.
            case "public-scan/start":
                Public["jobs"]!.AsArray().Add(new JsonObject { ["kind"] = body["kind"]!.DeepClone(), ["jobId"] = "j1", ["jobStatus"] = JobStatus });
                return (JsonObject)Public.DeepClone();
            case "public-scan/status":
                return (JsonObject)Public.DeepClone();
            case "public-scan/cancel":
                // Cancels every job whose id matches, duplicates included, and replies with an
                // empty object.
                foreach (var job in Public["jobs"]!.AsArray()) if (job!["jobId"]!.GetValue<string>() == body["jobId"]!.GetValue<string>()) job["jobStatus"] = "CANCELLED";
                return new();
        }
        // An unmatched path such as "questionnaire?language=EN" yields Definition("EN"); any other
        // path gets an empty object.
        return path.StartsWith("questionnaire?language=") ? CoreData.Definition(path.Split('=')[1]) : new JsonObject();
    }
}

/// <summary>Memory state store: keeps the last save as JSON, a pristine state when empty.</summary>
sealed class MemoryStore : IStateStore
{
    string? json;
    /// <summary>
    /// Both directions use WireJson.Options, so the round trip uses the wire format; after Clear,
    /// Load returns a fresh state.
    /// </summary>
    public CheckState Load() => json is null ? new CheckState() : JsonSerializer.Deserialize<CheckState>(json, WireJson.Options)!;
    public void Save(CheckState state) => json = JsonSerializer.Serialize(state, WireJson.Options);
    public void Clear() => json = null;
}

/// <summary>Hosting panel stand-in for the client's handler seam: answers by path, records the Authorization headers.</summary>
sealed class PanelHandler(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// One entry per request, holding that request's Authorization values joined by commas.
    /// </summary>
    public readonly List<string> Authorizations = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // HttpHeaders.GetValues throws when the header is absent, so every request sent through
        // this handler must carry Authorization.
        Authorizations.Add(string.Join(",", request.Headers.GetValues("Authorization")));
        return Task.FromResult(answer(request.RequestUri!.PathAndQuery));
    }
    /// <summary>
    /// Defaults to 200 with application/json; the type parameter lets tests return other content
    /// such as HTML.
    /// </summary>
    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK, string type = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, type) };
    /// <summary>A cPanel account of example.com with one PHP version and one database.</summary>
    public static PanelHandler Cpanel() => new(path =>
        path.Contains("DomainInfo/list_domains") ? Json("""{"result":1,"data":{"main_domain":"example.com"}}""")
        : path.Contains("LangPHP") ? Json("""{"result":1,"data":[{"vhost":"example.com","version":"ea-php81"}]}""")
        : path.Contains("Mysql/list_databases") ? Json("""{"result":1,"data":[{"database":"user_wp"}]}""")
        : Json("{}", HttpStatusCode.NotFound));
}

/// <summary>
/// Builds questionnaire definitions used by the fake transport's language path and by tests
/// directly.
/// </summary>
static class CoreData
{
    /// <summary>A questionnaire definition of 50 questions: company, contact, a condition, a multiple choice and its row group.</summary>
    public static JsonObject Definition(string language = "MNE", int version = 2, int count = 50)
    {
        // Seven fixed questions: COND applies when Q1 is YES, and SYSTEM_ROWS when SYSTEMS
        // contains A or B. With count 50, fillers F7 through F49 follow; a count of seven or less
        // adds none.
        var questions = new JsonArray(
            Question("COMPANY_NAME", "TEXT", """{"type":"string","minLength":1}""", required: true),
            Question("CONTACT_EMAIL", "TEXT", """{"type":"string","format":"email"}"""),
            Question("CONTACT_PHONE", "TEXT", """{"type":"string"}"""),
            Question("Q1", "SINGLE", """{"enum":["YES","NO"]}"""),
            Question("COND", "TEXT", """{"$id":"https://schemas.example/cond","type":"string"}""", """{"code":"Q1","anyOf":["YES"]}"""),
            Question("SYSTEMS", "MULTIPLE", """{"type":"array","items":{"enum":["A","B","NONE"]}}"""),
            Question("SYSTEM_ROWS", "ROWS", """{"type":"array","items":{"type":"object"}}""", """{"code":"SYSTEMS","anyOf":["A","B"]}"""));
        while (questions.Count < count) questions.Add(Question("F" + questions.Count, "TEXT", """{"type":"string"}"""));
        // maxLogicalQuestions stays 50 whatever count is; the presentation marks NONE as exclusive
        // and groups SYSTEM_ROWS under SYSTEMS.
        return new JsonObject
        {
            ["questionnaireVersion"] = version, ["maxLogicalQuestions"] = 50, ["language"] = language, ["questions"] = questions,
            ["presentation"] = JsonNode.Parse("""
                {"version":1,"companyQuestions":["COMPANY_NAME","CONTACT_EMAIL","CONTACT_PHONE"],"exclusiveOptions":["NONE"],
                 "rowGroups":[{"parent":"SYSTEMS","identity":"system","questions":["SYSTEM_ROWS"]}],"fields":[],
                 "time":{"rows":{"base":10,"perRow":20,"maximum":100}}}
                """),
        };
    }

    /// <summary>
    /// Every question estimates 10 seconds; an omitted condition is stored as JSON null.
    /// </summary>
    static JsonObject Question(string code, string type, string schema, string? condition = null, bool required = false) => new()
    {
        ["code"] = code, ["type"] = type, ["required"] = required, ["estimatedSeconds"] = 10,
        ["valueSchema"] = JsonNode.Parse(schema), ["condition"] = condition is null ? null : JsonNode.Parse(condition),
    };
}
