/*
 * Picks the next update check 330–390 minutes away; 0.5 gives 360.
 */
namespace ZennoRio.Security.Agent;
public static class UpdateTiming
{
    public static TimeSpan Next(double value)
        =>TimeSpan.FromMinutes(330d+60d*Math.Clamp(value,0,1));
}
