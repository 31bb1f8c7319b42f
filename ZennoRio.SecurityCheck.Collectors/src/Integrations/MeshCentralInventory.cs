/*
 * Reads one device's record from a MeshCentral server's control websocket and turns it into a
 * fixed-shape inventory record for the local host. Read validates the tool configuration, opens a
 * wss connection with the certificate checked against CertificateSha256 and credentials sent in
 * the x-meshauth header, sends a "nodes" request tagged with a fresh GUID, and hands the first
 * "nodes" reply to Project. Project and Parse both end in Build, so a fresh record and a stored
 * record must have identical shape. Every failure becomes one short status code in a
 * ToolReadResult instead of an exception, except cancellation by the caller.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class MeshCentralInventory
{
    public const string ContractReference = "029b7338ecfeeacc65da3b5a1a4cc069baeb2f65";
    /// <summary>
    /// The domain may be empty and is at most 32 characters; the empty case is what Endpoint maps
    /// to the root path.
    /// </summary>
    public static bool ValidDomain(string domain) => domain is not null && Regex.IsMatch(domain, "\\A[A-Za-z0-9_-]{0,32}\\z");
    /// <summary>
    /// The id is kind, domain and exactly 64 characters joined by slashes, e.g. "node/abc/" plus 64
    /// characters; with an empty domain it reads "node//" plus 64.
    /// </summary>
    public static bool ValidId(string id, string kind, string domain) => ValidDomain(domain) && id is not null && Regex.IsMatch(id, "\\A" + kind + "/" + Regex.Escape(domain) + "/[A-Za-z0-9@$]{64}\\z");
    /// <summary>
    /// BackupId must be null, and the group and node ids must carry the same domain as MeshDomain.
    /// </summary>
    public static bool ValidConfiguration(IntegrationTool t) => t.BackupId is null && ValidDomain(t.MeshDomain) && ValidId(t.MeshGroupId!, "mesh", t.MeshDomain) && ValidId(t.MeshNodeId!, "node", t.MeshDomain) && t.MeshUsername is { Length: > 0 and <= 64 } && Regex.IsMatch(t.MeshUsername!, "\\A[A-Za-z0-9_.@-]+\\z") && DuplicatiInventory.ValidLocalApiConfiguration(t);
    /// <summary>
    /// Keeps the host and port of ApiBase but forces the wss scheme; domain "abc" gives
    /// "/abc/control.ashx", an empty domain gives "/control.ashx".
    /// </summary>
    public static Uri Endpoint(IntegrationTool t) => t.Valid() ? new UriBuilder(t.ApiBase) { Scheme = "wss", Path = t.MeshDomain.Length == 0 ? "/control.ashx" : "/" + t.MeshDomain + "/control.ashx" }.Uri : throw new InvalidDataException("CONFIG_INVALID");
    /// <summary>
    /// Only a canonical hyphenated GUID is accepted as responseid, the same form Read generates.
    /// </summary>
    public static JsonObject Request(IntegrationTool t, string responseId) => t.Valid() && Guid.TryParseExact(responseId, "D", out _) ? new() { ["action"] = "nodes", ["meshid"] = t.MeshGroupId, ["id"] = t.MeshNodeId, ["responseid"] = responseId } : throw new InvalidDataException("CONFIG_INVALID");
    /// <summary>
    /// Returns null for any text containing a control character, a credential-style assignment such
    /// as "api_key=", or the configured password, so such text is never copied into the record.
    /// </summary>
    private static string? SafeText(JsonNode? node, int maxLength, string? secret = null) { var text = IntegrationProjection.Text(node, maxLength); return text is null || text.Any(char.IsControl) || Regex.IsMatch(text, "(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\\s*[:=]", RegexOptions.IgnoreCase) || (secret is not null && text.Contains(secret, StringComparison.Ordinal)) ? null : text; }
    public static JsonObject Project(JsonNode raw, IntegrationTool t, string hostname, string responseId, DateTimeOffset at)
    {
        // The hostname pattern allows 1 to 200 characters, starting with a letter or digit.
        if (!t.Valid() || !Regex.IsMatch(hostname, "\\A[A-Za-z0-9][A-Za-z0-9_.-]{0,199}\\z") || !Guid.TryParseExact(responseId, "D", out _))
            throw new InvalidDataException("CONFIG_INVALID");
        // The responseid echo ties this reply to the request just sent, so an unrelated "nodes"
        // message is rejected.
        if (raw is not JsonObject o || o["action"]?.GetValue<string>() != "nodes" || o["responseid"]?.GetValue<string>() != responseId)
            throw new InvalidDataException("RESPONSE_INVALID");
        // An absent result counts as success; any other value than "ok" is treated as a
        // permissions failure.
        if (o["result"] is not null && o["result"]!.GetValue<string>() != "ok") throw new InvalidDataException("PERMISSION_REQUIRED");
        // Exactly one group holding exactly one device whose _id is the configured node; meshid is
        // optional but must match when present.
        if (o["nodes"] is not JsonObject { Count: 1 } nodes || nodes[t.MeshGroupId!] is not JsonArray { Count: 1 } devices || devices[0] is not JsonObject d || d["_id"]?.GetValue<string>() != t.MeshNodeId || (d["meshid"] is not null && d["meshid"]!.GetValue<string>() != t.MeshGroupId)) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        var rname = SafeText(d["rname"], 200, t.Password);
        // The server-reported rname must equal the local hostname ignoring case, so a record for a
        // different machine never passes.
        if (rname is null || !Regex.IsMatch(rname, "\\A[A-Za-z0-9][A-Za-z0-9_.-]{0,199}\\z") || !string.Equals(rname, hostname, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        // Connection bits outside 0 to 255 are dropped rather than rejected, which makes Build
        // report PARTIAL instead of failing.
        var bits = IntegrationProjection.Count(d["conn"]); if (bits is null || bits is < 0 or > 255) bits = null;
        var name = SafeText(d["name"], 200, t.Password);
        return Build(t, hostname, rname, name, bits, at);
    }
    /// <summary>
    /// Build fixes the record's shape; bit 0 of connectionBits gives meshAgentConnected, e.g. 5
    /// gives true and 4 gives false.
    /// </summary>
    private static JsonObject Build(IntegrationTool tool, string hostname, string? reportedHostname, string? name, long? connectionBits, DateTimeOffset readAt) => new()
    {
        ["kind"] = "SERVICE_REGISTRY", ["provider"] = "MESHCENTRAL", ["contractReference"] = ContractReference,
        ["domain"] = tool.MeshDomain, ["groupId"] = tool.MeshGroupId, ["nodeId"] = tool.MeshNodeId,
        ["hostname"] = hostname, ["reportedHostname"] = reportedHostname, ["reportedName"] = name, ["connectionBits"] = connectionBits,
        ["meshAgentConnected"] = connectionBits is null ? null : (connectionBits.Value & 1) != 0, ["sourceReadAt"] = readAt.ToUniversalTime().ToString("O"), ["scope"] = "THIS_HOST", ["sourceTrust"] = "SERVER_REPORTED", ["source"] = "meshcentral_control_nodes", ["zennoRioHealthConfirmed"] = null,
        ["status"] = connectionBits is null ? "PARTIAL" : "SUCCESS", ["reason"] = connectionBits is null ? "CONNECTION_NOT_REPORTED" : null
    };
    public static JsonObject Parse(JsonNode raw, IntegrationTool t, string hostname, DateTimeOffset now)
    {
        var o = raw as JsonObject;
        // sourceReadAt must round-trip exactly through the "O" format and lie within the last 60
        // seconds; with now 12:00:30, a value of 11:59:29 is rejected.
        if (o is null || !t.Valid() || o["hostname"]?.GetValue<string>() != hostname || o["reportedHostname"]?.GetValue<string>() is not { } reported || !Regex.IsMatch(reported, "\\A[A-Za-z0-9][A-Za-z0-9_.-]{0,199}\\z") || !string.Equals(reported, hostname, StringComparison.OrdinalIgnoreCase) || o["sourceReadAt"]?.GetValue<string>() is not { } observed || !DateTimeOffset.TryParse(observed, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at) || at.ToUniversalTime().ToString("O") != observed || at > now || at < now.AddSeconds(-60)) throw new InvalidDataException("RESPONSE_INVALID");
        // A present connectionBits must be a count from 0 to 255; only an absent one may be null.
        var bits = IntegrationProjection.Count(o["connectionBits"]); if (o["connectionBits"] is not null && bits is null or < 0 or > 255) throw new InvalidDataException("RESPONSE_INVALID");
        var name = SafeText(o["reportedName"], 200, t.Password);
        if (o["reportedName"] is not null && name is null) throw new InvalidDataException("RESPONSE_INVALID");
        var expected = Build(t, hostname, reported, name, bits, at);
        // Rebuilding and deep-comparing rejects any extra, missing or altered field, including the
        // constant fields and contractReference.
        if (!JsonNode.DeepEquals(raw, expected)) throw new InvalidDataException("RESPONSE_INVALID");
        return expected;
    }
    public static async Task<ToolReadResult> Read(IntegrationTool t, string hostname, CancellationToken ct)
    {
        if (!t.Valid()) return new ToolReadResult(null, null, "CONFIG_INVALID");
        // One linked source bounds connect, send and every receive together to 8 seconds.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        // Redirects, proxy and cookies are off, connects time out after 2 seconds, and only TLS
        // 1.2 or 1.3 is allowed.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(2), MaxConnectionsPerServer = 1, SslOptions = new SslClientAuthenticationOptions { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13, RemoteCertificateValidationCallback = (_, cert, _, errors) => { if (cert is null) return false; using var certificate = new X509Certificate2(cert); return DuplicatiInventory.CertificateMatches(certificate, errors, t.CertificateSha256, DateTimeOffset.UtcNow); } } };
        using var invoker = new HttpMessageInvoker(handler, false);
        using var ws = new ClientWebSocket();
        var buffer = new byte[4096];
        byte[]? auth = null;
        bool pinFailed = false;
        try
        {
            // This callback also records pinFailed, so a later WebSocketException can be reported
            // as a certificate identity mismatch rather than a generic failure.
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, errors) => { if (cert is null) { pinFailed = true; return false; } using var certificate = new X509Certificate2(cert); var ok = DuplicatiInventory.CertificateMatches(certificate, errors, t.CertificateSha256, DateTimeOffset.UtcNow); pinFailed = !ok; return ok; };
            // The password bytes are kept in a variable so the finally block can zero them.
            auth = Encoding.UTF8.GetBytes(t.Password!);
            ws.Options.SetRequestHeader("x-meshauth", Convert.ToBase64String(Encoding.UTF8.GetBytes(t.MeshUsername!)) + "," + Convert.ToBase64String(auth));
            ws.Options.KeepAliveInterval = Timeout.InfiniteTimeSpan;
            // Response details are collected so ws.HttpStatusCode is available when the handshake
            // fails.
            ws.Options.CollectHttpResponseDetails = true;
            await ws.ConnectAsync(Endpoint(t), invoker, deadline.Token);
            var responseId = Guid.NewGuid().ToString("D");
            var request = Encoding.UTF8.GetBytes(Request(t, responseId).ToJsonString());
            await ws.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, deadline.Token);
            var total = 0;
            // At most 16 messages are read; messages whose action is not "nodes" are skipped
            // without counting against the byte limits beyond their own size.
            for (var messages = 0; messages < 16; messages++)
            {
                using var output = new MemoryStream();
                try
                {
                    ValueWebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(buffer.AsMemory(), deadline.Token);
                        if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException("RESPONSE_INVALID");
                        total = checked(total + result.Count);
                        // Each message is capped at 64 KiB and all messages together at 256 KiB.
                        if (total > 262_144 || output.Length + result.Count > 64 * 1024) throw new InvalidDataException("RESPONSE_LIMIT");
                        output.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    var document = output.GetBuffer().AsSpan(0, (int)output.Length);
                    var parsed = JsonNode.Parse(document, null, new JsonDocumentOptions { MaxDepth = 24 });
                    if (parsed is not JsonObject msg) throw new InvalidDataException("RESPONSE_INVALID");
                    // Skipping still runs the finally block, so the skipped message's bytes are
                    // also zeroed.
                    if (msg["action"]?.GetValue<string>() != "nodes") continue;
                    var observed = Project(parsed, t, hostname, responseId, DateTimeOffset.UtcNow);
                    return new ToolReadResult(0, JsonSerializer.SerializeToUtf8Bytes(observed), null);
                }
                finally
                {
                    // GetBuffer exposes the whole backing array, so all received bytes are
                    // cleared, not just the used length.
                    CryptographicOperations.ZeroMemory(output.GetBuffer());
                }
            }
            return new ToolReadResult(null, null, "RESPONSE_LIMIT");
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller propagates; only expiry of the 8-second deadline becomes
            // TIMEOUT.
            ct.ThrowIfCancellationRequested();
            return new ToolReadResult(null, null, "TIMEOUT");
        }
        catch (InvalidDataException ex)
        {
            // Only three codes pass through unchanged; any other, such as CONFIG_INVALID thrown by
            // Endpoint, is reported as RESPONSE_INVALID.
            return new ToolReadResult(null, null, ex.Message is "PERMISSION_REQUIRED" or "RESPONSE_LIMIT" or "DEVICE_IDENTITY_MISMATCH" ? ex.Message : "RESPONSE_INVALID");
        }
        catch (WebSocketException)
        {
            // A certificate failure takes precedence; 401 or 403 means permissions, other 3xx to
            // 5xx statuses mean an invalid response, and anything else, such as no HTTP status, is
            // TOOL_FAILED.
            return new ToolReadResult(null, null, pinFailed ? "TOOL_IDENTITY_MISMATCH" : (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) ? "PERMISSION_REQUIRED" : ((int)ws.HttpStatusCode is >= 300 and <= 599) ? "RESPONSE_INVALID" : "TOOL_FAILED");
        }
        catch { return new ToolReadResult(null, null, "RESPONSE_INVALID"); }
        finally
        {
            // Abort drops the socket without a close handshake, so cleanup never waits on the
            // server.
            ws.Abort();
            CryptographicOperations.ZeroMemory(buffer);
            if (auth is not null) CryptographicOperations.ZeroMemory(auth);
        }
    }
}
