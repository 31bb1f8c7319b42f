/*
 * Reads one UrBackup client's backup state over HTTPS and turns it into a JSON summary for this
 * host. Read builds a pinned, proxy-free client and fetches "status" first; a failure there ends
 * the read with an error code. It then fetches "lastacts", where a failure only marks the result
 * partial. Project matches the status row to the configured id and this machine's name, picks the
 * newest completed file and image actions, and builds the summary. Every network or parse failure
 * is turned into a short error code instead of an exception, except cancellation by the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// Read-only UrBackup local-API parser. It never sends action=login or passwdchange.
public static class UrBackupInventory
{
    /// <summary>
    /// Uses the same configuration rule as DuplicatiInventory.
    /// </summary>
    public static bool ValidConfiguration(IntegrationTool tool) => DuplicatiInventory.ValidConfiguration(tool);

    public static async Task<ToolReadResult> Read(IntegrationTool tool, CancellationToken ct, HttpMessageHandler? testHandler = null)
    {
        // The provider must be exactly "URBACKUP"; any other value or an invalid tool returns
        // CONFIG_INVALID before any connection is made.
        if (tool.Provider != "URBACKUP" || !tool.Valid()) return new ToolReadResult(null, null, "CONFIG_INVALID");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The HttpClient timeout is infinite, so this 8-second linked token is the only
            // overall deadline for both requests.
            stop.CancelAfter(8000);
            // No redirects, proxy or cookies, a 2-second connect timeout and one connection per
            // server. A testHandler replaces this whole handler, including the certificate
            // callback.
            using var client = new HttpClient(testHandler ?? new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                ConnectTimeout = TimeSpan.FromSeconds(2),
                MaxConnectionsPerServer = 1,
                SslOptions = new SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    {
                        // A missing certificate is rejected. Otherwise the certificate is copied,
                        // checked against the configured SHA-256 pin and the current time, then
                        // disposed.
                        if (certificate == null) return false;
                        using X509Certificate2 pinned = new(certificate);
                        return DuplicatiInventory.CertificateMatches(pinned, errors, tool.CertificateSha256, DateTimeOffset.UtcNow);
                    },
                },
            }, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };

            static async Task<JsonNode> Get(HttpClient client, IntegrationTool tool, string action, CancellationToken ct)
            {
                // Only the two read actions may be requested; any other action fails before
                // anything is sent.
                if (action != "status" && action != "lastacts") throw new InvalidDataException("CONFIG_INVALID");
                using var request = new HttpRequestMessage(HttpMethod.Post, tool.ApiBase + "x?a=" + action)
                {
                    Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("ses", tool.Password) }),
                };
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // 401 and 403 are checked before the general success test so they map to
                // PERMISSION_REQUIRED rather than RESPONSE_INVALID.
                if ((int)response.StatusCode is 401 or 403) throw new InvalidDataException("PERMISSION_REQUIRED");
                if (!response.IsSuccessStatusCode) throw new InvalidDataException("RESPONSE_INVALID");
                // Content-Length may be missing or wrong, so the read loop below enforces the same
                // 262,144-byte cap on the bytes actually received.
                if (response.Content.Headers.ContentLength > 262_144) throw new InvalidDataException("RESPONSE_LIMIT");
                using var memory = new MemoryStream();
                await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                byte[] chunk = new byte[4096];
                try
                {
                    for (;;)
                    {
                        int read = await stream.ReadAsync(chunk.AsMemory(), ct).ConfigureAwait(false);
                        if (read == 0) break;
                        if (memory.Length + read > 262_144) throw new InvalidDataException("RESPONSE_LIMIT");
                        memory.Write(chunk, 0, read);
                    }
                    var options = new JsonDocumentOptions { MaxDepth = 32 };
                    // GetBuffer can be longer than the data written, so only the first Length
                    // bytes are parsed. A literal null body counts as invalid.
                    var parsed = JsonNode.Parse(memory.GetBuffer().AsSpan(0, (int)memory.Length), null, options) ?? throw new InvalidDataException("RESPONSE_INVALID");
                    // A body that carries an "error" property is treated as a permission failure
                    // rather than data.
                    if (parsed["error"] != null) throw new InvalidDataException("PERMISSION_REQUIRED");
                    return parsed;
                }
                finally { CryptographicOperations.ZeroMemory(chunk); CryptographicOperations.ZeroMemory(memory.GetBuffer()); }
            }

            // Taken once so that every timestamp bound in the projection uses the same instant.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            JsonNode status = await Get(client, tool, "status", stop.Token).ConfigureAwait(false);
            // Checks the identity before the second request, so a mismatched host never triggers
            // the lastacts call.
            Match(status, tool.BackupId, Environment.MachineName);
            JsonNode? actions = null;
            string? actionError = null;
            // Errors here are stored in actionError instead of ending the read. A timeout that the
            // caller did not request becomes TIMEOUT.
            try { actions = await Get(client, tool, "lastacts", stop.Token).ConfigureAwait(false); }
            catch (InvalidDataException exception) { actionError = exception.Message; }
            catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); actionError = "TIMEOUT"; }
            catch { actionError = "TOOL_FAILED"; }
            // The projection is serialized to UTF-8 JSON bytes with no error code.
            return new ToolReadResult(0, JsonSerializer.SerializeToUtf8Bytes(Project(status, actions, tool, Environment.MachineName, now, actionError)), null);
        }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return new ToolReadResult(null, null, "TIMEOUT"); }
        catch (InvalidDataException exception) { return new ToolReadResult(null, null, exception.Message is "PERMISSION_REQUIRED" or "RESPONSE_LIMIT" or "DEVICE_IDENTITY_MISMATCH" ? exception.Message : "RESPONSE_INVALID"); }
#pragma warning disable CA1031
        catch (HttpRequestException exception) { return new ToolReadResult(null, null, exception.InnerException is AuthenticationException ? "TOOL_IDENTITY_MISMATCH" : "TOOL_FAILED"); }
        catch { return new ToolReadResult(null, null, "RESPONSE_INVALID"); }
#pragma warning restore CA1031
    }

    private static JsonObject Match(JsonNode? response, string backupId, string hostname)
    {
        // The "status" property must be an array of at most 1024 entries.
        if (response?["status"] is not JsonArray rows || rows.Count > 1024) throw new InvalidDataException("RESPONSE_INVALID");
        JsonObject[] matches = rows.OfType<JsonObject>().Where(r => IntegrationProjection.Count(r["id"])?.ToString(CultureInfo.InvariantCulture) == backupId).ToArray();
        // Both zero and duplicate id matches count as a mismatch, as does a name that differs from
        // the hostname other than by letter case.
        if (matches.Length != 1 || !string.Equals(IntegrationProjection.Text(matches[0]["name"], 120), hostname, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        return matches[0];
    }

    public static JsonObject Project(JsonNode? response, JsonNode? actions, IntegrationTool tool, string hostname, DateTimeOffset now, string? actionError = null)
    {
        // The status row is matched again here, so Project called directly enforces the same
        // identity rule.
        JsonObject client = Match(response, tool.BackupId, hostname);
        JsonObject? file = null;
        JsonObject? image = null;
        JsonArray? values = (actions as JsonObject)?["lastacts"] as JsonArray;
        bool usable = values != null && values.Count <= 20;
        // An error already passed in by Read is kept. Otherwise more than 20 entries gives
        // RESPONSE_LIMIT and a missing array gives RESPONSE_INVALID.
        if (!usable && actionError == null) actionError = values?.Count > 20 ? "RESPONSE_LIMIT" : "RESPONSE_INVALID";
        // A row counts only if its client id and name match, its "del" is boolean false (a missing
        // value fails) and "restore" is 0.
        if (usable && values != null)
            foreach (JsonNode? raw in values)
                if (raw is JsonObject row && IntegrationProjection.Count(row["clientid"])?.ToString(CultureInfo.InvariantCulture) == tool.BackupId && string.Equals(IntegrationProjection.Text(row["name"], 120), hostname, StringComparison.OrdinalIgnoreCase) && Bool(row["del"]) == false && IntegrationProjection.Count(row["restore"]) == 0)
                {
                    // An image flag of 0 means a file backup and 1 means an image backup; an id of
                    // 0 or a missing id rejects the row.
                    long? imageFlag = IntegrationProjection.Count(row["image"]), id = IntegrationProjection.Count(row["id"]); DateTimeOffset? start = Time(row["backuptime"], now);
                    bool valid = imageFlag is >= 0 and <= 1 && id is not null and not 0;
                    if (valid && start != null)
                    {
                        long? duration = IntegrationProjection.Count(row["duration"]);
                        // Durations above 31,536,000 seconds are dropped, so completedAt stays
                        // null.
                        if (duration > 31_536_000) duration = null;
                        // Example: start is 600 s before now. A duration of 300 gives completedAt
                        // = start + 300. A duration of 900 would end after now, so completedAt and
                        // durationSeconds stay null.
                        DateTimeOffset? completed = duration is long value && start <= now.AddSeconds(-value) ? start.Value.AddSeconds(value) : null;
                        JsonObject observed = new() { ["backupId"] = id!.Value.ToString(CultureInfo.InvariantCulture), ["startedAt"] = start.Value.ToString("O"), ["completedAt"] = completed?.ToString("O"), ["durationSeconds"] = completed is null ? null : duration, ["sizeBytes"] = IntegrationProjection.Count(row["size_bytes"]), ["source"] = "urbackup_completed_action" };
                        JsonObject? current = imageFlag == 0 ? file : image;
                        // The newer row replaces the kept one, and a row whose start equals the
                        // kept one does not. Example: rows starting at T and T+60 leave the T+60
                        // row, whatever their order.
                        if (current == null || !(IntegrationProjection.Time(current["startedAt"], now) >= start))
                        {
                            if (imageFlag == 0) file = observed; else image = observed;
                        }
                    }
                }
        // Client fields come from the matched status row. lastAttemptOutcome and restoreVerified
        // are always null. Status is SUCCESS only when lastacts was usable and no action error was
        // recorded.
        return new JsonObject { ["kind"] = "BACKUP_CLIENT", ["clientId"] = tool.BackupId, ["hostname"] = hostname, ["onlineReported"] = Bool(client["online"]), ["lastSeenAt"] = Time(client["lastseen"], now)?.ToString("O"), ["lastFileBackupAt"] = Time(client["lastbackup"], now)?.ToString("O"), ["lastImageBackupAt"] = Time(client["lastbackup_image"], now)?.ToString("O"), ["fileOkReported"] = Bool(client["file_ok"]), ["imageOkReported"] = Bool(client["image_ok"]), ["fileDisabled"] = Bool(client["file_disabled"]), ["imageDisabled"] = Bool(client["image_disabled"]), ["imageUnsupported"] = Bool(client["image_not_supported"]), ["fileIssues"] = IntegrationProjection.Count(client["last_filebackup_issues"]), ["noBackupPaths"] = Bool(client["no_backup_paths"]), ["completedFile"] = file, ["completedImage"] = image, ["lastAttemptOutcome"] = null, ["restoreVerified"] = null, ["actionsErrorCode"] = actionError, ["scope"] = "THIS_HOST", ["source"] = "urbackup_local_api", ["status"] = usable && actionError == null ? "SUCCESS" : "PARTIAL" };
    }

    /// <summary>
    /// A missing node, a non-scalar value or a non-boolean scalar gives null, not false.
    /// </summary>
    private static bool? Bool(JsonNode? value) => value is JsonValue scalar && scalar.TryGetValue<bool>(out bool result) ? result : null;
    private static DateTimeOffset? Time(JsonNode? value, DateTimeOffset now)
    {
        long? seconds = IntegrationProjection.Count(value);
        // Values below the fixed lower bound or later than now give null, so future or implausibly
        // old timestamps are dropped.
        return seconds is null or < 946_684_800 || seconds > now.ToUnixTimeSeconds() ? null : DateTimeOffset.FromUnixTimeSeconds(seconds.Value);
    }
}
