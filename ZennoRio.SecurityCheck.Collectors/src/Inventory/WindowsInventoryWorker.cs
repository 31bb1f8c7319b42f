/*
 * Runs as a child worker that answers a single inventory request from its parent over a named
 * pipe. Execute checks the arguments and confirms that the parent is in the same session and owns
 * the pipe's server end. It then reads and validates the request, runs the collector chosen by
 * Section and writes the facts back. Every rejection returns 2; success returns 0.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class WindowsInventoryWorker
{
    public static async Task<int> Execute(string[] args)
    {
        // Exactly two args. The pipe name must start with "ZennoRio.Inventory.<parentId>.", be at
        // most 120 characters, and hold only ASCII letters, digits and dots. Any mismatch exits
        // with 2.
        if (args.Length != 2 || !int.TryParse(args[1], out var parentId) || !args[0].StartsWith("ZennoRio.Inventory." + parentId + ".", StringComparison.Ordinal) || args[0].Length > 120 || args[0].Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.')) return 2;
        // An id with no running process makes GetProcessById throw instead of returning 2.
        using var parent = Process.GetProcessById(parentId);
        if (parent.HasExited || parent.SessionId != Process.GetCurrentProcess().SessionId) return 2;
        // One 35-second budget covers connecting, reading, the integration read and the reply. The
        // other collectors run synchronously and do not observe it.
        using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000, lifetime.Token);
        // The process serving the pipe must be the parent itself, not just any process that
        // created the expected name.
        if (!CollectorPipe.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var owner) || owner != parentId) return 2;
        var request = await CollectorPipe.Read<InventoryRequest>(pipe, lifetime.Token);
        if (!IsolatedWindowsInventory.Valid(request)) return 2;
        // Applied before any collector below runs.
        LocalSensorProvider.UseScannerRuntime = request.ScannerSensors;
        var source = new WindowsInventorySource();
        // An unknown Section yields an empty fact list, and a reply is still sent.
        IReadOnlyList<WindowsInventoryFact> facts = request.Section switch
        {
            "NETWORK_SHELL" => [WindowsInventoryFact.Known("network.windowsDevices", Providers.WindowsNetworkInventory.Read(), "windows_api")],
            "NETWORK_QUALITY" => [source.NetworkQuality()],
            "PERFORMANCE" => [WindowsInventoryFact.Known("operations.performance", PerformanceEvidence.Read(), "windows_collector")],
            "RELIABILITY" => [WindowsInventoryFact.Known("operations.reliability", ReliabilityEvidence.Read(), "windows_collector")],
            "LIGHT" => [WindowsInventoryFact.Known("hardware.lightTelemetry", LightEndpointTelemetry.Read(request.InstallationId), "windows_collector")],
            "IDENTITY" => source.Identity(request.InstallationId),
            "OPERATING_SYSTEM" => source.OperatingSystem(),
            "HARDWARE" => source.Hardware(),
            "NETWORK_ADAPTERS" => source.NetworkAdapters(),
            "BITLOCKER" => [source.BitLockerDrives()],
            "TELEMETRY" => [HardwareTelemetry.ReadPart("windows_api")],
            "LHM_TELEMETRY" => [HardwareTelemetry.ReadPart("librehardwaremonitor")],
            "AMD_TELEMETRY" => [HardwareTelemetry.ReadPart("amd_adl")],
            "NVIDIA_TELEMETRY" => [HardwareTelemetry.ReadPart("nvidia_nvml")],
            "INTEL_TELEMETRY" => [HardwareTelemetry.ReadPart("intel_igcl")],
            "CORETEMP_TELEMETRY" => [HardwareTelemetry.ReadPart("core_temp_shmem")],
            "ADVANCED" => [source.Advanced()],
            "DETAILS" => [source.Details()],
            "INTEGRATION" => [await Integrations.LocalIntegrationInventory.ReadOne(request.IntegrationId, lifetime.Token, request.NetworkPermit)],
            _ => Array.Empty<WindowsInventoryFact>()
        };
        // The reply carries the request's nonce and section back with the facts.
        await CollectorPipe.Write(pipe, new InventoryReply(request.Nonce, request.Section, [..facts]), lifetime.Token);
        return 0;
    }
}
