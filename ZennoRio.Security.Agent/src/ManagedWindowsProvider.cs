/*
 * Implements the Windows provider by delegating to two WindowsProvider instances that differ only
 * in machine scope. Five network probes go to the user-scope one, and every other probe goes to
 * the machine-scope one.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

/// Routes network probes to the user-scope provider and all other probes to the machine-scope provider.
public sealed class ManagedWindowsProvider : IWindowsProvider, IManagedNetworkMetadata
{
    public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) =>
        probe is ProbeCode.NetworkConfiguration or ProbeCode.NetworkProfile or ProbeCode.NetworkDiscovery or ProbeCode.NetworkDns or ProbeCode.NetworkAdapters
            ? local.Read(probe) : machine.Read(probe);

    /// <summary>
    /// Builds the network configuration observation directly from local metadata, bypassing both
    /// inner providers, with SafeReason.NONE attached.
    /// </summary>
    public ObservationCandidate ReadNetwork() => new("network.configuration", ZennoRio.SecurityCheck.Collectors.Providers.NetworkMetadata.LocalConfiguration(), SafeReason.NONE);

    private readonly IWindowsProvider machine = new WindowsProvider(evidenceOnly: false,
		localNetworkMetadata: false, machineScope: true);
    private readonly IWindowsProvider local = new WindowsProvider(evidenceOnly: false,
        localNetworkMetadata: false, machineScope: false);
}
