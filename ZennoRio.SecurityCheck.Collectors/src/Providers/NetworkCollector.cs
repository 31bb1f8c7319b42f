using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// The NETWORK module in the CollectorHost child: the same parts as the agent's site discovery,
/// turned into network.configuration, network.devices and network.topology.
/// </summary>
public sealed class NetworkCollector(INetworkTransport transport)
{
    public static readonly string[] Stages = ["DISCOVERY", "NAMES", "TOPOLOGY"];
    public event Action<string>? Progress;

    public async Task<IReadOnlyList<ObservationCandidate>> Collect(NetworkAdapter adapter, NetworkSelection selection, CancellationToken ct)
    {
        var scope = new NetworkScope(adapter, selection);
        var candidates = new[] { "network.devices", "network.device_names", "network.configuration" };
        var completed = new[] { false, false, false };
        using var parts = CancellationTokenSource.CreateLinkedTokenSource(ct); parts.CancelAfter(TimeSpan.FromSeconds(150));
        Progress?.Invoke(Stages[0]);
        var sockets = Task.Run(async () => { try { var observed = await UdpDiscovery.Collect(adapter, scope, candidates, transport, parts.Token); completed[0] = true; return observed; } catch { return []; } }, CancellationToken.None);
        var names = Task.Run(async () =>
        {
            try { using var inventory = new DnsSdInventory(); var observation = await inventory.Collect(transport, candidates, parts.Token, scope); completed[1] = observation.Completed; return observation.Devices; }
            catch { return (IReadOnlyList<DnsSdDevice>)[]; }
        }, CancellationToken.None);
        var config = Task.Run(async () =>
        {
            try { var observation = await WindowsConfiguration.Collect(adapter, transport, parts.Token); completed[2] = observation.Completed; return observation; }
            catch { return new WindowsConfigurationObservation([], false); }
        }, CancellationToken.None);
        await Task.WhenAll(sockets, names, config).WaitAsync(ct);
        Progress?.Invoke(Stages[1]);
        var summary = NetworkProbeSuite.Complete(await sockets, transport, adapter, scope, candidates, completed);
        NetworkProbeSuite.EnrichNames(summary, await names, scope);
        var configuration = (await config).Value.FirstOrDefault(c => c.Key == "network.configuration") ?? ObservationCandidate.Unknown("network.configuration", SafeReason.COLLECTION_ERROR);
        if (configuration.Value is JsonObject value && summary["limitedScope"] is not null)
            configuration = configuration with { Value = new JsonObject(value.Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))) { ["discovery"] = new JsonObject { ["limitedScope"] = true } } };
        Progress?.Invoke(Stages[2]);
        var devices = new JsonArray([.. summary["devices"]!.AsArray().Select(d =>
        {
            var device = d!.DeepClone().AsObject();
            if (device.Remove("evidence", out var evidence)) device["evidenceSources"] = evidence;
            return (JsonNode)device;
        })]);
        var topology = new JsonObject { ["interfaces"] = new JsonArray(new JsonObject { ["role"] = "selected", ["type"] = adapter.Type, ["gateway"] = adapter.Gateway is "" ? null : adapter.Gateway }) };
        return [configuration, new ObservationCandidate("network.devices", devices), new ObservationCandidate("network.topology", topology)];
    }
}
