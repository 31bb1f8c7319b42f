namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>Replies from the local segment, in the order the protocols answered.</summary>
public static class UdpDiscovery
{
    /// <summary>
    /// The transport's multicast replies plus the Windows network folder's rows in scope; a failed
    /// shell read adds nothing. At most 64 distinct replies.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveryReply>> Collect(NetworkAdapter adapter, NetworkScope scope, string[] candidates, INetworkTransport transport, CancellationToken ct)
    {
        if (!candidates.Contains("network.devices")) return [];
        var replies = (await transport.Discover(scope, ct)).Where(r => scope.Allows(r.Address)).ToList();
        if (candidates.Contains("network.device_names"))
            try { replies.AddRange(WindowsNetworkInventory.Scoped(await Task.Run(WindowsNetworkInventory.Read, ct), scope)); } catch (InvalidOperationException) { }
        return [.. replies.Distinct().Take(64)];
    }
}
