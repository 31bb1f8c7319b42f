/*
 * Reads the newest backup activity of one configured Acronis scope for this host. The
 * configuration is validated into a scope, one GET to the gateway lists at most ten activities
 * from the last seven days, and the body is capped at 262,144 bytes and parsed.
 * AcronisActivityProjection reduces the list to one record, and its Parse later accepts that
 * record only if it is fresh and rebuilds to the same JSON. Failures come back as fixed codes in
 * the result; only caller cancellation is thrown.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>The configured Acronis tenant, resource, policy and activity type one read is bound to.</summary>
public sealed record AcronisActivityScope(string TenantId, Guid TenantUuid, string ResourceId, string PolicyId, string Type);

/// <summary>Read-only Acronis Task Manager v2 reader behind a local gateway: one activity list request.</summary>
public static class AcronisInventory
{
    /// <summary>
    /// Non-empty, at most maximum characters, with no control or whitespace characters.
    /// </summary>
    static bool Identifier(string? value, int maximum) => value is { Length: > 0 } && value.Length <= maximum && !value.Any(char.IsControl) && !value.Any(char.IsWhiteSpace);

    /// <summary>
    /// BackupId must be unset; the gateway address and certificate settings are checked by
    /// DuplicatiInventory.
    /// </summary>
    public static bool ValidConfiguration(IntegrationTool t) => t.BackupId is null
        && Identifier(t.ActivityTenantId, 64) && Guid.TryParse(t.ActivityTenantUuid, out _) && Identifier(t.ActivityResourceId, 64)
        && Identifier(t.ActivityPolicyId, 64) && Identifier(t.ActivityType, 96) && DuplicatiInventory.ValidLocalApiConfiguration(t);

    /// <summary>
    /// The null-forgiving reads rely on ValidConfiguration having checked every field.
    /// </summary>
    public static AcronisActivityScope? Scope(IntegrationTool t) => ValidConfiguration(t)
        ? new(t.ActivityTenantId!, Guid.Parse(t.ActivityTenantUuid!), t.ActivityResourceId!, t.ActivityPolicyId!, t.ActivityType!) : null;

    /// <summary>Activities of this scope from the last seven days, newest first.</summary>
    public static string RequestPath(AcronisActivityScope s, DateTimeOffset now) =>
        "api/task_manager/v2/activities?tenantId=" + Uri.EscapeDataString(s.TenantId) + "&resourceId=" + Uri.EscapeDataString(s.ResourceId)
        + "&policyId=" + Uri.EscapeDataString(s.PolicyId) + "&type=" + Uri.EscapeDataString(s.Type)
        + "&createdAt=" + Uri.EscapeDataString("gt(" + now.AddDays(-7).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + ")")
        + "&order=" + Uri.EscapeDataString("desc(createdAt)") + "&limit=10";

    public static async Task<ToolReadResult> Read(IntegrationTool tool, string hostname, CancellationToken ct, HttpMessageHandler? testHandler = null)
    {
        // A wrong provider or invalid configuration fails before any network access.
        if (tool.Provider != "ACRONIS_TASKS" || Scope(tool) is not { } scope) return new(null, null, "CONFIG_INVALID");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 8-second deadline covers the whole exchange including the body; the client timeout
        // is infinite, so only this deadline applies.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        // No redirects, proxy or cookies; the server certificate is accepted only through the
        // fingerprint callback. The true flag disposes the handler with the client.
        using var client = new HttpClient(testHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseProxy = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(2), MaxConnectionsPerServer = 1,
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // A server that presents no certificate is rejected.
                    if (cert is null) return false;
                    using var certificate = new X509Certificate2(cert);
                    return DuplicatiInventory.CertificateMatches(certificate, errors, tool.CertificateSha256!, DateTimeOffset.UtcNow);
                }
            }
        }, true) { Timeout = Timeout.InfiniteTimeSpan };
        // The body is buffered in memory so that it can be wiped in the finally block.
        var memory = new MemoryStream();
        var buffer = new byte[4096];
        // Caller cancellation is rethrown, while the own deadline becomes TIMEOUT; a TLS
        // authentication failure becomes TOOL_IDENTITY_MISMATCH.
        try
        {
            var now = DateTimeOffset.UtcNow;
            using var request = new HttpRequestMessage(HttpMethod.Get, tool.ApiBase + RequestPath(scope, now));
            request.Headers.Authorization = new("Bearer", tool.Password);
            request.Headers.Accept.Add(new("application/json"));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // 401 and 403 map to PERMISSION_REQUIRED; any other non-success code maps to
            // RESPONSE_INVALID.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(null, null, "PERMISSION_REQUIRED");
            if (!response.IsSuccessStatusCode) return new(null, null, "RESPONSE_INVALID");
            // An advertised length above the cap is refused before the body is read.
            if (response.Content.Headers.ContentLength > 262_144) return new(null, null, "RESPONSE_LIMIT");
            await using var body = await response.Content.ReadAsStreamAsync(deadline.Token);
            // With 262,000 bytes buffered, a further 4,096-byte read gives 266,096, which is over
            // the cap and ends with RESPONSE_LIMIT.
            for (int read; (read = await body.ReadAsync(buffer, deadline.Token)) > 0;)
            {
                // Enforced while reading too, because Content-Length may be missing or understated.
                if (memory.Length + read > 262_144) return new(null, null, "RESPONSE_LIMIT");
                memory.Write(buffer, 0, read);
            }
            // Only the written bytes are parsed, not the spare capacity of the buffer; nesting
            // beyond 32 levels fails.
            var parsed = JsonNode.Parse(memory.GetBuffer().AsSpan(0, (int)memory.Length), null, new JsonDocumentOptions { MaxDepth = 32 });
            // The projection receives a fresh read time, and that time becomes sourceReadAt.
            return new(0, JsonSerializer.SerializeToUtf8Bytes(AcronisActivityProjection.Project(parsed, scope, hostname, DateTimeOffset.UtcNow)), null);
        }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return new(null, null, "TIMEOUT"); }
        catch (InvalidDataException e) { return new(null, null, e.Message is "DEVICE_IDENTITY_MISMATCH" or "RESPONSE_LIMIT" ? e.Message : "RESPONSE_INVALID"); }
        catch (HttpRequestException e) { return new(null, null, e.InnerException is AuthenticationException ? "TOOL_IDENTITY_MISMATCH" : "TOOL_FAILED"); }
        catch { return new(null, null, "RESPONSE_INVALID"); }
        finally
        {
            // Both buffers held the response body, so they are zeroed before release.
            CryptographicOperations.ZeroMemory(buffer);
            // GetBuffer zeroes the whole underlying array, including the unused capacity.
            CryptographicOperations.ZeroMemory(memory.GetBuffer());
            memory.Dispose();
        }
    }
}

/// <summary>
/// Reduces the activity list to one record for this host and scope; Parse checks such a record
/// again later.
/// </summary>
public static class AcronisActivityProjection
{
    /// <summary>
    /// Every listed activity must belong to the configured scope; the newest one whose resource name is
    /// this host is kept. None for this host is a DEVICE_IDENTITY_MISMATCH.
    /// </summary>
    public static JsonObject Project(JsonNode? response, AcronisActivityScope scope, string hostname, DateTimeOffset now)
    {
        // A response without an items array is RESPONSE_INVALID; more than the ten requested items
        // is RESPONSE_LIMIT.
        if (response?["items"] is not JsonArray items) throw new InvalidDataException("RESPONSE_INVALID");
        if (items.Count > 10) throw new InvalidDataException("RESPONSE_LIMIT");
        JsonObject? newest = null; DateTimeOffset? newestAt = null;
        foreach (var raw in items)
        {
            // Any item outside the configured tenant, resource, policy or type fails the whole
            // response instead of being skipped.
            if (raw is not JsonObject item || IntegrationProjection.Text(item["tenant"]?["id"], 64) != scope.TenantId
                || !Guid.TryParse(IntegrationProjection.Text(item["tenant"]?["uuid"], 36), out var uuid) || uuid != scope.TenantUuid
                || IntegrationProjection.Text(item["resource"]?["id"], 64) != scope.ResourceId
                || IntegrationProjection.Text(item["policy"]?["id"], 64) != scope.PolicyId || IntegrationProjection.Text(item["type"], 96) != scope.Type)
                throw new InvalidDataException("RESPONSE_INVALID");
            // Items for other hosts are skipped, compared without regard to case.
            if (!string.Equals(IntegrationProjection.Text(item["resource"]?["name"], 200), hostname, StringComparison.OrdinalIgnoreCase)) continue;
            // A host item without a readable createdAt fails the response.
            var created = IntegrationProjection.Time(item["createdAt"], now) ?? throw new InvalidDataException("RESPONSE_INVALID");
            // Strictly greater, so on equal times the item listed first is kept.
            if (newestAt is null || created > newestAt) { newest = item; newestAt = created; }
        }
        if (newest is null) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        return Build(scope, hostname, IntegrationProjection.Text(newest["id"], 64), IntegrationProjection.Text(newest["state"], 32),
            IntegrationProjection.Text(newest["result"]?["code"], 32), newestAt, IntegrationProjection.Time(newest["startedAt"], now),
            IntegrationProjection.Time(newest["completedAt"], now), now);
    }

    private static JsonObject Build(AcronisActivityScope scope, string hostname, string? id, string? state, string? code,
        DateTimeOffset? createdAt, DateTimeOffset? startedAt, DateTimeOffset? completedAt, DateTimeOffset readAt)
    {
        // A state or code that is not only letters and underscores is dropped: "ok" is kept, "ok!"
        // becomes null.
        if (state is not null && !Regex.IsMatch(state, "\\A[A-Za-z_]+\\z")) state = null;
        if (code is not null && !Regex.IsMatch(code, "\\A[A-Za-z_]+\\z")) code = null;
        // Only a completed activity has an outcome; an unknown result code leaves it UNKNOWN.
        var outcome = state != "completed" ? "UNKNOWN" : code switch
        {
            "ok" => "SUCCESS", "warning" => "WARNING", "error" => "FAILED", "cancelled" or "abandoned" => "CANCELLED", _ => "UNKNOWN"
        };
        // SUCCESS needs an id, a known outcome and both times, with completion not before the
        // start; anything less is PARTIAL.
        var complete = id is not null && outcome != "UNKNOWN" && startedAt is not null && completedAt is not null && completedAt >= startedAt;
        return new JsonObject
        {
            ["kind"] = "BACKUP_ACTIVITY", ["tenantId"] = scope.TenantId, ["tenantUuid"] = scope.TenantUuid.ToString("D"),
            ["resourceId"] = scope.ResourceId, ["policyId"] = scope.PolicyId, ["activityType"] = scope.Type, ["hostname"] = hostname,
            ["activityId"] = id, ["state"] = state, ["resultCode"] = code, ["outcome"] = outcome,
            ["createdAt"] = createdAt?.ToString("O"), ["startedAt"] = startedAt?.ToString("O"), ["completedAt"] = completedAt?.ToString("O"),
            ["sourceReadAt"] = readAt.ToUniversalTime().ToString("O"), ["scope"] = "THIS_HOST", ["restoreVerified"] = null,
            ["source"] = "acronis_task_manager_v2", ["status"] = complete ? "SUCCESS" : "PARTIAL"
        };
    }

    /// <summary>
    /// Accepts only a record Project wrote for this scope and host within the last 60 seconds: it is
    /// rebuilt from its own fields and must deep-equal the input.
    /// </summary>
    public static JsonObject Parse(JsonNode? data, AcronisActivityScope scope, string hostname, DateTimeOffset now)
    {
        // sourceReadAt must round-trip exactly in UTC "O" form, not lie in the future and be at
        // most 60 seconds old; a read 61 seconds ago is rejected.
        if (data is not JsonObject o || o["sourceReadAt"] is not JsonValue read || !read.TryGetValue<string>(out var text)
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || at.ToUniversalTime().ToString("O") != text || at > now || at < now.AddSeconds(-60))
            throw new InvalidDataException("RESPONSE_INVALID");
        // The record is rebuilt with its own read time as readAt and as the reference time for
        // parsing its timestamps.
        var expected = Build(scope, hostname, IntegrationProjection.Text(o["activityId"], 64), IntegrationProjection.Text(o["state"], 32),
            IntegrationProjection.Text(o["resultCode"], 32), IntegrationProjection.Time(o["createdAt"], at),
            IntegrationProjection.Time(o["startedAt"], at), IntegrationProjection.Time(o["completedAt"], at), at);
        // Any extra, missing or changed field breaks deep equality and fails.
        return JsonNode.DeepEquals(data, expected) ? expected : throw new InvalidDataException("RESPONSE_INVALID");
    }
}
