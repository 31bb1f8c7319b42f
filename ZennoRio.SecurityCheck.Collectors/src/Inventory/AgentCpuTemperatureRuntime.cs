/*
 * Runs the privileged collection for at most about 290 seconds. A loop writes a fresh temperature
 * snapshot every five seconds while the regular sensor inventory runs alongside, and the exit code
 * comes from that inventory. A separate 298 second timer forces the process to exit with code 4 if
 * the run has not finished and cancelled it by then.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZennoRio.SecurityCheck.Collectors.Sensors;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class AgentCpuTemperatureRuntime
{
  /// <summary>
  /// All effects arrive as delegates, so the loop can run with a fake clock and delay; it stops
  /// quietly on cancellation or on the first failed write.
  /// </summary>
  public static async Task Produce(Func<(double? Value, string? Error)> read, Func<AgentCpuTemperatureSnapshot, bool> write,
    Func<DateTimeOffset> clock, Func<TimeSpan, CancellationToken, Task> delay, string hostname, CancellationToken ct)
  {
    while (!ct.IsCancellationRequested)
    {
      var reading = read();
      var snapshot = new AgentCpuTemperatureSnapshot(1, hostname, clock(), reading.Value, reading.Error);
      if (!write(snapshot))
      {
        return;
      }
      try
      {
        await delay(TimeSpan.FromSeconds(5), ct);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        break;
      }
    }
  }

  public static async Task<int> Execute()
  {
    if (!AgentCpuTemperatureCache.IsPrivilegedContext())
    {
      return 2;
    }

    using var watchdog = new CancellationTokenSource();
    _ = Task.Delay(TimeSpan.FromSeconds(298), watchdog.Token).ContinueWith(t =>
    {
      if (!t.IsCanceled) Environment.Exit(4);
    }, TaskScheduler.Default);
    using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(290));
    try
    {
      using var monitor = new PrivilegedCpuTemperatureSensor();
      var producer = Produce(monitor.Read, AgentCpuTemperatureCache.Write, () => DateTimeOffset.UtcNow,
        Task.Delay, Environment.MachineName, lifetime.Token);
      var regular = PrivilegedSensorInventory.Execute(false);
      await Task.WhenAll(producer, regular);
      // WhenAll has already completed here, so this line only retrieves the inventory's result.
      return await regular;
    }
    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
    {
      return 0;
    }
    catch
    {
      return 2;
    }
    finally
    {
      watchdog.Cancel();
    }
  }
}
