/*
 * Turns a Macrium site manager CSV export of computers into a JSON record of backup timestamps for
 * one site and host, and re-checks such a record later. Project checks the header against Columns
 * and scans the rows for the single match on site and hostname. It sends each of the six Dates
 * columns through Normalize, and Envelope adds identity, freshness warnings and an overall status.
 * Parse takes a record Project made, checks each part, rebuilds it through the same Normalize and
 * Envelope, and keeps it only if the rebuild is deeply equal. Every rejection is an
 * InvalidDataException whose message is a code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class MacriumExportProjection
{
    /// <summary>
    /// The header must hold exactly these 27 names, in any order; Project reads fields by name, not
    /// by position.
    /// </summary>
    public static readonly IReadOnlyList<string> Columns = Array.AsReadOnly([
        "Site Name", "Computer", "Connection Status", "Last Connection Time", "Description", "Operating System",
        "Domain", "Active Directory Group", "Domain DN", "Agent Version", "Backup Definitions", "Schedule Name",
        "Computer Information", "License Status", "Standalone License Key", "Standalone Reflect Edition",
        "Standalone Reflect Version", "Last Backup Success", "Last Full Backup Success",
        "Last Differential Backup Success", "Last Incremental Backup Success", "Last Backup Fail", "Last Operation",
        "Last Operation Status", "IP Address", "MAC Address", "User Tags"]);

    /// <summary>
    /// Pairs each output key with its CSV column; Parse requires the timestamps object to have
    /// exactly this many entries.
    /// </summary>
    public static readonly IReadOnlyList<(string Output, string Column)> Dates =
        Array.AsReadOnly<(string Output, string Column)>([
            ("lastBackupSuccessAt", "Last Backup Success"), ("lastFullBackupSuccessAt", "Last Full Backup Success"),
            ("lastDifferentialBackupSuccessAt", "Last Differential Backup Success"),
            ("lastIncrementalBackupSuccessAt", "Last Incremental Backup Success"),
            ("lastBackupFailAt", "Last Backup Fail"), ("lastConnectionAt", "Last Connection Time")
        ]);

    /// <summary>
    /// Accepts 1 to 128 characters with no control characters, and rejects text such as "password:"
    /// or "api-key =". The ".?" lets one character sit between the words, as in "api_key".
    /// </summary>
    public static bool Identifier(string? text) =>
        text is { Length: > 0 and <= 128 } && text.All(c => !char.IsControl(c)) &&
        !Regex.IsMatch(text, "(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\\s*[:=]",
            RegexOptions.IgnoreCase);

    public static JsonObject Project(string csv, string site, string hostname, DateTimeOffset? fileModifiedAt,
        DateTimeOffset now)
    {
        // 512 << 10 is 524288, a limit on UTF-16 characters rather than bytes.
        if (!Identifier(site) || !Identifier(hostname) || csv.Length > 512 << 10)
            throw new InvalidDataException("CONFIG_INVALID");
        using TextFieldParser p = new(new StringReader(csv.TrimStart('\uFEFF'))) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        p.SetDelimiters(",");
        // Unbalanced quotes make TextFieldParser throw MalformedLineException, which the catch
        // turns into RESPONSE_INVALID.
        try
        {
            // Empty input yields no header line and null here.
            string[] headers = p.ReadFields() ?? throw new InvalidDataException("RESPONSE_INVALID");
            // Equal length, no duplicates and all Columns present together mean the header is a
            // reordering of Columns, so an extra or renamed column fails.
            if (headers.Length != Columns.Count || headers.Distinct(StringComparer.Ordinal).Count() != headers.Length ||
                !Columns.All(c => headers.Contains(c, StringComparer.Ordinal))) throw new InvalidDataException("RESPONSE_INVALID");
            Dictionary<string, int> col = headers.Select((v, i) => (v, i)).ToDictionary(v => v.v, v => v.i, StringComparer.Ordinal);
            string[]? selected = null;
            int rows = 0;
            while (!p.EndOfData)
            {
                // The count is raised before reading, so a 257th data row fails even if no earlier
                // row did. Rows are still read after a match so that a second match can be seen.
                if (++rows > 256) throw new InvalidDataException("RESPONSE_LIMIT");
                string[] f = p.ReadFields();
                // Ragged rows and any field over 8192 characters are rejected.
                if (f.Length != headers.Length || f.Any(v => v.Length > 8192)) throw new InvalidDataException("RESPONSE_INVALID");
                // Site must match case-sensitively but Computer ignores case; a second matching
                // row throws rather than picking one.
                if (string.Equals(f[col["Site Name"]], site, StringComparison.Ordinal) &&
                    string.Equals(f[col["Computer"]], hostname, StringComparison.OrdinalIgnoreCase))
                    selected = selected is null ? f : throw new InvalidDataException("RESPONSE_INVALID");
            }
            if (selected is null) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
            // Each entry gets exactly four keys, which Parse checks with item.Count != 4.
            JsonObject timestamps = new();
            foreach ((string output, string column) in Dates)
            {
                (string? value, string status) = Normalize(selected[col[column]], now);
                timestamps[output] = new JsonObject { ["value"] = value, ["status"] = status, ["column"] = column, ["source"] = "macrium_sitemanager_csv" };
            }
            return Envelope(site, hostname, fileModifiedAt, now, timestamps);
        }
        catch (MalformedLineException) { throw new InvalidDataException("RESPONSE_INVALID"); }
    }

    /// <summary>
    /// Blank means NOT_REPORTED. Text outside the ISO 8601 shape (seconds required, up to 7
    /// fraction digits, Z or ±hh:mm) is UNSUPPORTED_FORMAT. A well-shaped value that fails to parse
    /// or falls before the Unix epoch or after now is INVALID_VALUE. Otherwise it is rewritten in
    /// UTC, so a "+02:00" input comes back two hours earlier ending in "+00:00".
    /// </summary>
    private static (string? Value, string Status) Normalize(string raw, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, "NOT_REPORTED");
        if (!Regex.IsMatch(raw, @"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})\z"))
            return (null, "UNSUPPORTED_FORMAT");
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset parsed) && parsed >= DateTimeOffset.UnixEpoch && parsed <= now
            ? (parsed.ToUniversalTime().ToString("O"), "SUCCESS")
            : (null, "INVALID_VALUE");
    }

    private static JsonObject Envelope(string site, string hostname, DateTimeOffset? source, DateTimeOffset now,
        JsonObject timestamps)
    {
        List<string> warnings = [];
        // A missing, pre-epoch or future file time is dropped to null; one more than 48 hours
        // before now is flagged EXPORT_STALE.
        if (source is null || source < DateTimeOffset.UnixEpoch || source > now) { source = null; warnings.Add("EXPORT_TIME_UNKNOWN"); }
        else if (source < now.AddHours(-48)) warnings.Add("EXPORT_STALE");
        if (timestamps.Any(p => p.Value?["status"]?.GetValue<string>() == "UNSUPPORTED_FORMAT")) warnings.Add("DATE_FORMAT_UNSUPPORTED");
        if (timestamps.Any(p => p.Value?["status"]?.GetValue<string>() == "INVALID_VALUE")) warnings.Add("DATE_VALUE_INVALID");
        // Any warning turns status into PARTIAL; the three confirmation fields are always written
        // as explicit nulls.
        return new JsonObject
        {
            ["kind"] = "MACRIUM_EXPORT", ["schemaVersion"] = 1, ["exportType"] = "Computers", ["siteName"] = site,
            ["hostname"] = hostname, ["scope"] = "THIS_HOST", ["sourceTrust"] = "OPERATOR_CONFIGURED_EXPORT",
            ["sourceReadAt"] = now.ToUniversalTime().ToString("O"), ["fileModifiedAt"] = source?.ToUniversalTime().ToString("O"),
            ["timestamps"] = timestamps, ["backupConfirmed"] = null, ["coverageConfirmed"] = null, ["restoreVerified"] = null,
            ["source"] = "macrium_sitemanager_csv", ["warnings"] = new JsonArray([.. warnings.Select(s => (JsonNode?)JsonValue.Create(s))]),
            ["status"] = warnings.Count == 0 ? "SUCCESS" : "PARTIAL"
        };
    }

    public static JsonObject Parse(JsonNode? data, string site, string hostname, DateTimeOffset now)
    {
        // Identity uses the same case rules as Project: exact site, case-insensitive hostname.
        if (data is not JsonObject o || o["siteName"]?.GetValue<string>() != site || !string.Equals(o["hostname"]?.GetValue<string>(), hostname, StringComparison.OrdinalIgnoreCase) ||
            o["timestamps"] is not JsonObject t || t.Count != Dates.Count) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        string? sourceText = o["sourceReadAt"]?.GetValue<string>();
        // sourceReadAt must be the exact UTC "O" text Envelope writes, and no more than 60 seconds
        // before now, nor after it.
        if (sourceText is null || !DateTimeOffset.TryParse(sourceText, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset sourceReadAt) ||
            sourceReadAt.ToUniversalTime().ToString("O") != sourceText || sourceReadAt > now || sourceReadAt < now.AddSeconds(-60)) throw new InvalidDataException("RESPONSE_INVALID");
        JsonObject newTimestamps = new();
        foreach ((string output, string column) in Dates)
        {
            if (t[output] is not JsonObject item || item.Count != 4 || item["column"]?.GetValue<string>() != column || item["source"]?.GetValue<string>() != "macrium_sitemanager_csv") throw new InvalidDataException("RESPONSE_INVALID");
            string? status = item["status"]?.GetValue<string>();
            string? raw = item["value"]?.GetValue<string>();
            // A SUCCESS value must come back unchanged from Normalize with sourceReadAt as its
            // upper bound, which any value Project produced meets. Other statuses must carry a
            // null value.
            if (status is not ("SUCCESS" or "NOT_REPORTED" or "UNSUPPORTED_FORMAT" or "INVALID_VALUE") || (status == "SUCCESS" && (raw is null || Normalize(raw, sourceReadAt) != (raw, "SUCCESS"))) || (status != "SUCCESS" && raw is not null)) throw new InvalidDataException("RESPONSE_INVALID");
            // A JsonNode can have only one parent, so the entry is cloned before it is added to
            // the new object.
            newTimestamps[output] = item.DeepClone();
        }
        DateTimeOffset? source = null;
        // A JSON null here reads as a C# null, so source stays null and Envelope warns
        // EXPORT_TIME_UNKNOWN.
        if (o["fileModifiedAt"] is JsonValue v)
        {
            string text = v.GetValue<string>();
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed) || parsed.ToUniversalTime().ToString("O") != text) throw new InvalidDataException("RESPONSE_INVALID");
            source = parsed;
        }
        // Using sourceReadAt as now recomputes the staleness and warnings exactly as they were at
        // projection time.
        JsonObject result = Envelope(site, hostname, source, sourceReadAt, newTimestamps);
        // Deep equality rejects any extra key, edited warning, status or fixed field that the
        // rebuild would not reproduce.
        return JsonNode.DeepEquals(data, result) ? result : throw new InvalidDataException("RESPONSE_INVALID");
    }
}
