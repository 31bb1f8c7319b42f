/*
 * Picks one temperature from named sensor readings. Null, out-of-range and unrecognized entries
 * are dropped, the best-ranked name group wins, and the highest value within that group is
 * returned. Example: Core #0 at 60 and Core #1 at 70, with no package sensor, gives 70.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class CpuTemperatureSelection
{
  public static double? Select(IEnumerable<(string Name, double? Value)> readings)
  {
    var rows = readings.Take(256).Where(r => r.Name != null && r.Value.HasValue && double.IsFinite(r.Value.Value) && r.Value is > 0 and < 150)
      .Select(r => (Priority: Priority(r.Name), Value: r.Value!.Value)).Where(r => r.Priority < int.MaxValue).ToArray();
    return rows.Length == 0 ? null : rows.Where(r => r.Priority == rows.Min(x => x.Priority)).Max(r => r.Value);
  }

  private static int Priority(string n) => n switch
  {
    "Core (Tdie)" => 0,
    "CPU Package" or "Core (Tctl/Tdie)" => 1,
    "Core Max" => 2,
    _ when Regex.IsMatch(n, @"^(CPU )?Core #\d+$") => 2,
    _ => int.MaxValue
  };
}
