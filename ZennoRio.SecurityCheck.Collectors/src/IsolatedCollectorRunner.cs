/*
 * Runs collector modules in a separate CollectorHost process, elevated through the runas verb when
 * asked, and exchanges length-bounded messages with it over a named pipe. The pipe's security
 * comes from CompanyIdentityBroker.PipeSecurityFor for the current user. RunManyAsync builds a
 * nonce-tagged request holding each module's catalog keys and starts the host with the pipe name
 * and this process id. It then checks that the pipe client is that child and reads messages in
 * module order. Observations are validated and buffered, network stages report progress, and a
 * completion turns the buffer into that module's result. The facts list and stopwatch are shared
 * across modules and reset at each completion.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.SecurityCheck.Collectors;

/// <summary>
/// Runs modules in a CollectorHost child over a private pipe: one request in, one message per
/// observation or stage out, a completion per module. Windows only.
/// </summary>
public sealed class IsolatedCollectorRunner(string? hostPath = null) : ICollectorRunner
{
    /// <summary>
    /// With no path given, the host is expected under a CollectorHost folder beside this program.
    /// </summary>
    private readonly string host = hostPath ?? Path.Combine(AppContext.BaseDirectory, "CollectorHost", "ZennoRio.SecurityCheck.CollectorHost.exe");
    public NetworkSelection? NetworkSelection { get; set; }
    /// <summary>
    /// Receives a stage name and the fraction of network stages done.
    /// </summary>
    public Action<string, double>? NetworkProgress { get; set; }

    public async Task<CollectorResult> RunAsync(string module, bool elevated, IReadOnlySet<string>? onlyKeys, CancellationToken cancellationToken) =>
        (await RunManyAsync([module], elevated, onlyKeys, cancellationToken))[0];

    public async Task<CollectorResult[]> RunManyAsync(IReadOnlyList<string> modules, bool elevated, IReadOnlySet<string>? onlyKeys, CancellationToken ct)
    {
        var network = modules.Contains("NETWORK");
        // A missing selection makes every requested module unavailable, not only NETWORK.
        if (network && NetworkSelection is null) return [.. modules.Select(m => CollectorOrchestrator.Unavailable(m, SafeReason.NOT_SUPPORTED))];
        // Each module is mapped to its catalog keys, narrowed to onlyKeys when given; replies may
        // only use these keys.
        var keys = modules.ToDictionary(m => m, m => CollectorCatalog.Entries.Where(e => e.Module == m && (onlyKeys is null || onlyKeys.Contains(e.Key))).Select(e => e.Key).ToArray());
        // The 16 random bytes become 32 hex characters, and every reply must carry the same nonce.
        var request = new CollectorRequest(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), [.. modules], [.. modules.SelectMany(m => keys[m])], network ? NetworkSelection : null);
        if (!CollectorPipe.Valid(request)) throw new ArgumentException("Invalid collector request.");
        // The process id plus a random suffix gives a fresh name; FirstPipeInstance and a single
        // instance make creation fail if the name already exists.
        var name = "ZennoRio.Collector." + Environment.ProcessId + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            65536, 65536, CompanyIdentityBroker.PipeSecurityFor(WindowsIdentity.GetCurrent().User!), HandleInheritability.None, 0);
        Process child;
        try
        {
            // The elevated start needs shell execute for runas, and Process.Start can then return
            // null, which is turned into an exception.
            child = Process.Start(elevated
                ? new ProcessStartInfo(host, name + " " + Environment.ProcessId) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }
                : new ProcessStartInfo(host, name + " " + Environment.ProcessId) { UseShellExecute = false, CreateNoWindow = true }) ?? throw new InvalidOperationException("COLLECTOR_HOST_FAILED");
        }
        catch (Win32Exception declined) when (declined.NativeErrorCode == 1223)
        {
            // Win32 error 1223 (ERROR_CANCELLED) arises when the elevation prompt is declined;
            // every module then reports PERMISSION_REQUIRED.
            return [.. modules.Select(m => CollectorOrchestrator.Unavailable(m, SafeReason.PERMISSION_REQUIRED))];
        }
        using (child)
        {
            var results = new List<CollectorResult>(); var facts = new List<ObservationCandidate>(); var clock = Stopwatch.StartNew();
            CollectorResult Finish(string module, SafeReason? missing, bool wasElevated)
            {
                // For example, with keys A, B and C, facts for A and missing TIMEOUT, the result
                // holds A plus unknown B and C; with missing null only the facts are kept.
                IReadOnlyList<ObservationCandidate> read = [.. facts, .. keys[module].Where(k => missing is not null && facts.All(f => f.Key != k)).Select(k => ObservationCandidate.Unknown(k, missing!.Value))];
                // A module that an unelevated child completed takes the SYSTEM task's readings for the keys it could not read.
                return WindowsCollector.Result(module, missing is null && !wasElevated ? PrivilegedEndpointInventory.Merge(read, PrivilegedEndpointInventory.Read()) : read, clock.Elapsed.TotalSeconds, wasElevated);
            }
            // Kills the whole process tree and ignores errors, for example when the child has
            // already gone.
            void Kill() { try { child.Kill(true); } catch { } }
            // Linked to the caller's token, so caller cancellation and the local deadlines both
            // stop the waits.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(elevated ? 90 : 10));
                var connected = pipe.WaitForConnectionAsync(deadline.Token);
                var exited = child.WaitForExitAsync(deadline.Token);
                // A child that exits before connecting is handled like one that left early.
                if (await Task.WhenAny(connected, exited) == exited && !pipe.IsConnected) { await exited; throw new EndOfStreamException(); }
                await connected;
                // Only the started child may be the pipe client.
                if (!CollectorPipe.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid) || clientPid != child.Id) throw new InvalidDataException("COLLECTOR_PEER_INVALID");
                // CancelAfter restarts the timer, so the exchange gets 179 seconds with NETWORK or
                // 45 otherwise, counted from here.
                deadline.CancelAfter(TimeSpan.FromSeconds(network ? 179 : 45));
                await CollectorPipe.Write(pipe, request, deadline.Token);
                while (results.Count < modules.Count)
                {
                    // Messages must belong to the next module that has not yet completed.
                    var module = modules[results.Count];
                    var message = await CollectorPipe.Read<CollectorMessage>(pipe, deadline.Token);
                    if (message.Nonce != request.Nonce || message.Module != module) throw new InvalidDataException("COLLECTOR_MESSAGE_INVALID");
                    if (message.Completed) { results.Add(Finish(module, null, message.Elevated)); facts.Clear(); clock.Restart(); }
                    else if (message.Stage is not null)
                    {
                        var index = Array.IndexOf(NetworkCollector.Stages, message.Stage);
                        if (module != "NETWORK" || index < 0 || message.Observation is not null) throw new InvalidDataException("COLLECTOR_MESSAGE_INVALID");
                        // For example, the first of four stages reports 1/5 = 0.2, so stage
                        // progress never reaches 1.
                        NetworkProgress?.Invoke(message.Stage, (index + 1.0) / (NetworkCollector.Stages.Length + 1));
                    }
                    else
                    {
                        var fact = message.Observation ?? throw new InvalidDataException("COLLECTOR_MESSAGE_INVALID");
                        // A key outside the module's request or a repeated key rejects the whole
                        // exchange.
                        if (!keys[module].Contains(fact.Key) || facts.Any(f => f.Key == fact.Key)) throw new InvalidDataException("COLLECTOR_MESSAGE_INVALID");
                        CollectorCatalog.Validate(fact, module);
                        facts.Add(fact);
                    }
                }
                return [.. results];
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { Kill(); throw; }
            catch (Exception error) when (error is OperationCanceledException or EndOfStreamException or IOException)
            {
                // The child overran its time or left early: what arrived stays, the rest is unknown.
                if (!child.HasExited) Kill();
                // Waits at most five seconds for the child to exit; a timeout there is ignored.
                try { await child.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(5), ct); } catch (TimeoutException) { }
                // Our own deadline, or a child that exited with ExitCode.Timeout, gives TIMEOUT;
                // anything else gives COLLECTION_ERROR.
                var reason = error is OperationCanceledException || child.HasExited && child.ExitCode == (int)ExitCode.Timeout ? SafeReason.TIMEOUT : SafeReason.COLLECTION_ERROR;
                // The remaining modules use the requested elevation, since no completion message
                // reported one.
                while (results.Count < modules.Count) { results.Add(Finish(modules[results.Count], reason, elevated)); facts.Clear(); }
                return [.. results];
            }
            catch { Kill(); throw; }
        }
    }
}
