using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Desktop;

public class TemperatureFreshnessTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    static double? Value(double temperature, double ageSeconds) =>
        TemperatureFreshness.Value(new EndpointMeters(Now, 10, 20, 30, temperature, "C:\\", Now.AddSeconds(-ageSeconds)), Now);

    [Fact]
    public void Value_KeepsOnlyRecentPlausibleReadings()
    {
        // The age cutoff lies between 19 and 21 seconds. A timestamp in the future, a reading of 0
        // or 150, and NaN are all rejected.
        Assert.Equal(55, Value(55, 19));
        Assert.Null(Value(55, 21));
        Assert.Null(Value(55, -5));
        Assert.Null(Value(0, 1));
        Assert.Null(Value(150, 1));
        Assert.Null(Value(double.NaN, 1));
    }
}
