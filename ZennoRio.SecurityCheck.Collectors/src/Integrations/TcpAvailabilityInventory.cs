/*
 * Probes whether a TCP port on a private IPv4 address accepts a connection through one named local
 * adapter, and turns the result into a fixed-shape JSON record. Read resolves the adapter, checks
 * it against the permit and hands Collect a route check and a connect delegate. Collect checks the
 * permit before and after connecting and maps socket errors to availability values. Parse accepts
 * only a record whose keys and values match what Collect writes for the same tool, so the two must
 * change together.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;
namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class TcpAvailabilityInventory
{
    /// <summary>
    /// Set in Connect to the adapter's interface index, which must be passed in network byte order.
    /// </summary>
    internal const SocketOptionName UnicastInterface = (SocketOptionName)31;
    public static bool ValidConfiguration(IntegrationTool t)
        => t.Provider == "TCP_AVAILABILITY" && t.NetworkApproved &&
            t.ServicePort is >= 1 and <= 65535 && t.Executable == "" && t.Sha256 == "" && t.Password is null && t.Repository is null && t.ConfigurationFile is null && t.DiskNumber is null && t.SnmpProfile is null && t.SnmpIndex is null && t.UpsName is null &&
            t.NetworkAddress is { Length: > 0 and <= 15 } && IPAddress.TryParse(t.NetworkAddress, out var p) && p.ToString() == t.NetworkAddress && NetworkScope.Private(p) &&
            t.NetworkInterfaceId is { Length: > 0 and <= 80 } && t.NetworkInterfaceId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '{' or '}');
    public static async Task<ToolReadResult> Read(IntegrationTool t, CancellationToken ct, IntegrationNetworkPermit? permit = null)
    {
        if (!t.Valid()) return new(null, null, "CONFIG_INVALID");
        if (permit?.Matches(t, DateTimeOffset.UtcNow) != true) return new(null, null, "BLOCKED_SCOPE");
        try
        {
            // SingleOrDefault throws if two adapters share the id, and that case, like a missing
            // adapter, reaches the last catch as NETWORK_UNAVAILABLE.
            var adapter = NetworkMetadata.Adapters().SingleOrDefault(a => a.Id == t.NetworkInterfaceId) ?? throw new InvalidDataException("NETWORK_UNAVAILABLE");
            // The permit is bound to an adapter address and prefix, so a change in the adapter's
            // addressing since the permit was issued blocks the probe.
            if (adapter.Address != permit.LocalAddress || adapter.PrefixLength != permit.PrefixLength) throw new UnauthorizedAccessException("BLOCKED_SCOPE");
            var scope = new NetworkScope(adapter, new(adapter.Id, adapter.Address, adapter.PrefixLength, true));
            var target = IPAddress.Parse(t.NetworkAddress!);
            return await Collect(t, permit, () => NetworkTransport.Validate(scope, target), tk => Connect(target, t.ServicePort!.Value, scope.LocalAddress, scope.InterfaceIndex, tk), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException) { return new(null, null, "BLOCKED_SCOPE"); }
        catch { return new(null, null, "NETWORK_UNAVAILABLE"); }
    }
    public static async Task Connect(IPAddress address, int port, IPAddress localAddress, int? interfaceIndex, CancellationToken ct)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Binding to port 0 lets the system pick the local port but fixes the source address to
        // the adapter's.
        socket.Bind(new IPEndPoint(localAddress, 0));
        if (interfaceIndex is { } index) socket.SetSocketOption(SocketOptionLevel.IP, UnicastInterface, IPAddress.HostToNetworkOrder(index));
        await socket.ConnectAsync(new IPEndPoint(address, port), ct);
    }
    public static async Task<ToolReadResult> Collect(IntegrationTool t, IntegrationNetworkPermit permit, Action demandRoute, Func<CancellationToken, Task> connect, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); if (!t.Valid()) return new(null, null, "CONFIG_INVALID"); if (permit?.Matches(t, DateTimeOffset.UtcNow) != true) return new(null, null, "BLOCKED_SCOPE");
        string availability = "AVAILABLE", reason = null; var diagnostic = Stopwatch.StartNew();
        // The 2000 ms budget is linked to the caller's token. When only the budget fires,
        // ct.ThrowIfCancellationRequested in the first catch does not throw, and the result
        // becomes TIMED_OUT.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct); budget.CancelAfter(2000);
        // The permit is checked again right before connecting, so a permit that expires after Read
        // still blocks the connect.
        try { demandRoute(); if (!permit.Matches(t, DateTimeOffset.UtcNow)) return new(null, null, "BLOCKED_SCOPE"); await connect(budget.Token); }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); availability = "TIMED_OUT"; reason = "TIMEOUT"; }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.TimedOut or SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable)
        { (availability, reason) = ex.SocketErrorCode == SocketError.ConnectionRefused ? ("REFUSED", "CONNECTION_REFUSED") : ex.SocketErrorCode == SocketError.TimedOut ? ("TIMED_OUT", "TIMEOUT") : ("UNREACHABLE", "NETWORK_UNREACHABLE"); }
        catch (SocketException) { return new(null, null, "NETWORK_UNAVAILABLE"); }
        catch (UnauthorizedAccessException) { return new(null, null, "BLOCKED_SCOPE"); }
        catch { return new(null, null, "NETWORK_UNAVAILABLE"); }
        // Permit and route are checked after the connect too, so a result is reported only if the
        // scope still held when the probe finished.
        if (!permit.Matches(t, DateTimeOffset.UtcNow)) return new(null, null, "BLOCKED_SCOPE");
        try { demandRoute(); }
        catch { return new(null, null, "BLOCKED_SCOPE"); }
        JsonObject result = new()
        { ["kind"] = "NETWORK_SERVICE_AVAILABILITY", ["targetIp"] = t.NetworkAddress, ["interfaceId"] = t.NetworkInterfaceId, ["port"] = t.ServicePort, ["availability"] = availability,
          ["reason"] = reason, ["checkedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["durationMs"] = Math.Min(10000, diagnostic.ElapsedMilliseconds), ["source"] = "windows_socket_connect",
          ["method"] = "TCP_CONNECT_ONLY", ["applicationHealth"] = null, ["status"] = "SUCCESS" };
        return new(0, Encoding.UTF8.GetBytes(result.ToJsonString()), null);
    }
    public static JsonObject Parse(JsonNode value, IntegrationTool t, DateTimeOffset now)
    {
        // With the count check below, the record must hold exactly these twelve keys.
        string[] keys = ["kind", "targetIp", "interfaceId", "port", "availability", "reason", "checkedAt", "durationMs", "source", "method", "applicationHealth", "status"];
        // The address, adapter and port must equal the tool's own, and checkedAt must be no more
        // than 60 seconds before now. The reason must be the one Collect pairs with the
        // availability: REFUSED needs CONNECTION_REFUSED and AVAILABLE needs null.
        if (t.Valid() && value is JsonObject o && o.Count == keys.Length && !o.Any(p => !keys.Contains(p.Key)) && IntegrationProjection.Text(o["kind"], 200) == "NETWORK_SERVICE_AVAILABILITY" &&
            IntegrationProjection.Text(o["targetIp"], 200) == t.NetworkAddress && IntegrationProjection.Text(o["interfaceId"], 200) == t.NetworkInterfaceId &&
            IntegrationProjection.Count(o["port"]) == (long?)t.ServicePort && IntegrationProjection.Text(o["source"], 200) == "windows_socket_connect" &&
            IntegrationProjection.Text(o["method"], 200) == "TCP_CONNECT_ONLY" && IntegrationProjection.Text(o["status"], 200) == "SUCCESS" && o["applicationHealth"] is null &&
            IntegrationProjection.Count(o["durationMs"]) is >= 0 and <= 10000 && IntegrationProjection.Time(o["checkedAt"], now) is { } t0 && t0 >= now.AddSeconds(-60) &&
            IntegrationProjection.Text(o["availability"], 200) is { } availability &&
            (availability is "AVAILABLE" or "REFUSED" or "TIMED_OUT" or "UNREACHABLE") &&
            (o["reason"] is null ? null : IntegrationProjection.Text(o["reason"], 200)) == availability switch
            {
                "AVAILABLE" => null,
                "REFUSED" => "CONNECTION_REFUSED",
                "TIMED_OUT" => "TIMEOUT",
                "UNREACHABLE" => "NETWORK_UNREACHABLE",
                _ => throw new InvalidDataException("RESPONSE_INVALID")
            } &&
            !(availability == "AVAILABLE" && o["reason"] is not null))
            return (JsonObject)o.DeepClone();
        throw new InvalidDataException("RESPONSE_INVALID");
    }
}
