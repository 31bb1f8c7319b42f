using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Parent side of WindowsInventoryWorker: each section runs in its own unelevated CollectorHost
/// child, and only replies that echo the request are kept.
/// </summary>
public sealed class IsolatedWindowsInventory(string? collectorHostPath = null, bool scannerSensors = false)
{
    /// <summary>
    /// The worker's sections and the fact keys each may return.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SectionKeys = new Dictionary<string, string[]>
    {
        ["NETWORK_SHELL"] = ["network.windowsDevices"], ["NETWORK_QUALITY"] = ["operations.networkQuality"], ["PERFORMANCE"] = ["operations.performance"],
        ["RELIABILITY"] = ["operations.reliability"], ["LIGHT"] = ["hardware.lightTelemetry"], ["IDENTITY"] = WindowsInventoryCollector.Keys["IDENTITY"],
        ["OPERATING_SYSTEM"] = WindowsInventoryCollector.Keys["OPERATING_SYSTEM"], ["HARDWARE"] = WindowsInventoryCollector.Keys["HARDWARE"],
        ["NETWORK_ADAPTERS"] = WindowsInventoryCollector.Keys["NETWORK_ADAPTERS"], ["BITLOCKER"] = ["security.bitlockerDrives"],
        ["TELEMETRY"] = ["hardware.telemetry"], ["LHM_TELEMETRY"] = ["hardware.telemetry"], ["AMD_TELEMETRY"] = ["hardware.telemetry"], ["NVIDIA_TELEMETRY"] = ["hardware.telemetry"],
        ["INTEL_TELEMETRY"] = ["hardware.telemetry"], ["CORETEMP_TELEMETRY"] = ["hardware.telemetry"], ["ADVANCED"] = ["hardware.advanced"], ["DETAILS"] = ["hardware.details"],
        ["INTEGRATION"] = ["integrations.local"]
    };
    /// <summary>
    /// The telemetry sections in HardwareTelemetry.Sources order.
    /// </summary>
    private static readonly string[] TelemetrySections = ["TELEMETRY", "LHM_TELEMETRY", "AMD_TELEMETRY", "NVIDIA_TELEMETRY", "INTEL_TELEMETRY", "CORETEMP_TELEMETRY"];

    /// <summary>
    /// A request passes only with a 32-hex-digit nonce, a known section and an installation id of
    /// at most 128 characters with no control characters. An empty id passes, which
    /// CollectSensorPartAsync relies on. Only INTEGRATION may carry an integration id (1 to 128
    /// characters) and a permit; every other section must carry neither.
    /// </summary>
    public static bool Valid(InventoryRequest? r) =>
        r is not null && r.Nonce is { Length: 32 } && r.Nonce.All(char.IsAsciiHexDigit) && r.Section is not null && SectionKeys.ContainsKey(r.Section)
        && r.InstallationId is { Length: <= 128 } && !r.InstallationId.Any(char.IsControl)
        && (r.Section == "INTEGRATION" ? r.IntegrationId is { Length: >= 1 and <= 128 } : r.IntegrationId is null && r.NetworkPermit is null);

    public async Task<JsonObject> CollectAsync(string? agentId, JsonArray observations, CancellationToken ct, WindowsInventoryFact? bitLockerDrives = null,
        Func<IntegrationTool, CancellationToken, Task<IntegrationNetworkPermit?>>? authorizeNetwork = null)
    {
        // A null agent id becomes the empty string, which Valid still accepts.
        var installationId = agentId ?? "";
        // LIGHT and NETWORK_SHELL have their own callers, and INTEGRATION runs once per tool
        // below. BITLOCKER runs only when the caller passed no drives.
        var sections = SectionKeys.Keys.Where(s => s is not ("LIGHT" or "NETWORK_SHELL" or "INTEGRATION") && (s != "BITLOCKER" || bitLockerDrives is null)).ToArray();
        // All sections run in parallel. WhenAll keeps the order of sections, so the Zip below
        // pairs each section with its own reply.
        var replies = await Task.WhenAll(sections.Select(s => TryRun(s, installationId, ct)));
        IntegrationTool[]? tools;
        // A load failure leaves tools null, and Replies.Integrations then reports CONFIG_INVALID.
        try { tools = LocalIntegrationInventory.Load(); } catch { tools = null; }
        var integrations = new List<JsonObject>();
        // Tools run one after another, each asking for its permit just before its child starts.
        foreach (var tool in tools ?? []) integrations.Add(await Integration(tool, installationId, authorizeNetwork, ct));
        var source = new Replies(sections.Zip(replies).ToDictionary(p => p.First, p => p.Second), bitLockerDrives, tools, integrations);
        return new WindowsInventoryCollector(source).Collect(installationId, observations);
    }

    public async Task<JsonObject> CollectLightAsync(string installationId, CancellationToken ct, bool periodicSensors)
    {
        // A failed or missing LIGHT reply becomes the Empty shape with COLLECTION_ERROR.
        var light = One(await TryRun("LIGHT", installationId, ct), "hardware.lightTelemetry").Value as JsonObject ?? LightEndpointTelemetry.Empty(installationId, "COLLECTION_ERROR");
        if (!periodicSensors) return light;
        // Skip(1) drops TELEMETRY, the first entry; AttachSensors puts the capture's own CPU
        // provider in its place.
        var parts = await Task.WhenAll(TelemetrySections.Skip(1).Select(async s => One(await TryRun(s, installationId, ct), "hardware.telemetry")));
        return LightEndpointTelemetry.AttachSensors(light, parts);
    }

    public async Task<JsonObject> CollectServicesAsync(string installationId, int intervalMinutes, Func<bool> localAllowed,
        Func<IntegrationTool, CancellationToken, Task<IntegrationNetworkPermit?>> authorize, CancellationToken ct)
    {
        // When local collection is not allowed, no tool list is read, results stay empty and
        // configurationError stays null.
        var allowed = localAllowed();
        var results = new JsonArray();
        string? error = null;
        if (allowed)
        {
            IntegrationTool[] tools = [];
            // A load failure leaves results empty and sets CONFIG_INVALID.
            try { tools = LocalIntegrationInventory.Load(); } catch { error = "CONFIG_INVALID"; }
            foreach (var tool in tools.Where(t => t.Provider == "TCP_AVAILABILITY")) results.Add(await Integration(tool, installationId, authorize, ct));
        }
        return new JsonObject { ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["intervalMinutes"] = intervalMinutes, ["localAllowed"] = allowed, ["results"] = results, ["configurationError"] = error };
    }

    /// <summary>
    /// The LHM_TELEMETRY part for the SYSTEM sensor snapshot. It never throws: a fired token gives
    /// TIMEOUT, any other failure COLLECTION_ERROR.
    /// </summary>
    public async Task<WindowsInventoryFact> CollectSensorPartAsync(CancellationToken ct)
    {
        try { return One(await Run(Request("LHM_TELEMETRY", ""), ct), "hardware.telemetry"); }
        catch when (ct.IsCancellationRequested) { return WindowsInventoryFact.Unknown("hardware.telemetry", "windows_collector", "TIMEOUT"); }
        catch { return WindowsInventoryFact.Unknown("hardware.telemetry", "windows_collector", "COLLECTION_ERROR"); }
    }

    /// <summary>
    /// One tool read in its own child, with a network permit asked for just before it starts.
    /// </summary>
    private async Task<JsonObject> Integration(IntegrationTool tool, string installationId, Func<IntegrationTool, CancellationToken, Task<IntegrationNetworkPermit?>>? authorize, CancellationToken ct)
    {
        WindowsInventoryFact fact;
        try
        {
            var permit = authorize is null ? null : await authorize(tool, ct);
            fact = One(await Run(Request("INTEGRATION", installationId, tool.Id, permit), ct), "integrations.local");
        }
        catch { ct.ThrowIfCancellationRequested(); fact = WindowsInventoryFact.Unknown("integrations.local", "windows_collector", "COLLECTION_ERROR"); }
        // A fact without an object value becomes an Unavailable row carrying the fact's reason, or
        // COLLECTION_ERROR when it has none.
        return fact.Value as JsonObject ?? LocalIntegrationInventory.Unavailable(tool.Id, tool.Provider, "FAILED", fact.Reason ?? "COLLECTION_ERROR");
    }

    /// <summary>
    /// 16 random bytes give the 32 hex digits that Valid requires.
    /// </summary>
    private InventoryRequest Request(string section, string installationId, string? integrationId = null, IntegrationNetworkPermit? permit = null) =>
        new(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), section, installationId, integrationId, permit, scannerSensors);

    /// <summary>
    /// Null when the section failed; only the caller's token makes it throw.
    /// </summary>
    private async Task<WindowsInventoryFact[]?> TryRun(string section, string installationId, CancellationToken ct)
    {
        // Only the caller's token rethrows here. The 35-second deadline and every other failure
        // give null.
        try { return await Run(Request(section, installationId), ct); }
        catch { ct.ThrowIfCancellationRequested(); return null; }
    }

    /// <summary>
    /// A missing reply or missing key gives an Unknown fact. A key that appears twice makes
    /// SingleOrDefault throw.
    /// </summary>
    private static WindowsInventoryFact One(WindowsInventoryFact[]? facts, string key, string source = "windows_collector") =>
        facts?.SingleOrDefault(f => f.Key == key) ?? WindowsInventoryFact.Unknown(key, source, "COLLECTION_ERROR");

    /// <summary>
    /// Runs one section as CompanyIdentityBroker.Associate runs its helper, but unelevated and
    /// without a window; the child is killed after 35 seconds or when ct fires.
    /// </summary>
    private async Task<WindowsInventoryFact[]> Run(InventoryRequest request, CancellationToken ct)
    {
        // The process id and random suffix keep concurrent runs apart. FirstPipeInstance makes
        // creation fail if the name already exists.
        var name = "ZennoRio.Inventory." + Environment.ProcessId + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(35));
        using var identity = WindowsIdentity.GetCurrent();
        // The pipe takes one client only, and its ACL is built from the current user's SID.
        using var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 65536, 65536, CompanyIdentityBroker.PipeSecurityFor(identity.User!), HandleInheritability.None, 0);
        var exe = collectorHostPath ?? Path.Combine(AppContext.BaseDirectory, "CollectorHost", "ZennoRio.SecurityCheck.CollectorHost.exe");
        // The child receives the pipe name and the parent's process id as its two arguments.
        using var child = Process.Start(new ProcessStartInfo(exe, name + " " + Environment.ProcessId) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException("INVENTORY_HELPER_FAILED");
        try
        {
            var connected = pipe.WaitForConnectionAsync(deadline.Token);
            var exited = child.WaitForExitAsync(deadline.Token);
            // If the child exits first without connecting, awaiting its exit surfaces a
            // cancellation before INVENTORY_HELPER_EXITED is thrown.
            if (await Task.WhenAny(connected, exited) == exited && !pipe.IsConnected) { await exited; throw new InvalidOperationException("INVENTORY_HELPER_EXITED"); }
            await connected;
            // The connected client must be the process started above.
            if (!CollectorPipe.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint clientPid) || clientPid != child.Id) throw new InvalidDataException("INVENTORY_PEER_INVALID");
            await CollectorPipe.Write(pipe, request, deadline.Token);
            var reply = await CollectorPipe.Read<InventoryReply>(pipe, deadline.Token);
            // The reply must echo the nonce and section, and every fact must belong to the section.
            if (reply is null || reply.Nonce != request.Nonce || reply.Section != request.Section || reply.Facts is null || reply.Facts.Any(f => f is null || !SectionKeys[request.Section].Contains(f.Key)))
                throw new InvalidDataException("INVENTORY_REPLY_INVALID");
            return reply.Facts;
        }
        finally
        {
            // Kill(true) also ends the child's descendants. Errors are ignored because the child
            // can exit between the check and the kill.
            try { if (!child.HasExited) child.Kill(true); } catch { }
        }
    }

    /// <summary>
    /// The collected replies as an inventory source; a section that failed has no facts.
    /// </summary>
    private sealed class Replies(IReadOnlyDictionary<string, WindowsInventoryFact[]?> sections, WindowsInventoryFact? bitLockerDrives, IntegrationTool[]? tools, IReadOnlyList<JsonObject> integrations) : IWindowsInventorySource
    {
        /// <summary>
        /// A section that is missing or failed gives an empty list.
        /// </summary>
        private IReadOnlyList<WindowsInventoryFact> Facts(string section) => sections.GetValueOrDefault(section) ?? [];
        private WindowsInventoryFact Fact(string section, string key, string source = "windows_collector") => One(sections.GetValueOrDefault(section), key, source);
        public IReadOnlyList<WindowsInventoryFact> Identity(string agentId) => Facts("IDENTITY");
        public IReadOnlyList<WindowsInventoryFact> OperatingSystem() => Facts("OPERATING_SYSTEM");
        public IReadOnlyList<WindowsInventoryFact> Hardware() => Facts("HARDWARE");
        public IReadOnlyList<WindowsInventoryFact> NetworkAdapters() => Facts("NETWORK_ADAPTERS");
        /// <summary>
        /// Drives passed by the caller win; otherwise the fact comes from the BITLOCKER reply, with
        /// wmi as the fallback source.
        /// </summary>
        public WindowsInventoryFact BitLockerDrives() => bitLockerDrives ?? Fact("BITLOCKER", "security.bitlockerDrives", "wmi");
        /// <summary>
        /// Merge gets one fact per section in Sources order, with Unknown for each section that
        /// failed.
        /// </summary>
        public WindowsInventoryFact Telemetry() => HardwareTelemetry.Merge([.. TelemetrySections.Select(s => Fact(s, "hardware.telemetry"))]);
        public WindowsInventoryFact Advanced() => Fact("ADVANCED", "hardware.advanced");
        public WindowsInventoryFact Details() => Fact("DETAILS", "hardware.details");
        public WindowsInventoryFact Performance() => Fact("PERFORMANCE", "operations.performance");
        public WindowsInventoryFact Reliability() => Fact("RELIABILITY", "operations.reliability");
        public WindowsInventoryFact NetworkQuality() => Fact("NETWORK_QUALITY", "operations.networkQuality");
        /// <summary>
        /// Throws when the tool list could not be read, so Collect reports CONFIG_INVALID.
        /// </summary>
        public WindowsInventoryFact Integrations() => tools is null ? throw new InvalidDataException("CONFIG_INVALID")
            : WindowsInventoryFact.Known("integrations.local", LocalIntegrationInventory.Envelope(integrations.Concat(LocalIntegrationInventory.MissingProviders(tools.Select(t => t.Provider)))), "windows_collector");
    }
}
