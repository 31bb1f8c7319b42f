/*
 * Declares the agent's interfaces for device signing, for loading and saving assessment, site,
 * health and signal state, and for reading managed network metadata. PriorityTransport wraps
 * another INetworkTransport. Before each reverse lookup, probe or discovery, it waits until the
 * supplied priority check returns false. Neighbours is passed straight through without waiting.
 */
using System.Net;using System.Net.NetworkInformation;using ZennoRio.SecurityCheck.Collectors.Inventory;using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Testable contracts at the trust, persistence, and observation seams of
/// the resident agent.
/// </summary>
public interface IDeviceSigner : IDisposable
{
    string PublicKey();
    byte[] Sign(byte[] bytes);
}

public interface IAssessmentStore
{
    Task<AssessmentState?> Load(CancellationToken ct);
    Task Save(AssessmentState s, CancellationToken ct);
}

public interface ISiteStore
{
    Task<SiteState?> Load(CancellationToken ct);
    Task Save(SiteState state, CancellationToken ct);
}

public interface IHealthStateStore
{
    Task<HealthState?> Load(CancellationToken ct);
    Task Save(HealthState state, CancellationToken ct);
}

public interface ISignalStore
{
    Task<SignalState?> Load(CancellationToken ct);
    Task Save(SignalState state, CancellationToken ct);
}

public interface IManagedNetworkMetadata
{
    ObservationCandidate ReadNetwork();
}

public sealed partial class SiteCollector
{
    // Holds each network operation back while a higher-priority activity
    // is running, checking again every 100 ms.
    private sealed class PriorityTransport(INetworkTransport inner,Func<bool> priority) : INetworkTransport
    {
        /// <summary>
        /// Neighbours is synchronous and never waits on the priority check, so it can run even
        /// while a higher-priority activity is active.
        /// </summary>
        public IReadOnlyList<(IPAddress, string)> Neighbours(NetworkScope scope)
            => inner.Neighbours(scope);

        public async Task<string?> ReverseName(NetworkScope s,IPAddress ip,CancellationToken ct)
        {
            await YieldToPriority(ct);
            return await inner.ReverseName(s,ip,ct);
        }

        /// <summary>
        /// If priority() is already false, this returns without any delay. Cancelling ct makes
        /// Task.Delay throw, so the wrapped operation is never started.
        /// </summary>
        private async Task YieldToPriority(CancellationToken ct)
        {
            while(priority())await Task.Delay(100,ct);
        }

        public async Task<string?> Probe(NetworkScope s,IPAddress ip,int? port,CancellationToken ct)
        {
            await YieldToPriority(ct);
            return await inner.Probe(s,ip,port,ct);
        }

        public async Task<IReadOnlyList<DiscoveryReply>> Discover(NetworkScope s,CancellationToken ct)
        {
            await YieldToPriority(ct);
            return await inner.Discover(s,ct);
        }
    }
}
