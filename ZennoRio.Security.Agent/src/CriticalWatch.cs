/*
 * Reads the antivirus and firewall probes through the provider and turns each expected key into
 * true, false or null for unknown. Each probe read runs on its own task, and the wait for it is
 * capped at half the total deadline. The running map persists across Collect calls, so a probe
 * still busy from an earlier call is not started again; its keys come out as null instead.
 */
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Agent;

public sealed class CriticalWatch
{
    private readonly IWindowsProvider provider;
    private readonly TimeSpan? deadline;
    private readonly Dictionary<ProbeCode, Task<IReadOnlyList<ObservationCandidate>>> running = new();
    public CriticalWatch(IWindowsProvider provider, TimeSpan? deadline = null) => (this.provider, this.deadline) = (provider, deadline);
    public async Task<Dictionary<string, bool?>> Collect(CancellationToken ct)
    {
        var result = new Dictionary<string, bool?>();
        // D_total=15s, D_probe=7.5s
        var probeDeadline = TimeSpan.FromMilliseconds((deadline ?? TimeSpan.FromSeconds(15)).TotalMilliseconds / 2.0);
        foreach (var (probe, keys) in new[] { (ProbeCode.AvBaseline, new[] { "antivirus.enabled", "antivirus.realtime" }), (ProbeCode.FirewallBaseline, new[] { "firewall.public.enabled" }) })
        {
            IReadOnlyList<ObservationCandidate> values = Array.Empty<ObservationCandidate>();
            try
            {
                // The throw jumps to the catch and leaves values empty, so the earlier read keeps
                // running and is not duplicated.
                if (running.TryGetValue(probe, out var previous) && !previous.IsCompleted) throw new TimeoutException();
                ct.ThrowIfCancellationRequested();
                // The read itself is never cancelled. The token and the timeout only stop this
                // wait.
                var task = Task.Run(() => provider.Read(probe), CancellationToken.None);
                running[probe] = task; // keep observing; never replay an action
                // This observes the fault of a read that nobody awaits any more after a timeout.
                _ = task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                values = await task.WaitAsync(probeDeadline, ct);
            }
            catch { }
            foreach (var key in keys)
            {
                var n = HealthCollector.Project(values.FirstOrDefault(v => v.Key == key) ?? ObservationCandidate.Unknown(key, SafeReason.PERMISSION_REQUIRED));
                // Only an OBSERVED projection yields a boolean. Every other status maps to null.
                result[key] = n["assessmentStatus"]!.GetValue<string>() == "OBSERVED" ? n["value"]!.GetValue<bool>() : null;
            }
        }
        return result;
    }
}
