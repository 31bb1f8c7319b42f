/*
 * Entry point of a helper process that either hands fixed command-line modes to other inventory
 * and identity workers, or acts as a pipe client for a parent host process. In collector mode it
 * checks the pipe name against the host process id, confirms the pipe server is that host, reads
 * one request, and streams collected facts back as messages tagged with the request nonce. A
 * request containing NETWORK runs only the network collector. Otherwise each listed module runs in
 * turn under its own watchdog and ends with a completion message.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.SecurityCheck.CollectorHost;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Any exception from Execute becomes exit code 2, the same code used for rejected input.
        // That includes cancellation once the 45-second lifetime runs out.
        try
        {
            return Execute(args).GetAwaiter().GetResult();
        }
        catch
        {
            return 2;
        }
    }

    private static async Task<int> Execute(string[] args)
    {
        if (args.SequenceEqual(["--scanner-company-identity"])) return await CompanyIdentityBroker.ExecuteInstalled();
        if (args.SequenceEqual(["--scanner-hardware-sensors"])) return await PrivilegedSensorInventory.Execute(true);
        if (args.SequenceEqual(["--privileged-hardware-sensors"])) return await AgentCpuTemperatureRuntime.Execute();
        if (args.SequenceEqual(["--privileged-endpoint-inventory"])) return await PrivilegedEndpointInventory.Execute();
        // These modes are chosen by the first argument's prefix alone; the second argument is
        // passed through unchecked.
        if (args.Length == 2 && args[0].StartsWith("ZennoRio.Inventory.", StringComparison.Ordinal)) return await WindowsInventoryWorker.Execute(args);
        if (args.Length == 2 && args[0].StartsWith("ZennoRio.Identity.", StringComparison.Ordinal)) return await CompanyIdentityBroker.Execute(args);
        // Collector mode needs exactly two arguments. The pipe name, e.g.
        // "ZennoRio.Collector.1234.a", must embed the parsed id 1234, be at most 120 characters
        // long, and contain only ASCII letters, digits and dots.
        if (args.Length != 2 || !int.TryParse(args[1], out var hostProcessId) || !args[0].StartsWith($"ZennoRio.Collector.{hostProcessId}.", StringComparison.Ordinal) || args[0].Length > 120 || args[0].Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.')) return 2;
        using var host = Process.GetProcessById(hostProcessId);
        // The host must be in this process's session and still running.
        if (host.SessionId != Process.GetCurrentProcess().SessionId || host.HasExited) return 2;
        using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000, lifetime.Token);
        // Refuses a pipe server whose process id differs from the named host, even if it owns a
        // matching pipe name.
        if (!CollectorPipe.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcessId) || serverProcessId != hostProcessId) return 2;
        var request = await CollectorPipe.Read<CollectorRequest>(pipe, lifetime.Token);
        if (!CollectorPipe.Valid(request)) return 2;
        var elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (request.Modules.Contains("NETWORK"))
        {
            // NETWORK must be the sole module with the business network confirmed. The lifetime is
            // then extended to 179 seconds from this point.
            if (request.Modules.Length != 1 || request.Network is not { BusinessNetworkConfirmed: true }) return 2;
            lifetime.CancelAfter(TimeSpan.FromSeconds(179));
            // If more than one adapter matches, SingleOrDefault throws, which surfaces as exit
            // code 2.
            var adapter = NetworkMetadata.Adapters().SingleOrDefault(a => a.Id == request.Network.AdapterId && a.Address == request.Network.Address && a.PrefixLength == request.Network.PrefixLength);
            if (adapter is null) return 2;
            var collector = new NetworkCollector(new NetworkTransport());
            // The handler blocks until the write finishes, so progress messages and facts go out
            // in order on the single pipe.
            collector.Progress += stage => CollectorPipe.Write(pipe, new CollectorMessage(request.Nonce, "NETWORK", null, false, elevated, stage), lifetime.Token).GetAwaiter().GetResult();
            var facts = await collector.Collect(adapter, request.Network, lifetime.Token);
            foreach (var fact in facts)
            {
                // If Validate throws, the process stops before that fact is sent.
                CollectorCatalog.Validate(fact, "NETWORK");
                await CollectorPipe.Write(pipe, new CollectorMessage(request.Nonce, "NETWORK", fact, false, elevated), lifetime.Token);
            }
            await CollectorPipe.Write(pipe, new CollectorMessage(request.Nonce, "NETWORK", null, true, elevated), lifetime.Token);
            return 0;
        }
        foreach (var module in request.Modules)
        {
            using var deadline = new CancellationTokenSource();
            // If the module has not finished after 9 seconds (29 for WINDOWS_UPDATE), the process
            // exits with code 4. Cancelling the deadline after collection disarms this timer.
            _ = Task.Delay(TimeSpan.FromSeconds(module == "WINDOWS_UPDATE" ? 29 : 9), deadline.Token).ContinueWith(t => { if (!t.IsCanceled) Environment.Exit(4); }, TaskScheduler.Default);
            var collector = new WindowsCollector(module, new WindowsProvider(false, false, false), elevated, request.Keys.ToHashSet());
            collector.Observation += fact => CollectorPipe.Write(pipe, new CollectorMessage(request.Nonce, module, fact, false, elevated), lifetime.Token).GetAwaiter().GetResult();
            await collector.CollectAsync(lifetime.Token);
            deadline.Cancel();
            // A message with no fact and the completion flag set marks this module done.
            await CollectorPipe.Write(pipe, new CollectorMessage(request.Nonce, module, null, true, elevated), lifetime.Token);
        }
        return 0;
    }
}
