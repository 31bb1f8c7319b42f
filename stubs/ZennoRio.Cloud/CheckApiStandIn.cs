// Stand-in for the ZennoRio cloud's check API (/api/v1/), not the real service: an in-memory
// HttpMessageHandler that keeps companies and checks and answers what the scanner needs, computed
// from what it sends. Used by the tests under the scanner client's HttpClient.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.Cloud;

public sealed record CheckApiRequest(string Method, string Path, string? Bearer, string? IdempotencyKey, JsonNode? Body);

public sealed class CheckApiStandIn(IEnumerable<string> localModules) : HttpMessageHandler
{
    private const string Api = "/api/v1/";
    private static readonly string[] ProfileFields = ["companyName", "taxId", "city", "postalCode", "contactName", "contactEmail", "contactPhone", "address", "employeeCount", "estimatedDeviceCount", "country"];
    private readonly string[] modules = [.. localModules];
    private readonly object gate = new();
    private readonly Dictionary<string, Company> companies = [];
    private readonly Dictionary<string, Check> checks = [];
    private readonly Dictionary<string, (int Count, HttpStatusCode Status)> failures = [];
    private readonly List<CheckApiRequest> requests = [];
    private int requestNumber;

    private sealed class Company(string code, JsonObject profile)
    {
        public string Code { get; } = code;
        public JsonObject Profile { get; } = profile;
        public List<string> Locations { get; } = [];
        public JsonObject? Answers { get; set; }
    }

    private sealed class Check(string id, string publicId, string token)
    {
        public string Id { get; } = id;
        public string PublicId { get; } = publicId;
        public string Token { get; set; } = token;
        public string Status { get; set; } = "STARTED";
        public JsonObject? Submitted { get; set; }
        public Company? Company { get; set; }
        public string? Location { get; set; }
        public string? DeviceId { get; set; }
        public int Revision { get; set; }
        public JsonObject Scope { get; set; } = [];
        public Dictionary<string, bool> Consents { get; } = [];
        public Dictionary<string, (HttpStatusCode Status, JsonObject Body)> Replies { get; } = [];
        public List<(string Route, JsonObject Body)> Uploads { get; } = [];
        public int? ReportReads { get; set; }
    }

    public IReadOnlyList<CheckApiRequest> Requests { get { lock (gate) return [.. requests]; } }

    /// <summary>The routes of the upload posts stored for a check, in order (a replayed key stores nothing).</summary>
    public IReadOnlyList<string> Stored(string checkId) { lock (gate) return [.. checks[checkId].Uploads.Select(u => u.Route)]; }

    /// <summary>The next <paramref name="count"/> requests whose path ends with the suffix get this status.</summary>
    public void FailNext(string pathSuffix, int count, HttpStatusCode status) { lock (gate) failures[pathSuffix] = (count, status); }

    /// <summary>The check's session token stops being accepted.</summary>
    public void RevokeToken(string checkId) { lock (gate) checks[checkId].Token = ""; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var bytes = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        JsonObject? body = null;
        try { if (bytes.Length > 0) body = JsonNode.Parse(bytes) as JsonObject; } catch (JsonException) { return Reply(HttpStatusCode.BadRequest, Error("INVALID_JSON")); }
        var bearer = request.Headers.Authorization is { Scheme: "Bearer" } authorization ? authorization.Parameter : null;
        var key = request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null;
        lock (gate)
        {
            requests.Add(new(request.Method.Method, uri.PathAndQuery, bearer, key, body?.DeepClone()));
            foreach (var (suffix, failure) in failures)
                if (failure.Count > 0 && uri.AbsolutePath.EndsWith(suffix, StringComparison.Ordinal))
                {
                    failures[suffix] = (failure.Count - 1, failure.Status);
                    return Reply(failure.Status, Error(Regex.Replace(failure.Status.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant()));
                }
            var (status, reply) = Route(request.Method.Method, uri, bearer, key, body ?? []);
            return Reply(status, reply);
        }
    }

    private (HttpStatusCode, JsonObject) Route(string method, Uri uri, string? bearer, string? key, JsonObject body)
    {
        var path = uri.AbsolutePath;
        if (method == "GET" && path == Api + "checks/questionnaire-definition") return Ok(Definition());
        if (method == "POST" && path == Api + "company/lookup") return Lookup(body);
        if (method == "POST" && path == Api + "checks/start") return Start(body);
        if (!path.StartsWith(Api + "checks/", StringComparison.Ordinal) || path.IndexOf('/', (Api + "checks/").Length) is var slash && slash < 0)
            return (HttpStatusCode.NotFound, Error("NOT_FOUND"));
        var id = Uri.UnescapeDataString(path[(Api + "checks/").Length..slash]);
        if (!checks.TryGetValue(id, out var check) || check.Token.Length == 0 || bearer != check.Token)
            return (HttpStatusCode.Unauthorized, Error("INVALID_TOKEN"));
        // A repeated idempotency key gets the first reply again and changes nothing.
        if (key is not null && check.Replies.TryGetValue(key, out var first)) return (first.Status, (JsonObject)first.Body.DeepClone());
        var (status, reply) = Answer(check, method, path[(slash + 1)..], body);
        if (key is not null && (int)status < 500) check.Replies[key] = (status, (JsonObject)reply.DeepClone());
        return (status, reply);
    }

    private (HttpStatusCode, JsonObject) Answer(Check check, string method, string route, JsonObject body)
    {
        switch (method, route)
        {
            case ("GET", "resume"):
                return Ok(new JsonObject
                {
                    ["checkId"] = check.Id, ["status"] = check.Status, ["scopeRevision"] = check.Revision, ["computerProfileSupported"] = true,
                    ["consents"] = new JsonObject([.. check.Consents.Select(c => KeyValuePair.Create(c.Key, (JsonNode?)c.Value))]),
                    ["scope"] = check.Scope.DeepClone(), ["scanPlan"] = new JsonObject { ["modules"] = Plan(check) }
                });
            case ("POST", "company"):
                check.Submitted = Profile(body);
                check.Status = "COMPANY_SUBMITTED";
                return Ok(new JsonObject { ["companySubmitted"] = true });
            case ("GET", "company-association"):
                var summary = Profile(check.Company?.Profile ?? check.Submitted ?? []);
                summary["associated"] = check.Company is not null;
                summary["companySubmitted"] = check.Submitted is not null;
                summary["companyCode"] = check.Company?.Code;
                summary["locationName"] = check.Location;
                summary["zennoRioDeviceId"] = check.DeviceId;
                summary["questionnaireRecorded"] = check.Company?.Answers is not null;
                summary["questionnaireAnswers"] = check.Company?.Answers?.DeepClone();
                return Ok(summary);
            case ("POST", "company-association"):
                return Associate(check, body);
            case ("POST", "questionnaire"):
                if (check.Company is null) return (HttpStatusCode.Conflict, Error("COMPANY_NOT_ASSOCIATED"));
                check.Company.Answers = new JsonObject([.. body["answers"]!.AsArray().Select(a => KeyValuePair.Create(a!["code"]!.GetValue<string>(), a["value"]?.DeepClone()))]);
                check.Status = "QUESTIONNAIRE_SAVED";
                return Ok(new JsonObject { ["recorded"] = true, ["scopeRevision"] = check.Revision });
            case ("POST", "scope"):
                if (body["baseRevision"]?.GetValue<int>() != check.Revision) return (HttpStatusCode.Conflict, Error("SCOPE_REVISION_CONFLICT"));
                check.Scope = (JsonObject)body["scope"]!.DeepClone();
                check.Revision++;
                return Ok(new JsonObject { ["scopeRevision"] = check.Revision });
            case ("GET", "consents"):
                return Ok(new JsonObject
                {
                    ["consentTextVersion"] = 2,
                    ["consents"] = new JsonArray(new JsonObject { ["consentType"] = "ENDPOINT_SCAN", ["text"] = "Read-only check of this computer." },
                        new JsonObject { ["consentType"] = "NETWORK_SCAN", ["text"] = "Read-only discovery of the business network." })
                });
            case ("POST", "consents"):
                foreach (var consent in body["consents"]!.AsArray())
                    check.Consents[consent!["consentType"]!.GetValue<string>()] = consent["granted"]!.GetValue<bool>();
                return Ok(new JsonObject { ["scopeRevision"] = check.Revision });
            case ("GET", "scan-plan"):
                return Ok(new JsonObject { ["modules"] = Plan(check) });
            case ("POST", "complete"):
                check.Status = "COMPLETED";
                return Ok(new JsonObject { ["status"] = check.Status });
            case ("GET", "public-result"):
                if (check.Status != "COMPLETED") return (HttpStatusCode.Conflict, Error("RESULT_NOT_READY"));
                // The score is the share of uploaded modules that completed.
                var results = check.Uploads.Where(u => u.Route.StartsWith("modules/", StringComparison.Ordinal) && u.Route.EndsWith("/complete", StringComparison.Ordinal)).ToArray();
                var score = results.Length == 0 ? 0 : (int)Math.Round(100.0 * results.Count(r => r.Body["status"]?.GetValue<string>() == "COMPLETED") / results.Length);
                return Ok(new JsonObject
                {
                    ["publicCheckId"] = check.PublicId, ["overallScore"] = score,
                    ["riskLabel"] = score >= 80 ? "GOOD" : score >= 60 ? "ATTENTION" : score >= 40 ? "HIGH_RISK" : "CRITICAL"
                });
            case ("POST", "report-request"):
                check.ReportReads ??= 0;
                return Ok(new JsonObject { ["requestStatus"] = "RECORDED", ["documentStatus"] = "PENDING" });
            case ("GET", "report-request"):
                if (check.ReportReads is not { } reads) return (HttpStatusCode.NotFound, Error("REPORT_REQUEST_NOT_FOUND"));
                check.ReportReads = reads + 1;
                return reads == 0
                    ? Ok(new JsonObject { ["requestStatus"] = "RECORDED", ["documentStatus"] = "PENDING" })
                    : Ok(new JsonObject { ["requestStatus"] = "RECORDED", ["documentStatus"] = "READY", ["fileName"] = $"predracun-{check.PublicId}.pdf", ["pdfBase64"] = Convert.ToBase64String(Pdf(check.PublicId)) });
            case ("POST", _) when route is "observations" or "computer-profile" or "windows-inventory" || Regex.IsMatch(route, "^modules/[A-Z_]+/(start|complete)$"):
                if (check.Status == "COMPLETED") return (HttpStatusCode.Conflict, Error("CHECK_COMPLETED"));
                check.Uploads.Add((route, (JsonObject)body.DeepClone()));
                return Ok(new JsonObject { ["accepted"] = true });
            default:
                return (HttpStatusCode.NotFound, Error("NOT_FOUND"));
        }
    }

    private (HttpStatusCode, JsonObject) Start(JsonObject body)
    {
        if (body["product"]?.GetValue<string>() != "ZENNORIO_SECURITY_SCANNER" || body["scannerContractVersion"]?.GetValue<int>() != 3)
            return (HttpStatusCode.BadRequest, Error("UNSUPPORTED_CLIENT"));
        var check = new Check(Guid.NewGuid().ToString("N"), "ZR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
        checks[check.Id] = check;
        return Ok(new JsonObject
        {
            ["checkId"] = check.Id, ["publicCheckId"] = check.PublicId, ["sessionToken"] = check.Token, ["questionnaireVersion"] = 3, ["inventoryExtensionsVersion"] = 1,
            ["networkNamesSupported"] = true, ["computerProfileSupported"] = true, ["windowsNetworkNamesSupported"] = true
        });
    }

    private (HttpStatusCode, JsonObject) Lookup(JsonObject body)
    {
        if (body["code"]?.GetValue<string>() is not { } code || !companies.TryGetValue(code, out var company)) return (HttpStatusCode.NotFound, Error("COMPANY_NOT_FOUND"));
        var query = body["query"]?.GetValue<string>() ?? "";
        var found = Profile(company.Profile);
        found["companyCode"] = company.Code;
        found["locations"] = new JsonArray([.. company.Locations.Where(l => l.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(l => (JsonNode?)l)]);
        return Ok(found);
    }

    /// <summary>
    /// Links the given code's company, or gives the submitted company a new 8-digit code. A new
    /// location that differs from a known one only in case needs confirmSimilar.
    /// </summary>
    private (HttpStatusCode, JsonObject) Associate(Check check, JsonObject body)
    {
        Company? company = null;
        if (body["companyCode"]?.GetValue<string>() is { } code) { if (!companies.TryGetValue(code, out company)) return (HttpStatusCode.NotFound, Error("COMPANY_NOT_FOUND")); }
        else if (check.Company is null && check.Submitted is null) return (HttpStatusCode.Conflict, Error("COMPANY_NOT_SUBMITTED"));
        var location = body["location"]!["name"]!.GetValue<string>().Trim();
        var known = company?.Locations ?? check.Company?.Locations ?? [];
        if (!known.Contains(location))
        {
            if (body["location"]!["createNew"]?.GetValue<bool>() != true) return (HttpStatusCode.NotFound, Error("LOCATION_NOT_FOUND"));
            if (body["location"]!["confirmSimilar"]?.GetValue<bool>() != true && known.Any(l => string.Equals(l, location, StringComparison.OrdinalIgnoreCase)))
                return (HttpStatusCode.Conflict, Error("LOCATION_SIMILAR"));
        }
        company ??= check.Company;
        if (company is null)
        {
            string newCode;
            do newCode = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString(); while (companies.ContainsKey(newCode));
            companies[newCode] = company = new Company(newCode, check.Submitted!);
        }
        if (!company.Locations.Contains(location)) company.Locations.Add(location);
        check.Company = company; check.Location = location; check.DeviceId = body["zennoRioDeviceId"]?.GetValue<string>(); check.Status = "ASSOCIATED";
        return Ok(new JsonObject { ["companyCode"] = company.Code, ["locationName"] = location, ["questionnaireRecorded"] = company.Answers is not null, ["scopeRevision"] = check.Revision });
    }

    /// <summary>The local modules, selected once the endpoint scan is granted, and NETWORK when its scan is granted.</summary>
    private JsonArray Plan(Check check)
    {
        var plan = new JsonArray([.. modules.Select(m => (JsonNode?)new JsonObject { ["module"] = m, ["selected"] = check.Consents.GetValueOrDefault("ENDPOINT_SCAN") })]);
        if (check.Consents.GetValueOrDefault("NETWORK_SCAN")) plan.Add(new JsonObject { ["module"] = "NETWORK", ["selected"] = true });
        return plan;
    }

    private static JsonObject Definition() => new()
    {
        ["questionnaireVersion"] = 3,
        ["questions"] = new JsonArray(
            Question("BACKUP_FREQUENCY", "Koliko često pravite rezervne kopije?", ("DAILY", "Svaki dan"), ("WEEKLY", "Svake sedmice"), ("NEVER", "Ne pravimo")),
            Question("BACKUP_RESTORE_TESTED", "Da li ste provjerili vraćanje podataka iz kopije?", ("YES", "Da"), ("NO", "Ne")),
            Question("REMOTE_ACCESS_CONTROLLED", "Da li je daljinski pristup kontrolisan?", ("YES", "Da"), ("NO", "Ne"), ("UNKNOWN", "Ne znam")))
    };

    private static JsonObject Question(string code, string text, params (string Code, string Label)[] options)
    {
        var question = new JsonObject { ["code"] = code, ["text"] = text, ["options"] = new JsonArray([.. options.Select(o => (JsonNode?)new JsonObject { ["code"] = o.Code, ["label"] = o.Label })]) };
        if (code == "BACKUP_RESTORE_TESTED") question["visibleWhen"] = new JsonObject { ["code"] = "BACKUP_FREQUENCY", ["in"] = new JsonArray("DAILY", "WEEKLY") };
        return question;
    }

    private static JsonObject Profile(JsonObject source) => new([.. ProfileFields.Where(source.ContainsKey).Select(f => KeyValuePair.Create(f, source[f]?.DeepClone()))]);

    /// <summary>A one-page PDF naming the check.</summary>
    private static byte[] Pdf(string publicId)
    {
        var text = $"BT /F1 12 Tf 72 720 Td (Predracun {publicId}) Tj ET";
        string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static (HttpStatusCode, JsonObject) Ok(JsonObject body) => (HttpStatusCode.OK, body);

    private static JsonObject Error(string code) => new() { ["code"] = code };

    private HttpResponseMessage Reply(HttpStatusCode status, JsonObject body)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        response.Headers.Add("X-Request-ID", $"req-{++requestNumber:D6}");
        return response;
    }
}
