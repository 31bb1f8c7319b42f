/*
 * Runs a polling loop that, about once a minute, reads the site identity and configuration, then
 * ticks one schedule for the directly attached subnet and one for each other authorized segment.
 * Schedules are created on first use and cached by segment, the empty string standing for the
 * direct subnet. Each schedule gets its own state store and a configuration wrapper that disables
 * it unless its segment is still authorized. Accepted uploads feed a shared per-segment
 * observation map, from which Devices and Status are rebuilt. Segments that leave the
 * configuration lose their schedule and observations on the next pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Long-running owner of one private schedule per authorized segment. Each segment owns its state file,
/// so every enabled segment is scheduled on its own.
/// </summary>
public sealed class SiteFleet
{
    private string statePath;
    private readonly Func<string, CancellationToken, Task<SiteConfiguration>> loadConfiguration;
    private SiteCollector siteCollector;
    private readonly Func<string, JsonObject, CancellationToken, Task<bool>> uploadInventory;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<double> nextRandom;
    private int scanIntervalMinutes;
    private readonly Dictionary<string, SiteSchedule> schedules = new();
    /// <summary>
    /// Latest devices and raw device count per segment; each new result replaces that segment's
    /// entry instead of adding to it.
    /// </summary>
    private readonly Dictionary<string, (DisplayDevice[] Devices, int? Count)> observed = new();

    public SiteFleet(string path, Func<string, CancellationToken, Task<SiteConfiguration>> config, SiteCollector collector,
        Func<string, JsonObject, CancellationToken, Task<bool>> upload, Func<DateTimeOffset> now, Func<double> random,
        int intervalMinutes = 10)
    {
        (statePath, loadConfiguration, siteCollector, uploadInventory, clock, nextRandom, scanIntervalMinutes) =
            (path, config, collector, upload, now, random, intervalMinutes);
        // Until the first pass completes, Status reports disabled with zero segments and no scan
        // data.
        Status = new(false, 0, null, null, null, null, null);
        Devices = [];
    }

    /// <summary>Authorized segments other than the directly attached subnet, without duplicates.</summary>
    public static IEnumerable<string> SegmentsToRoute(IEnumerable<string> authorized, string directSubnet) =>
        authorized.Where(s => !string.Equals(s, directSubnet, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Returns the cached schedule for a segment, or builds one whose delegates close over that
    /// segment.
    /// </summary>
    private SiteSchedule ScheduleFor(string segment)
    {
        if (schedules.TryGetValue(segment, out var existing))
            return existing;
        // Routed segments get their own state file, named from the lowercase hex SHA-256 of the
        // segment text, so distinct segments never share a file; the direct schedule keeps
        // statePath itself.
        var suffix = segment.Length == 0 ? "" : "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(segment))).ToLowerInvariant();
        Action<JsonObject> apply = p =>
        {
            observed[segment] = (EndpointDisplayProjection.Devices(p["devices"] as JsonArray), (p["devices"] as JsonArray)?.Count);
            Devices = observed.Values.SelectMany(o => o.Devices).ToArray();
            // Status changes only when completedAt parses. ObservedDevices sums the counts and
            // skips segments whose devices value was not an array.
            if (DateTimeOffset.TryParse(p["completedAt"]?.GetValue<string>(), out var c))
                Status = Status with { LastScan = c, ObservedDevices = observed.Values.Sum(o => o.Count), LastStatus = (string?)p["status"],
                    ObservedInventoryAccepted = p["status"]?.GetValue<string>() is "PARTIAL" or "COMPLETED" && p["devices"] is JsonArray };
        };
        var schedule = new SiteSchedule(
            new SiteStore(segment.Length == 0 ? statePath : Path.Combine(Path.GetDirectoryName(statePath)!, "site-route" + suffix + ".bin")),
            async (id, ct) =>
            {
                var c = await loadConfiguration(id, ct);
                // A routed schedule runs only while the site is enabled and its segment is still
                // listed. For example, with Enabled true and segments ["a"], the schedule for "b"
                // sees Enabled false.
                return c with { Enabled = c.Enabled && (segment.Length == 0 || (c.AuthorizedSegments is { } s && s.Contains(segment))) };
            },
            async (pinned, ct) =>
            {
                var scope = segment.Length == 0
                    ? await siteCollector.Prepare(pinned, ct)
                    : await siteCollector.PrepareRouted(segment, pinned, ct);
                // A missing scope is recorded in Status and still returned as null to the
                // schedule.
                if (scope is null)
                    Status = Status with { LastStatus = "SCOPE_UNAVAILABLE" };
                return scope;
            },
            siteCollector.Collect,
            async (id, p, ct) =>
            {
                var accepted = await uploadInventory(id, p, ct);
                // Observations change only when the upload is accepted.
                if (accepted)
                    apply(p);
                return accepted;
            },
            clock, nextRandom, scanIntervalMinutes, apply, true);
        schedules[segment] = schedule;
        return schedule;
    }

    public NetworkDiagnostics Status { get; private set; }
    public DisplayDevice[] Devices { get; private set; }

    public async Task Run(Func<(string? Identity, string SourceClass)> identity, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (id, klass) = identity();
                // Only SITE_NETWORK identities scan; any other class, or no identity, clears the
                // enabled flag and last status.
                if (id is not null && klass == "SITE_NETWORK")
                {
                    var c = await loadConfiguration(id, ct);
                    var segments = c.AuthorizedSegments ?? [];
                    Status = Status with { Enabled = c.Enabled, AuthorizedSegments = segments.Length };
                    // More than four segments, or any longer than 18 characters, throws. The catch
                    // below absorbs it, so nothing is ticked this pass, but Enabled and the
                    // segment count are already updated.
                    if (segments.Length > 4 ||
                        segments.Any(s => s.Length > 18))
                        throw new InvalidDataException("NETWORK_SEGMENT_LIMIT");
                    // Direct inspection remains its own durable site authorization in addition to trusted descriptor routing.
                    await ScheduleFor("").Tick(id, klass, ct);
                    if (c.Enabled && segments.Length > 0)
                    {
                        // The cached direct subnet is used if present; otherwise a scope is
                        // prepared with no pinned value to learn it.
                        var direct = siteCollector.CurrentDirectSubnet ?? (await siteCollector.Prepare(null, ct))?.Scope.Subnet;
                        if (direct is null)
                            Status = Status with { LastStatus = "SCOPE_UNAVAILABLE" };
                        else
                            foreach (var s in SegmentsToRoute(segments, direct)) await ScheduleFor(s).Tick(id, klass, ct);
                    }
                    // ToArray copies the keys first, because removing entries while enumerating
                    // the dictionary would throw.
                    foreach (var s in schedules.Keys.Where(s => s.Length > 0 && !segments.Contains(s)).ToArray()) { schedules.Remove(s); observed.Remove(s); }
                    Devices = observed.Values.SelectMany(o => o.Devices).ToArray();
                }
                else Status = Status with { Enabled = false, LastStatus = null };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* failures are retried on the next pass */ }
            // Waits a minute between passes, including after a failure; cancellation during the
            // wait ends the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}
