/*
 * Gathers the last seven days of storage, hardware, restart and application-crash events from the
 * Windows System and Application logs and reports them as versioned JSON. Read builds an XPath
 * query per channel with Query and reads the newest records first. It maps each provider and event
 * ID to a category with Category, then passes the list through Normalize before serializing. Empty
 * and EmptyChannel supply the JSON shape for unsupported platforms, failed channels and the
 * starting document. Each channel succeeds or fails on its own, and the top-level status
 * summarises both.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.Json.Nodes;
using System.Text.Json;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed record ReliabilityEvent(string Channel, string Provider, int EventId, long RecordId, DateTimeOffset OccurredAt, int? Level, string Category);

public static class ReliabilityEvidence
{
    public const int Days = 7, LimitPerChannel = 32;
    /// <summary>
    /// Category, Query and Normalize all read this one table, so an ID added here is both fetched
    /// and accepted.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int[]> Providers = new Dictionary<string, int[]>
    {
        ["disk"] = [7, 11, 51, 153, 157], ["storahci"] = [129], ["stornvme"] = [129], ["Microsoft-Windows-StorPort"] = [129],
        ["Microsoft-Windows-WHEA-Logger"] = [1, 17, 18, 19, 20, 46, 47], ["Microsoft-Windows-Kernel-Power"] = [41], ["EventLog"] = [6008],
        ["Application Error"] = [1000], ["Windows Error Reporting"] = [1001]
    };

    /// <summary>
    /// A provider and ID pair outside the table gives null. Any listed provider not named in the
    /// checks falls to STORAGE_ERROR, so ("disk", 7) gives STORAGE_ERROR and ("disk", 8) gives
    /// null.
    /// </summary>
    public static string? Category(
        string provider,
        int eventId)
    {
        return Providers.TryGetValue(provider, out var ids) && ids.Contains(eventId)
            ? provider == "Microsoft-Windows-WHEA-Logger" ? "HARDWARE_ERROR" : provider is "Application Error" or "Windows Error Reporting" ? "APPLICATION_FAILURE" : provider is "Microsoft-Windows-Kernel-Power" or "EventLog" ? "UNEXPECTED_RESTART" : "STORAGE_ERROR"
            : null;
    }

    public static string Query(string channel)
    {
        // Seven days is 604800000 milliseconds, compared against timediff on each record's
        // SystemTime.
        var milliseconds = (long)TimeSpan.FromDays(Days).TotalMilliseconds;
        // This reads as (channel is Application) equals (provider is a crash provider). The
        // Application channel therefore gets the two crash providers, and any other channel gets
        // all the rest.
        var clauses = Providers.Where(p => channel == "Application" == (p.Key is "Application Error" or "Windows Error Reporting"))
            .Select(p => $"(Provider[@Name='{p.Key}'] and ({string.Join(" or ", p.Value.Select(id => "EventID=" + id))}))");
        // Each clause looks like (Provider[@Name='EventLog'] and (EventID=6008)), and the clauses
        // are ORed inside the time filter.
        return $"*[System[TimeCreated[timediff(@SystemTime) <= {milliseconds}] and ({string.Join(" or ", clauses)})]]";
    }

    public static ReliabilityEvent[] Normalize(
        IEnumerable<ReliabilityEvent> events,
        string channel,
        DateTimeOffset at)
    {
        // Rechecks every event rather than trusting the caller. An event must be in the right
        // channel and have a record ID from 0 to 2^53−1, the largest integer a double holds
        // exactly. Its time must fall within the Days window ending at at, its category must still
        // match the table, and its level must be null or 0 to 5.
        return [.. events
            .Where(e => e.Channel == channel && e.RecordId is >= 0 and <= 9007199254740991L && e.OccurredAt >= at.AddDays(-Days) && e.OccurredAt <= at && Category(e.Provider, e.EventId) == e.Category && e.Level is null or >= 0 and <= 5)
            .DistinctBy(e => (e.Channel, e.RecordId))
            .OrderByDescending(e => e.OccurredAt)
            .ThenByDescending(e => e.RecordId)
            .Take(LimitPerChannel)];
    }

    public static JsonObject EmptyChannel(string channel, string status, string? reason = null)
    {
        // errorCode stays null when no reason is given, and events starts empty.
        return new JsonObject { ["channel"] = channel, ["status"] = status, ["truncated"] = false, ["errorCode"] = reason, ["events"] = new JsonArray() };
    }

    public static JsonObject Empty(string status = "FAILED", string reason = "COLLECTION_ERROR", DateTimeOffset? at = null)
    {
        // since is exactly Days before collectedAt, and both channels repeat the top-level status
        // and reason.
        var now = at ?? DateTimeOffset.UtcNow;
        return new JsonObject
        {
            ["schemaVersion"] = 1, ["collectedAt"] = now.ToString("O"), ["since"] = now.AddDays(-Days).ToString("O"),
            ["source"] = "windows_event_log", ["status"] = status,
            ["channels"] = new JsonArray(EmptyChannel("System", status, reason), EmptyChannel("Application", status, reason))
        };
    }

    public static JsonObject Read()
    {
        var now = DateTimeOffset.UtcNow;
        // Starts from the failure shape so every timestamp shares one now. The status and channels
        // are replaced below.
        var json = Empty(at: now);
        if (!OperatingSystem.IsWindows()) return Empty("UNSUPPORTED", "NOT_SUPPORTED", now);
        var channels = new JsonArray();
        foreach (var channel in new[] { "System", "Application" })
        {
            try
            {
                var query = new EventLogQuery(channel, PathType.LogName, Query(channel)) { ReverseDirection = true, TolerateQueryErrors = false };
                using var reader = new EventLogReader(query);
                var events = new List<ReliabilityEvent>();
                var truncated = false;
                // Allows up to 33 reads. The first 32 records are kept, and a 33rd record only
                // sets truncated; with ReverseDirection these are the newest matches.
                for (var index = 0; index <= LimitPerChannel; index++)
                {
                    // Each read waits at most two seconds, and null means no more records.
                    using var record = reader.ReadEvent(TimeSpan.FromSeconds(2));
                    if (record is null)
                        break;
                    if (index == LimitPerChannel)
                    {
                        truncated = true;
                        break;
                    }

                    var provider = record.ProviderName;
                    var category = provider is null ? null : Category(provider, record.Id);
                    // Records lacking a category, record ID or creation time are dropped but still
                    // count toward the reads.
                    if (category is not null && record.RecordId is { } recordId && record.TimeCreated is { } created)
                        events.Add(new ReliabilityEvent(channel, provider!, record.Id, recordId, new DateTimeOffset(created.ToUniversalTime()), record.Level is null ? null : record.Level, category));
                }

                var evidence = EmptyChannel(channel, "SUCCESS");
                evidence["truncated"] = truncated;
                // Normalize may drop further events, so events can hold fewer than were read.
                evidence["events"] = JsonSerializer.SerializeToNode(Normalize(events, channel, now), WireJson.Options);
                channels.Add(evidence);
            }
            catch (Exception exception)
            {
                // A failure here marks only this channel as failed. Access-denied exceptions are
                // reported as PERMISSION_REQUIRED.
                channels.Add(EmptyChannel(channel, "FAILED", exception is System.Security.SecurityException or UnauthorizedAccessException ? "PERMISSION_REQUIRED" : "COLLECTION_ERROR"));
            }
        }

        json["channels"] = channels;
        // All SUCCESS gives SUCCESS and all FAILED gives FAILED. Any mix, such as System SUCCESS
        // with Application FAILED, gives PARTIAL.
        json["status"] = channels.All(c => c!["status"]!.GetValue<string>() == "SUCCESS")
            ? "SUCCESS"
            : channels.All(c => c!["status"]!.GetValue<string>() == "FAILED") ? "FAILED" : "PARTIAL";
        return json;
    }
}
