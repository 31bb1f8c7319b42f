/*
 * Wraps every call this agent makes to its cloud API: enrollment, company association, heartbeats,
 * telemetry, health, inventory, site-network and service uploads, signals and the update check and
 * download. Every POST goes through Post, which checks the origin, caps and signs the JSON body,
 * and records a diagnostic outcome. Heartbeat and telemetry replies pass through ApplyResponse,
 * which sets the capability flags and the inventory extension version. Health, Assessment,
 * NetworkServices, SiteConfig, SiteSnapshot and HeartbeatPayload read those flags to decide what
 * to send. A server that has not advertised a feature never receives it, so a heartbeat or
 * telemetry exchange should come before the other uploads.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZennoRio.Security.Agent.UpdateCore;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;
/// <summary>
/// Holds one HttpClient and origin for its lifetime; the optional delegate decides the
/// local-network preference that heartbeats report.
/// </summary>
public sealed class AgentTransport(HttpClient client, Uri origin, Func<bool>? localNetworkAllowed = null)
{
    readonly object diagnosticGate = new();
    readonly HttpClient http = client;
    readonly Uri baseUri = origin;
    readonly Func<bool>? localNetworkAllowedProvider = localNetworkAllowed;
    /// <summary>
    /// Capability flags start false and are only changed by ApplyResponse, from what the server
    /// advertises.
    /// </summary>
    bool diagnosticsSupported;
    bool networkPreferenceSupported;
    /// <summary>
    /// Latest outcome of any mapped operation and latest failure, read together under
    /// diagnosticGate through DiagnosticSummary.
    /// </summary>
    AgentOperationResult? lastResult;
    AgentOperationResult? lastFailure;
    bool localNetworkNamesSupported;
    bool windowsNetworkNamesSupported;
    /// <summary>
    /// The extension version is kept in 0..31 by ApplyResponse, and Assessment and Health use it to
    /// remove inventory and sensor fields.
    /// </summary>
    bool windowsInventorySupported, hardwareTelemetrySupported, advancedHardwareSupported; int inventoryExtensionsVersion;
    public bool CombinedTelemetrySupported { get; private set; }
    public bool LightTelemetrySupported { get; private set; }
    public bool PeriodicSensorsSupported { get; private set; }
    public bool ServiceAvailabilitySupported { get; private set; }
    public AgentDiagnosticSummary DiagnosticSummary
    {
        // Takes the lock so the last result and last failure are read as one consistent pair.
        get { lock (diagnosticGate) return new AgentDiagnosticSummary(lastResult, lastFailure); }
    }
    /// <summary>
    /// Gives each endpoint an operation name for diagnostics; telemetry and heartbeat share
    /// HEARTBEAT, and unmapped paths such as enroll, signals, update and association return null
    /// and are not recorded.
    /// </summary>
    static string? OperationFor(string path) => path switch
    {
        "/api/agent/v1/telemetry" => "HEARTBEAT",
        "/api/agent/v1/heartbeat" => "HEARTBEAT",
        "/api/agent/v1/health" => "HEALTH",
        "/api/agent/v1/assessment" => "INVENTORY",
        "/api/agent/v1/site-network" => "LOCAL_NETWORK",
        "/api/agent/v1/network-services" => "NETWORK_SERVICES",
        _ => null
    };
    void RecordOutcome(string path, string outcome, int? statusCode = null, string? bodyHash = null, int? durationMs = null)
    {
        var operation = OperationFor(path); if (operation is null) return;
        var result = new AgentOperationResult(operation, outcome, DateTimeOffset.UtcNow.ToString("O"), statusCode);
        // Any outcome other than ACCEPTED becomes the last failure, and a later ACCEPTED for the
        // same operation clears it; an ACCEPTED for another operation leaves that failure in
        // place.
        lock (diagnosticGate) { lastResult = result; if (outcome != "ACCEPTED") lastFailure = result; else if (lastFailure?.Operation == operation) lastFailure = null; }
        AgentDiagnosticEvents.Record("AgentTransport", operation, outcome, statusCode, durationMs, bodyHash);
    }
    /// <summary>
    /// Sets only the last failure; the last result still shows the most recent upload.
    /// </summary>
    public void RecordInventoryCollectionFailure()
    {
        var failure = new AgentOperationResult("INVENTORY", "COLLECTION_FAILED", DateTimeOffset.UtcNow.ToString("O"), null);
        lock (diagnosticGate) lastFailure = failure;
        AgentDiagnosticEvents.Record("EndpointCollector", "INVENTORY", "COLLECTION_FAILED");
    }
    /// <summary>
    /// Web defaults give camelCase names, and Disallow makes deserialization throw when a response
    /// has a property the target type does not declare.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    public LocalAgentStatus Status { get; private set; } = new("CONNECTING", Versions.Agent, Environment.MachineName, null, null, null, null, null, null, "UNKNOWN", 0);
    /// <summary>
    /// The client never follows redirects, sends cookies or credentials, or decompresses, and each
    /// request is cut off after 30 seconds.
    /// </summary>
    public static HttpClient CreateHttpClient() { var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, Credentials = null, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.None }; var httpClient = new HttpClient(handler); httpClient.Timeout = TimeSpan.FromSeconds(30); return httpClient; }
    async Task<HttpResponseMessage> Post(string path, IDeviceSigner signer, string id, object payload, CancellationToken ct, int limit = 8192)
    {
        // The origin must be a bare https root with no user info, path, query or fragment, so new
        // Uri(baseUri, path) always resolves to the same host and the given path.
        if (baseUri.Scheme != "https" || !string.IsNullOrEmpty(baseUri.UserInfo) || baseUri.AbsolutePath != "/" || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new InvalidOperationException("HTTPS origin required");
        // The limit applies to the serialized UTF-8 bytes, which are the same bytes that get
        // signed and sent; the default is 8192.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json); if (body.Length > limit) throw new InvalidOperationException("Payload limit");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path)) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        Signing.Apply(request, signer, id, body);
        // The lowercase hex SHA-256 of the body links the SENT event with the outcome event for
        // the same request.
        string bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        if (OperationFor(path) is { } op) AgentDiagnosticEvents.Record("AgentTransport", op, "SENT", bodyHash: bodyHash);
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Any HTTP status, including an error, counts as a reply; elapsed milliseconds are
            // capped at int.MaxValue before the cast.
            RecordOutcome(path, response.IsSuccessStatusCode ? "ACCEPTED" : "HTTP_ERROR", (int)response.StatusCode, bodyHash, (int)Math.Min(int.MaxValue, sw.ElapsedMilliseconds));
            // The caller owns the response and must dispose it.
            return response;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { RecordOutcome(path, "TRANSPORT_ERROR", null, bodyHash, (int)Math.Min(int.MaxValue, sw.ElapsedMilliseconds)); throw; }
    }
    public async Task<EnrollmentResult> Enroll(IDeviceSigner signer, string code, CancellationToken ct)
    {
        // Enrollment signs with the fixed id ENROLL and sends the machine name as both device id
        // and computer name.
        using var response = await Post("/api/agent/v1/enroll", signer, "ENROLL", new { setupCode = code, publicKey = signer.PublicKey(), deviceId = Environment.MachineName, computerName = Environment.MachineName, agentVersion = Versions.Agent }, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Enrollment rejected");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
                // The buffer is one byte larger than the 2048-byte limit, so a longer reply fills
                // all 2049 bytes and is rejected instead of being cut short.
                var buffer = new byte[2049]; int count = 0;
        while (count < buffer.Length) { int n = await stream.ReadAsync(buffer.AsMemory(count), ct); if (n == 0) break; count += n; }
        if (count > 2048) { throw new InvalidOperationException("Response limit"); }
        // The agent id must be 1 to 80 letters, digits, underscores or hyphens, and the mode must
        // be ENDPOINT or SITE_NETWORK; anything else throws.
        var result = JsonSerializer.Deserialize<EnrollmentResult>(buffer.AsSpan(0, count), Json) ?? throw new InvalidOperationException("Invalid enrollment"); if (!Regex.IsMatch(result.AgentId, "^[a-zA-Z0-9_-]{1,80}$") || result.AgentMode is not ("ENDPOINT" or "SITE_NETWORK")) throw new InvalidOperationException("Invalid identity"); return result;
    }
    public async Task<bool> NetworkServices(IDeviceSigner signer, string id, JsonObject payload, CancellationToken ct)
    {
        // Returns false without sending anything until a heartbeat reply has advertised service
        // availability.
        if (!ServiceAvailabilitySupported) return false;
        using var response = await Post("/api/agent/v1/network-services", signer, id, payload, ct, 16384);
        return response.IsSuccessStatusCode;
    }
    public async Task<bool> Signal(IDeviceSigner signer, string id, CriticalSignal payload, CancellationToken ct)
    {
        using var response = await Post("/api/agent/v1/signals", signer, id, payload, ct, 8192);
        return response.IsSuccessStatusCode;
    }
    public async Task<bool> Assessment(IDeviceSigner signer, string id, JsonObject payload, CancellationToken ct)
    {
        // The payload is deep-cloned so the caller's object is not changed by the removals below.
        var compatible = (JsonObject)payload.DeepClone();
        // When windows inventory is not supported, the whole section is dropped; otherwise it is
        // reduced to the fields the advertised extension version understands.
        if (!windowsInventorySupported) compatible.Remove("windowsInventory"); else if (compatible["windowsInventory"] is JsonObject inventory) InventoryWireCompatibility.Apply(inventory, inventoryExtensionsVersion);
        // Measures the body first, so an oversized inventory is recorded as HTTP_ERROR 413 plus
        // PAYLOAD_OVER_LIMIT and returns false, instead of the exception Post would throw.
        if (JsonSerializer.SerializeToUtf8Bytes(compatible, Json).Length > 262144) { RecordOutcome("/api/agent/v1/assessment", "HTTP_ERROR", 413); AgentDiagnosticEvents.Record("AgentTransport", "INVENTORY", "PAYLOAD_OVER_LIMIT"); return false; }
        using var response = await Post("/api/agent/v1/assessment", signer, id, compatible, ct, 262144);
        return response.IsSuccessStatusCode;
    }
    public async Task<bool> Health(IDeviceSigner signer, string id, JsonObject payload, CancellationToken ct)
    {
        var compatible = (JsonObject)payload.DeepClone();
        // Without light telemetry the section is removed; with it but without periodic sensors,
        // only its sensorTelemetry is removed.
        if (!LightTelemetrySupported) compatible.Remove("lightTelemetry");
        else if (!PeriodicSensorsSupported && compatible["lightTelemetry"] is JsonObject compactLight) compactLight.Remove("sensorTelemetry");
        // Extension versions below 31 strip core temperature readings and versions below 22 also
        // strip Intel readings; for example, version 22 loses core temperature but keeps Intel
        // data.
        if (inventoryExtensionsVersion < 31) if (compatible["lightTelemetry"]?["sensorTelemetry"] is JsonObject sensors) InventoryWireCompatibility.WithoutCoreTemp(sensors);
        if (inventoryExtensionsVersion < 22) if (compatible["lightTelemetry"]?["sensorTelemetry"] is JsonObject intelSensors) InventoryWireCompatibility.WithoutIntel(intelSensors);
        using var response = await Post("/api/agent/v1/health", signer, id, compatible, ct, 65536);
        return response.IsSuccessStatusCode;
    }
    public JsonObject HeartbeatPayload(string mode, DateTimeOffset started)
    {
        var services = ServiceAvailabilitySupported;
        // Both timestamps are written to the millisecond with a literal Z suffix, using invariant
        // culture.
        var body = new HeartbeatBody(Versions.Agent, Environment.MachineName, Environment.OSVersion.Version.ToString(), mode, started.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture), DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        // When diagnostics are supported the heartbeat carries the summary; if service
        // availability is not, any entry for NETWORK_SERVICES is replaced with null so the server
        // sees no operation it did not advertise.
        object value = diagnosticsSupported ? new DiagnosticHeartbeatBody(body.AgentVersion, body.ComputerName, body.OsVersion, body.AgentMode, body.ServiceStartedAt, body.SentAt, services ? DiagnosticSummary : new AgentDiagnosticSummary(DiagnosticSummary.LastApiUploadResult?.Operation == "NETWORK_SERVICES" ? null : DiagnosticSummary.LastApiUploadResult, DiagnosticSummary.LastFailedOperation?.Operation == "NETWORK_SERVICES" ? null : DiagnosticSummary.LastFailedOperation)) : body;
        if (networkPreferenceSupported)
        {
            // Round-trips through a JsonObject so the networkMonitoring field can be added to
            // either body type.
            var withPreference = JsonSerializer.SerializeToNode(value, Json)!.AsObject();
            // Uses the injected delegate when one was given, otherwise the stored
            // NetworkMonitoringPreference.
            withPreference["networkMonitoring"] = new JsonObject { ["schemaVersion"] = 1, ["localAllowed"] = localNetworkAllowedProvider?.Invoke() ?? NetworkMonitoringPreference.Allowed() };
            value = withPreference;
        }
        return JsonSerializer.SerializeToNode(value, Json)!.AsObject();
    }
    public async Task<bool> Heartbeat(IDeviceSigner signer, string id, string mode, DateTimeOffset started, CancellationToken ct)
    {
        // Status shows CONNECTING until ApplyResponse accepts the reply.
        var payload = HeartbeatPayload(mode, started); Status = Status with { State = "CONNECTING" };
        using var response = await Post("/api/agent/v1/heartbeat", signer, id, payload, ct); return await ApplyResponse(response, ct);
    }
    public async Task<bool> Telemetry(IDeviceSigner signer, string id, JsonObject packet, CancellationToken ct)
    {
        // The packet must contain a string packetId, which ApplyResponse expects echoed back; when
        // an accepted packet carried a health section, a health ACCEPTED is also recorded because
        // no separate health call was made.
        using var response = await Post("/api/agent/v1/telemetry", signer, id, packet, ct, 98304); var merged = await ApplyResponse(response, ct, packet["packetId"].GetValue<string>()); if (merged && packet["health"] != null) RecordOutcome("/api/agent/v1/health", "ACCEPTED", (int)response.StatusCode); return merged;
    }
    async Task<bool> ApplyResponse(HttpResponseMessage response, CancellationToken ct, string? packetId = null)
    {
        // An error status resets every capability flag and the extension version to 0, so later
        // uploads fall back to the most basic format until a reply succeeds.
        if (!response.IsSuccessStatusCode) { CombinedTelemetrySupported = false; ServiceAvailabilitySupported = false; PeriodicSensorsSupported = false; networkPreferenceSupported = false; LightTelemetrySupported = false; localNetworkNamesSupported = false; windowsNetworkNamesSupported = false; diagnosticsSupported = false; windowsInventorySupported = false; hardwareTelemetrySupported = false; advancedHardwareSupported = false; inventoryExtensionsVersion = 0; return false; }
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // The buffer is one byte over the 8192 limit, so a reply of 8193 bytes or more returns
        // false.
        var buffer = new byte[8193]; int count = 0;
        while (count < buffer.Length) { int n = await stream.ReadAsync(buffer.AsMemory(count), ct); if (n == 0) { break; } count += n; }
        if (count > 8192) return false;
        // An empty body fails a telemetry reply, but for a heartbeat it clears the combined,
        // light, network-name, diagnostics, inventory and hardware flags and still counts as
        // success without setting Status to ENROLLED.
        if (count == 0) { if (packetId is not null) return false; CombinedTelemetrySupported = LightTelemetrySupported = localNetworkNamesSupported = windowsNetworkNamesSupported = diagnosticsSupported = windowsInventorySupported = hardwareTelemetrySupported = advancedHardwareSupported = false; inventoryExtensionsVersion = 0; return true; }
        using var document = JsonDocument.Parse(buffer.AsMemory(0, count));
        // A telemetry reply only counts when accepted is true and packetId matches the one sent.
        if (packetId is not null && !(document.RootElement.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.True && document.RootElement.TryGetProperty("packetId", out var accepted_id) && accepted_id.GetString() == packetId)) return false;
        // Combined telemetry is on only for a numeric combinedTelemetryVersion of exactly 1.
        CombinedTelemetrySupported = document.RootElement.TryGetProperty("combinedTelemetryVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var value) && value == 1;
        Status = Status with { State = "ENROLLED", LastContact = DateTimeOffset.UtcNow };
        // A telemetry reply without monitoring keeps the earlier flags; only heartbeat replies, or
        // telemetry replies that include monitoring, update them.
        if (packetId is not null && !document.RootElement.TryGetProperty("monitoring", out _)) return true;
        ServiceAvailabilitySupported = document.RootElement.TryGetProperty("serviceAvailabilitySupported", out var serviceAvailability) && serviceAvailability.ValueKind == JsonValueKind.True;
        windowsNetworkNamesSupported = document.RootElement.TryGetProperty("windowsNetworkNamesSupported", out var w) && w.ValueKind == JsonValueKind.True;
        localNetworkNamesSupported = document.RootElement.TryGetProperty("localNetworkNamesSupported", out var l) && l.ValueKind == JsonValueKind.True;
        LightTelemetrySupported = document.RootElement.TryGetProperty("lightTelemetrySupported", out var light) && light.ValueKind == JsonValueKind.True;
        // Periodic sensors require light telemetry as well as their own flag.
        PeriodicSensorsSupported = LightTelemetrySupported && document.RootElement.TryGetProperty("periodicSensorsSupported", out var sensors) && sensors.ValueKind == JsonValueKind.True;
        diagnosticsSupported = document.RootElement.TryGetProperty("diagnosticsSupported", out var d) && d.ValueKind == JsonValueKind.True;
        networkPreferenceSupported = document.RootElement.TryGetProperty("networkPreferenceSupported", out var preference) && preference.ValueKind == JsonValueKind.True;
        windowsInventorySupported = document.RootElement.TryGetProperty("windowsInventorySupported", out var wi) && wi.ValueKind == JsonValueKind.True;
        hardwareTelemetrySupported = document.RootElement.TryGetProperty("hardwareTelemetrySupported", out var hw) && hw.ValueKind == JsonValueKind.True;
        advancedHardwareSupported = document.RootElement.TryGetProperty("advancedHardwareSupported", out var ah) && ah.ValueKind == JsonValueKind.True;
        // A numeric version from 0 to 31 is used as given; otherwise it falls back to 2 with
        // advanced hardware, 1 with hardware telemetry, else 0. For example, a missing field with
        // advancedHardwareSupported true gives 2.
        inventoryExtensionsVersion = document.RootElement.TryGetProperty("inventoryExtensionsVersion", out var extensions) && extensions is { ValueKind: JsonValueKind.Number } && extensions.TryGetInt32(out var extensionsVersion) && extensionsVersion is >= 0 and <= 31 ? extensionsVersion : advancedHardwareSupported ? 2 : hardwareTelemetrySupported != false ? 1 : 0;
        if (!document.RootElement.TryGetProperty("monitoring", out var monitoring)) return true;
        // GetProperty throws when monitoring lacks health, mode or incidents, so a partial
        // monitoring object ends in an exception rather than false.
        string health = ReadStatusText("health", 16, monitoring), mode = ReadStatusText("mode", 16, monitoring); var incidents = monitoring.GetProperty("incidents").GetInt32();
        // Unknown health or mode values or a negative incident count return false and leave the
        // previous Status in place.
        if (health is not ("OK" or "ATTENTION" or "CRITICAL" or "UNKNOWN") || mode is not ("ENDPOINT" or "SITE_NETWORK") || incidents < 0) return false;
        Status = new LocalAgentStatus("ENROLLED", Versions.Agent, Environment.MachineName, ReadStatusText("client", 300, monitoring), ReadStatusText("location", 300, monitoring), mode, DateTimeOffset.UtcNow, ReadTimestamp("healthAt", monitoring), ReadTimestamp("assessmentAt", monitoring), health, incidents, Protection: ProtectionStatus.Read(monitoring)); return true;
    }
    /// <summary>
    /// A null string becomes empty; text longer than maxLength or containing any control character
    /// throws STATUS_INVALID.
    /// </summary>
    static string ReadStatusText(string name, int maxLength, in JsonElement monitoring) { var text = monitoring.GetProperty(name).GetString() ?? ""; _ = text.Length > maxLength || text.Any(char.IsControl) ? throw new InvalidDataException("STATUS_INVALID") : 0; return text; }
    /// <summary>
    /// A JSON null gives no timestamp; any other value must parse as a date and time, or
    /// GetDateTimeOffset throws.
    /// </summary>
    static DateTimeOffset? ReadTimestamp(string name, in JsonElement monitoring) => monitoring.GetProperty(name).ValueKind != JsonValueKind.Null ? monitoring.GetProperty(name).GetDateTimeOffset() : null;
    public async Task<UpdateOffer> CheckUpdate(IDeviceSigner signer, string id, CancellationToken ct)
    {
        // The linked source cancels after 30 seconds or when the caller cancels, whichever comes
        // first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(30)); ct = deadline.Token;
        using var response = await Post("/api/agent/v1/update/check", signer, id, new { installedVersion = Versions.Agent, releaseLine = "1.0.1" }, ct);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[16385]; int count=0;
        while(count<buffer.Length){int n=await stream.ReadAsync(buffer.AsMemory(count),ct);if(n==0)break;count+=n;}
        // A body of 16385 bytes or more, or one that deserializes to null, throws
        // InvalidDataException.
        return count>16384?throw new InvalidDataException():JsonSerializer.Deserialize<UpdateOffer>(buffer.AsSpan(0,count),Json)??throw new InvalidDataException();
    }
    public async Task DownloadUpdate(IDeviceSigner signer,string id,ReleaseManifest manifest,string destination,CancellationToken ct)
    {
        // The download has three minutes in all, linked to the caller's token.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromMinutes(3));ct=deadline.Token;
        // The release id must be a hyphenated GUID, so it adds exactly one fixed-format segment to
        // the package path.
        if(baseUri.Scheme!="https"||baseUri.AbsolutePath!="/"||baseUri.UserInfo!=""||baseUri.Query!=""||baseUri.Fragment!=""||!Guid.TryParseExact(manifest.ReleaseId,"D",out _))throw new InvalidDataException();
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(baseUri,"/api/agent/v1/update/package/"+manifest.ReleaseId));
        // A GET has no body, so the empty array is what gets signed.
        Signing.Apply(request,signer,id,[]);
        try{
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        response.EnsureSuccessStatusCode();
        // Rejects a Location header, any content encoding, or a declared length that differs from
        // the manifest size before any byte is written.
        if(response.Headers.Location!=null||response.Content.Headers.ContentEncoding.Count!=0||response.Content.Headers.ContentLength is {}length&&length!=manifest.PackageSize)throw new InvalidDataException();
        // Streams into a newly created file while hashing; more than 50331648 bytes or more than
        // the manifest size stops at once, and at the end the exact size and lowercase hex SHA-256
        // must match. Any failure deletes the destination and rethrows.
        using var input=await response.Content.ReadAsStreamAsync(ct);using var file=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[65536];long total=0;int n;while((n=await input.ReadAsync(buffer,ct))!=0){total+=n;if(total>50331648||total>manifest.PackageSize)throw new InvalidDataException();hash.AppendData(buffer,0,n);await file.WriteAsync(buffer.AsMemory(0,n),ct);}if(total!=manifest.PackageSize||Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=manifest.PackageSha256)throw new InvalidDataException();file.Flush(true);}catch{File.Delete(destination);throw;}
    }
    public async Task<bool> UpdateReport(IDeviceSigner signer,string id,JsonElement payload,CancellationToken ct){using var response=await Post("/api/agent/v1/update/report",signer,id,payload,ct);return response.IsSuccessStatusCode;}
    public async Task<CompanyAssociationResult> Associate(IDeviceSigner key,CompanyAssociationInput input,bool poll,CancellationToken ct)
    {
        // Polling sends only the action and key; otherwise a company means CREATE, a setup code
        // means REQUEST, and neither means CONNECT.
        var body=new JsonObject{["action"]=poll?"POLL":input.Company!=null?"CREATE":input.SetupCode!=null?"REQUEST":"CONNECT",["publicKey"]=key.PublicKey()};
        if(!poll){
        var identity=AssociationIdentity();
        // A new company is sent in full; otherwise only the existing company code is sent.
        if(input.Company!=null)body["company"]=JsonSerializer.SerializeToNode(input.Company,Json);else body["companyCode"]=input.CompanyCode;
        body["zennoRioDeviceId"]=identity.DeviceId;body["claimSecret"]=identity.ClaimSecret;body["computerName"]=Environment.MachineName;
        body["osVersion"]=Environment.OSVersion.Version.ToString();body["agentVersion"]=Versions.Agent;
        body["location"]=new JsonObject{["name"]=input.LocationName,["createNew"]=input.CreateNew,["confirmSimilar"]=input.ConfirmSimilar};
        if(input.SetupCode!=null)body["setupCode"]=input.SetupCode;
        if(input.SelectedPlan!=null)body["selectedPlan"]=input.SelectedPlan;
        }
        using var response=await Post("/api/agent/v1/association",key,"ENROLL",body,ct);
        // The status code becomes a reason code; for example, 409 with a company gives
        // COMPANY_ALREADY_EXISTS, 409 without gives ASSOCIATION_CONFLICT, and 503 gives
        // CLOUD_UNAVAILABLE.
        if(!response.IsSuccessStatusCode)return new CompanyAssociationResult((int)response.StatusCode switch{403 when input.SetupCode!=null=>"SETUP_CODE_REJECTED",409 when input.Company!=null=>"COMPANY_ALREADY_EXISTS",409=>"ASSOCIATION_CONFLICT",429=>"ASSOCIATION_RATE_LIMIT",>=500=>"CLOUD_UNAVAILABLE",_=>"CLOUD_REJECTED"},null,null,false,null,null,null);
        using var stream=await response.Content.ReadAsStreamAsync(ct);
        var bytes=new byte[2049];int count=0;while(count<bytes.Length){int n=await stream.ReadAsync(bytes.AsMemory(count),ct);if(n==0)break;count+=n;}
        if(count>2048)throw new InvalidDataException("ASSOCIATION_RESPONSE_LIMIT");
        var result=JsonSerializer.Deserialize<CompanyAssociationResult>(bytes.AsSpan(0,count),Json)??throw new InvalidDataException();
        // Only the five known statuses pass; ENROLLED also needs a valid agent id and mode, and
        // any company code must be exactly eight digits.
        if(result.Status is not ("PENDING"or"APPROVED"or"REJECTED"or"EXPIRED"or"ENROLLED")||(result.Status=="ENROLLED"&&(!Regex.IsMatch(result.AgentId??"","^[a-zA-Z0-9_-]{1,80}$")||result.AgentMode is not("ENDPOINT"or"SITE_NETWORK")))||(result.CompanyCode!=null&&!Regex.IsMatch(result.CompanyCode,"^[0-9]{8}$")))throw new InvalidDataException();
        // Non-enrolled statuses such as PENDING are shown in Status.State; on ENROLLED the state
        // is left for the next heartbeat to set.
        if(result.Status!="ENROLLED")Status=Status with{State=result.Status};return result;
    }
    /// <summary>
    /// The setter lets the device identity be supplied from elsewhere; by default it loads the
    /// identity, reads both values, and disposes it.
    /// </summary>
    internal Func<(string DeviceId,string ClaimSecret)> AssociationIdentity{get;set;}=()=>{using var identity=CompanyDeviceIdentity.Load();return(identity.DeviceId,identity.ClaimForAssociation());};
    public async Task<bool> EgressBinding(IDeviceSigner signer,string id,CancellationToken ct)
    {
        using var response=await Post("/api/agent/v1/external/bind",signer,id,new{},ct);
        if(!response.IsSuccessStatusCode)return false;using var stream=await response.Content.ReadAsStreamAsync(ct);var bytes=new byte[2049];int count=0;
        while(count<bytes.Length){int n=await stream.ReadAsync(bytes.AsMemory(count),ct);if(n==0)break;count+=n;}
        if(count>2048)return false;using var json=JsonDocument.Parse(bytes.AsMemory(0,count));
        // The result says whether the reply carried a boolean bound field, whatever its value.
        return json.RootElement.TryGetProperty("bound",out var bound)&&bound.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }
    public async Task<SiteConfiguration> SiteConfig(IDeviceSigner signer,string id,CancellationToken ct)
    {
        // schemaVersion 1 is requested only after the server has advertised local network names.
        using var response=await Post("/api/agent/v1/site-network/config",signer,id,localNetworkNamesSupported?new{schemaVersion=1}:new{},ct);
        response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(ct);
        var bytes=new byte[2049];int count=0;while(count<bytes.Length){int n=await stream.ReadAsync(bytes.AsMemory(count),ct);if(n==0)break;count+=n;}
        if(count>2048)throw new InvalidDataException();
        return JsonSerializer.Deserialize<SiteConfiguration>(bytes.AsSpan(0,count),Json)??throw new InvalidDataException();
    }
    public async Task<bool> SiteSnapshot(IDeviceSigner signer,string id,JsonObject payload,CancellationToken ct)
    {
        // Drops naming data the server has not advertised support for before the upload.
        var compatible=SiteNetworkWireCompatibility.Project(payload,localNetworkNamesSupported,windowsNetworkNamesSupported);
        using var response=await Post("/api/agent/v1/site-network",signer,id,compatible,ct,262144);return response.IsSuccessStatusCode;
    }
}
