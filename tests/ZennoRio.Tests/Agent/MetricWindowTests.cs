/*
 * Exercises MetricWindow, which gathers EndpointMeters readings per series and hands back a JSON
 * summary on Drain, then starts over.
 */
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Agent;

public class MetricWindowTests
{
    [Fact]
    public void AggregatesPerSeriesAndResetsOnDrain()
    {
        var window = new MetricWindow();
        // A window with no readings drains to null rather than to an empty object.
        Assert.Null(window.Drain());
        var at = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        window.Add(new EndpointMeters(at, 10, 50, null, null, null));
        window.Add(new EndpointMeters(at.AddSeconds(5), 30, null, null, 61.5, null));

        var drained = window.Drain()!;
        // Only series that received at least one non-null value appear; the all-null fields
        // produce no entry.
        Assert.Equal(["cpu", "ram", "temperature"], drained.Select(p => p.Key));
        var cpu = drained["cpu"]!;
        // Mean is (10 + 30) / 2 = 20. Last and lastAt come from the later reading.
        Assert.Equal((2, 10d, 20d, 30d, 30d), (cpu["count"]!.GetValue<int>(), cpu["minimum"]!.GetValue<double>(), cpu["mean"]!.GetValue<double>(),
            cpu["maximum"]!.GetValue<double>(), cpu["last"]!.GetValue<double>()));
        Assert.Equal(at.AddSeconds(5), cpu["lastAt"]!.GetValue<DateTimeOffset>());
        Assert.Equal(1, drained["ram"]!["count"]!.GetValue<int>());
        // Drain has reset the window.
        Assert.Null(window.Drain());
    }
}
