using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Keeps temperature separate from general measurement freshness. A fan can
/// be reported while the last thermal probe is stale; GPU or processor
/// temperature may come from that older agent-owned measurement. Timestamps
/// prefer their dedicated temperature clock so the fast meter poll does not
/// make an old probe result new. Absolute UTC timestamps also prevent wall
/// clock changes from confusing correctly advanced monotonic ages.
/// </summary>
public static class TemperatureFreshness
{
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(20);

    public static DateTimeOffset? Time(EndpointMeters? sample)
        => sample?.TemperatureAt ?? sample?.At;

    public static double? Value(EndpointMeters? sample, DateTimeOffset now)
    {
        if (sample?.Temperature is not { } value) return null;
        // Both bounds are exclusive, so 0 and 150 are rejected, as are NaN and infinities.
        if (!double.IsFinite(value) || value <= 0 || value >= 150) return null;
        // Future timestamps are rejected; a reading exactly 20 seconds old still passes.
        if (Time(sample) is not { } at || at > now || now - at > MaximumAge)
            return null;
        return value;
    }

    /// <summary>
    /// A usable live sample always wins; otherwise the newest usable periodic one, the earlier
    /// argument on ties, or null.
    /// </summary>
    public static EndpointMeters? Select(DateTimeOffset now, EndpointMeters? live,
        params EndpointMeters?[] periodic)
        => Value(live, now) is not null ? live
            : periodic.Where(s => Value(s, now) is not null)
                .OrderByDescending(Time).FirstOrDefault();
}
