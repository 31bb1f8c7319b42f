/*
 * Fetches the newest backup-job session for one configured job from a backup server's local REST
 * API and reduces it to a fixed-shape JSON summary. Read checks the configuration, opens a
 * single-connection TLS client whose certificate check defers to a SHA-256 fingerprint comparison,
 * and sends one bearer-authenticated GET. It caps the body at 262144 bytes, parses it and hands it
 * to Project. Project validates the paging envelope and the job identity, keeps only recognised
 * field values, and derives an outcome and a completeness status. Parse accepts an earlier summary
 * only if re-projecting it reproduces it exactly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class VeeamVbrInventory
{
    public const string ApiVersion = "1.3-rev2";
    /// <summary>
    /// The job id must be a hyphenated ("D" format) GUID other than all zeros. The remaining
    /// connection settings go through the shared local-API check.
    /// </summary>
    public static bool ValidConfiguration(IntegrationTool t) => Guid.TryParseExact(t.BackupId, "D", out var jobId)
        && jobId != Guid.Empty
        && DuplicatiInventory.ValidLocalApiConfiguration(t);
    /// <summary>
    /// Asks for at most one session, newest first by creation time, for this job and type only.
    /// Project later requires the reply's skip 0 and limit 1 to match these values.
    /// </summary>
    public static string RequestPath(IntegrationTool t) => $"api/v1/sessions?skip=0&limit=1&orderColumn=CreationTime&orderAsc=false&jobIdFilter={Guid.Parse(t.BackupId):D}&typeFilter=BackupJob";
    public static async Task<ToolReadResult> Read(IntegrationTool tool, CancellationToken ct,
        HttpMessageHandler? testHandler = null)
    {
        // An invalid configuration returns a code before any network work.
        if (!tool.Valid()) return new(default, null, "CONFIG_INVALID");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Errors are turned into result codes rather than thrown. Caller cancellation is the one
        // exception and propagates.
        try
        {
            // The 8-second budget covers sending the request and reading the whole body. The
            // linked token also stops the call when the caller cancels.
            linked.CancelAfter(TimeSpan.FromSeconds(8));
            using HttpClient client = new(testHandler ?? new SocketsHttpHandler
            {
                AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
                ConnectTimeout = TimeSpan.FromSeconds(2),
                MaxConnectionsPerServer = 1,
                SslOptions = new()
                {
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                    {
                        // A missing certificate is rejected outright. Otherwise a copy, along with
                        // the TLS errors, goes to the pinned fingerprint comparison.
                        if (cert is null) return false;
                        using X509Certificate2 current = new(cert);
                        return DuplicatiInventory.CertificateMatches(current, errors,
                            tool.CertificateSha256, DateTimeOffset.UtcNow);
                    },
                }
            }, true) { Timeout = Timeout.InfiniteTimeSpan };
            // ApiBase is concatenated directly, so it must end with "/" for "api/v1/..." to form a
            // valid path.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{tool.ApiBase}{RequestPath(tool)}");
            request.Headers.Authorization = new("Bearer", tool.Password);
            request.Headers.Add("x-api-version", ApiVersion);
            request.Headers.Accept.Add(new("application/json"));
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            // Auth rejections get their own code so they are not reported as a malformed reply.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new(default, null, "PERMISSION_REQUIRED");
            if (!response.IsSuccessStatusCode) return new(default, null, "RESPONSE_INVALID");
            // This rejects early on a declared length. The loop below enforces the same cap when
            // the header is missing or understated.
            if (response.Content.Headers.ContentLength is > 262144) return new(default, null, "RESPONSE_LIMIT");
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using MemoryStream received = new();
            byte[] bytes = new byte[4096];
            try
            {
                while (true)
                {
                    int read = await body.ReadAsync(bytes, linked.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // For example, with 262000 bytes held and 4096 more read, the total is 266096,
                    // which exceeds the cap. The throw is caught and reported as RESPONSE_LIMIT.
                    if (received.Length + read > 262144) throw new InvalidDataException("RESPONSE_LIMIT");
                    received.Write(bytes, 0, read);
                }
                var options = new JsonDocumentOptions { MaxDepth = 32 };
                // GetBuffer can be longer than the written data, so the span is cut to Length.
                JsonNode? raw = JsonNode.Parse(received.GetBuffer().AsSpan(0, (int)received.Length), default, options);
                // A JSON literal null yields a null node, which Project rejects as
                // RESPONSE_INVALID.
                return new(0, JsonSerializer.SerializeToUtf8Bytes(
                    Project(raw!, tool, DateTimeOffset.UtcNow)), null);
            }
            finally
            {
                // Both buffers are zeroed on every exit from parsing, success or failure.
                CryptographicOperations.ZeroMemory(bytes);
                CryptographicOperations.ZeroMemory(received.GetBuffer());
            }
        }
        catch (OperationCanceledException)
        {
            // If the caller's token fired, cancellation is rethrown. Otherwise the 8-second timer
            // expired, which is reported as TIMEOUT.
            ct.ThrowIfCancellationRequested();
            return new(default, null, "TIMEOUT");
        }
        catch (InvalidDataException failure)
        { return new(default, null, failure.Message is "DEVICE_IDENTITY_MISMATCH" or "RESPONSE_LIMIT"
            ? failure.Message : "RESPONSE_INVALID"); }
        catch (HttpRequestException failure) when (failure.InnerException is AuthenticationException)
        { return new(default, null, "TOOL_IDENTITY_MISMATCH"); }
        catch (HttpRequestException) { return new(default, null, "TOOL_FAILED"); }
        catch { return new(default, null, "RESPONSE_INVALID"); }
    }
    public static JsonObject Project(JsonNode raw, IntegrationTool tool, DateTimeOffset now)
    {
        // The envelope must hold zero or one entries, with a count equal to that number, skip 0,
        // limit 1, and a total at least that number. For example, one entry with total 5 passes.
        // An empty list with a total above 0 fails, since a session exists but was not returned.
        if (raw is not JsonObject root || root["data"] is not JsonArray data || data.Count > 1
            || root["pagination"] is not JsonObject page || IntegrationProjection.Count(page["count"]) != data.Count
            || IntegrationProjection.Count(page["skip"]) != 0 || IntegrationProjection.Count(page["limit"]) != 1
            || IntegrationProjection.Count(page["total"]) is not { } total
            || total < data.Count || (data.Count == 0 && total > 0))
            throw new InvalidDataException("RESPONSE_INVALID");
        string? id = null, name = null, state = null, result = null;
        bool? canceled = null; long? progress = null; DateTimeOffset? startedAt = null, finishedAt = null;
        if (data.Count == 1)
        {
            // A session for another job is a distinct identity error, not just a malformed reply.
            if (data[0] is not JsonObject session
                || !Guid.TryParseExact(IntegrationProjection.Text(session["jobId"], 36), "D", out var job)
                || job != Guid.Parse(tool.BackupId))
                throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
            if (IntegrationProjection.Text(session["sessionType"], 32) != "BackupJob"
                || !Guid.TryParseExact(IntegrationProjection.Text(session["id"], 36), "D", out var sessionId)
                || sessionId == Guid.Empty)
                throw new InvalidDataException("RESPONSE_INVALID");
            // The id is re-emitted in canonical lowercase "D" form.
            id = sessionId.ToString("D"); name = IntegrationProjection.Text(session["name"], 200);
            // A name containing the bearer token text is dropped.
            if (name?.Contains(tool.Password, StringComparison.Ordinal) == true) name = null;
            state = IntegrationProjection.Text(session["state"], 32);
            // An unrecognised state becomes null, which marks the session incomplete instead of
            // failing the read.
            if (state is not ("Stopped" or "Working" or "Pausing" or "Starting" or "Stopping" or "Resuming"
                or "WaitingTape" or "WaitingSlot" or "Idle" or "Postprocessing" or "ActionRequired"
                or "WaitingRepository")) state = null;
            if (session["result"] is JsonObject outcome)
            {
                result = IntegrationProjection.Text(outcome["result"], 16);
                if (result is not ("None" or "Success" or "Warning" or "Failed")) result = null;
                // Only a JSON boolean counts; any other value leaves the flag unknown.
                canceled = outcome["isCanceled"] is JsonValue value && value.TryGetValue<bool>(out bool flag)
                    ? flag : null;
            }
            progress = IntegrationProjection.Count(session["progressPercent"]);
            if (progress is > 100) progress = null;
            startedAt = IntegrationProjection.Time(session["creationTime"], now);
            finishedAt = IntegrationProjection.Time(session["endTime"], now);
            // This comparison is true only when both times exist. An end before the start discards
            // both.
            if (finishedAt < startedAt) { startedAt = null; finishedAt = null; }
        }
        // A session that is not Stopped is always UNKNOWN. Failed outranks cancellation. SUCCESS
        // needs an explicit not-canceled flag and both times, so Stopped with Success but no
        // isCanceled gives UNKNOWN.
        string finalOutcome = state != "Stopped" ? "UNKNOWN"
            : result == "Failed" ? "FAILED"
            : result == "Warning" || canceled == true ? "WARNING"
            : result == "Success" && canceled == false && startedAt is not null && finishedAt is not null ? "SUCCESS"
            : "UNKNOWN";
        // A running session can be complete without an end time. A Stopped one also needs an end
        // time and a decided outcome.
        bool complete = id is not null && state is not null && result is not null && canceled is not null && startedAt is not null
            && (state != "Stopped" || finishedAt is not null) && (state != "Stopped" || finalOutcome != "UNKNOWN");
        // With no session, reason is NO_SESSION and status is PARTIAL, because complete needs an
        // id.
        return new JsonObject
        {
            ["kind"] = "BACKUP_VBR_JOB",
            ["jobId"] = Guid.Parse(tool.BackupId).ToString("D"),
            ["name"] = name,
            ["sessionId"] = id, ["sessionType"] = id is null ? null : "BackupJob", ["state"] = state,
            ["reportedResult"] = result,
            ["isCanceled"] = canceled,
            ["progressPercent"] = progress,
            ["startedAt"] = startedAt?.ToString("O"), ["finishedAt"] = finishedAt?.ToString("O"),
            ["outcome"] = finalOutcome,
            ["reason"] = id is null ? "NO_SESSION" : complete ? null : "INCOMPLETE_SESSION",
            ["scope"] = "LOCAL_CONFIGURED_JOB", ["restoreVerified"] = null,
            ["source"] = "veeam_vbr_local_api", ["apiVersion"] = ApiVersion,
            ["status"] = complete ? "SUCCESS" : "PARTIAL",
        };
    }
    /// <summary>
    /// Rebuilds the API envelope from a previously produced summary and re-projects it with the
    /// same tool and clock. It then demands deep equality, so anything Project would change or
    /// drop, such as an unknown state, a token-bearing name or an extra key, is rejected.
    /// </summary>
    public static JsonObject Parse(JsonNode node, IntegrationTool tool, DateTimeOffset now)
    {
        if (node is not JsonObject raw) throw new InvalidDataException("RESPONSE_INVALID");
        JsonArray data = new();
        // An absent or JSON-null sessionId gives an empty list, which takes the NO_SESSION path.
        if (raw["sessionId"] is not null) data.Add(new JsonObject
        {
            ["id"] = raw["sessionId"]?.DeepClone(), ["jobId"] = raw["jobId"]?.DeepClone(),
            ["name"] = raw["name"]?.DeepClone(), ["sessionType"] = raw["sessionType"]?.DeepClone(),
            ["state"] = raw["state"]?.DeepClone(), ["creationTime"] = raw["startedAt"]?.DeepClone(),
            ["endTime"] = raw["finishedAt"]?.DeepClone(), ["progressPercent"] = raw["progressPercent"]?.DeepClone(),
            ["result"] = new JsonObject { ["result"] = raw["reportedResult"]?.DeepClone(),
                ["isCanceled"] = raw["isCanceled"]?.DeepClone() },
        });
        // The synthetic paging always matches the data, so only the session fields decide
        // acceptance.
        var page = new JsonObject {
            ["count"] = data.Count, ["total"] = data.Count, ["skip"] = 0, ["limit"] = 1 };
        JsonObject value = Project(new JsonObject { ["data"] = data, ["pagination"] = page }, tool, now);
        if (!JsonNode.DeepEquals(raw, value)) throw new InvalidDataException("RESPONSE_INVALID");
        return value;
    }
}
