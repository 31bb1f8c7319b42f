using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>The network operations a discovery may use; every one is bound to a scope.</summary>
public interface INetworkTransport
{
    IReadOnlyList<(IPAddress, string)> Neighbours(NetworkScope scope);
    Task<string?> ReverseName(NetworkScope scope, IPAddress ip, CancellationToken ct);
    Task<string?> Probe(NetworkScope scope, IPAddress ip, int? port, CancellationToken ct);
    Task<IReadOnlyList<DiscoveryReply>> Discover(NetworkScope scope, CancellationToken ct);
}

/// <summary>
/// Windows transport: ARP table, PTR lookup, TCP connect or ping, SSDP and WS-Discovery from the
/// scope's own address. Only allowed addresses are touched; a routed scope gets no ARP or multicast.
/// </summary>
public sealed class NetworkTransport : INetworkTransport
{
    private static readonly IPEndPoint Ssdp = new(IPAddress.Parse("239.255.255.250"), 1900), WsDiscovery = new(IPAddress.Parse("239.255.255.250"), 3702);

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPNETROW { public uint Index, PhysAddrLen; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] PhysAddr; public uint Addr, Type; }
    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpNetTable(IntPtr table, ref uint size, bool order);

    /// <summary>
    /// Throws BLOCKED_SCOPE unless the scope allows the target, and ROUTE_NOT_AUTHORIZED unless the
    /// best route leaves through the scope's interface (on-link unless the scope is routed).
    /// </summary>
    public static void Validate(NetworkScope scope, IPAddress target)
    {
        if (!scope.Allows(target)) throw new UnauthorizedAccessException("BLOCKED_SCOPE");
        var route = NetworkRouteProbe.Observe(scope.LocalAddress, target);
        if (route.InterfaceIndex != scope.InterfaceIndex || !IPAddress.TryParse(route.NextHop, out var hop)) throw new UnauthorizedAccessException("ROUTE_NOT_AUTHORIZED");
        var onLink = hop.Equals(IPAddress.Any) || hop.Equals(target) || hop.Equals(scope.LocalAddress);
        if (scope.IsRouted ? onLink || !scope.OnAdapterLink(hop) : !onLink) throw new UnauthorizedAccessException("ROUTE_NOT_AUTHORIZED");
    }

    public IReadOnlyList<(IPAddress, string)> Neighbours(NetworkScope scope)
    {
        if (scope.IsRouted) return [];
        uint size = 0; GetIpNetTable(IntPtr.Zero, ref size, true);
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetIpNetTable(buffer, ref size, true) != 0) return [];
            var count = Marshal.ReadInt32(buffer); var rowSize = Marshal.SizeOf<MIB_IPNETROW>(); var result = new List<(IPAddress, string)>();
            for (var i = 0; i < count && result.Count < 256; i++)
            {
                var row = Marshal.PtrToStructure<MIB_IPNETROW>(buffer + 4 + i * rowSize);
                var address = new IPAddress(row.Addr);
                // Dynamic (3) and static (4) entries with a six-byte hardware address only.
                if (row.Index != scope.InterfaceIndex || row.Type is not (3 or 4) || row.PhysAddrLen != 6 || !scope.Allows(address)) continue;
                result.Add((address, string.Join(':', row.PhysAddr.Take(6).Select(b => b.ToString("x2")))));
            }
            return result;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public async Task<string?> ReverseName(NetworkScope scope, IPAddress ip, CancellationToken ct)
    {
        Validate(scope, ip);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct); limit.CancelAfter(2000);
        try
        {
            var name = (await Dns.GetHostEntryAsync(ip.ToString(), AddressFamily.InterNetwork, limit.Token)).HostName.TrimEnd('.');
            return name.Length is > 0 and <= 253 && !IPAddress.TryParse(name, out _) && Regex.IsMatch(name, "^[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?$") ? name : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    public async Task<string?> Probe(NetworkScope scope, IPAddress ip, int? port, CancellationToken ct)
    {
        Validate(scope, ip);
        if (port is null)
        {
            using var ping = new Ping();
            try { return (await ping.SendPingAsync(ip, TimeSpan.FromSeconds(1), cancellationToken: ct)).Status == IPStatus.Success ? "REACHABLE" : null; }
            catch (PingException) { return null; }
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct); limit.CancelAfter(1500);
        using var socket = Bound(SocketType.Stream, ProtocolType.Tcp, scope);
        try { await socket.ConnectAsync(new IPEndPoint(ip, port.Value), limit.Token); return "OPEN"; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    public async Task<IReadOnlyList<DiscoveryReply>> Discover(NetworkScope scope, CancellationToken ct)
    {
        if (scope.IsRouted) return [];
        using var socket = Bound(SocketType.Dgram, ProtocolType.Udp, scope);
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, scope.LocalAddress.GetAddressBytes());
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        await socket.SendToAsync(Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: ssdp:all\r\n\r\n"), Ssdp, ct);
        await socket.SendToAsync(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:wsd=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"><soap:Header><wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To><wsa:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</wsa:Action><wsa:MessageID>urn:uuid:" + Guid.NewGuid() + "</wsa:MessageID></soap:Header><soap:Body><wsd:Probe/></soap:Body></soap:Envelope>"), WsDiscovery, ct);
        var replies = new List<DiscoveryReply>(); var buffer = new byte[8192];
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct); window.CancelAfter(3000);
        try
        {
            while (replies.Count < 256)
            {
                var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), window.Token);
                if (received.RemoteEndPoint is not IPEndPoint from || !scope.Allows(from.Address)) continue;
                var text = Encoding.UTF8.GetString(buffer, 0, received.ReceivedBytes);
                var ssdp = from.Port == 1900;
                var kind = Regex.IsMatch(text, "Print", RegexOptions.IgnoreCase) ? "PRINTER" : Regex.IsMatch(text, "Scan", RegexOptions.IgnoreCase) ? "SCANNER"
                    : Regex.IsMatch(text, "InternetGatewayDevice|WANDevice") ? "ROUTER" : Regex.IsMatch(text, "MediaRenderer|MediaServer") ? "MEDIA" : null;
                var source = ssdp ? "SSDP" : "WS_DISCOVERY";
                var server = ssdp ? Regex.Match(text, @"^SERVER:[ \t]*([^\r\n]{1,120})", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim() : "";
                replies.Add(new(from.Address, source, kind is null ? [] : [new DeviceHint(kind, source)], null, true, null, Regex.IsMatch(server, @"^[\x20-\x7E]+$") ? server : null));
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return [.. replies.Distinct().Take(64)];
    }

    private static Socket Bound(SocketType type, ProtocolType protocol, NetworkScope scope)
    {
        var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        try
        {
            socket.Bind(new IPEndPoint(scope.LocalAddress, 0));
            socket.SetSocketOption(SocketOptionLevel.IP, Integrations.TcpAvailabilityInventory.UnicastInterface, IPAddress.HostToNetworkOrder(scope.InterfaceIndex));
            return socket;
        }
        catch { socket.Dispose(); throw; }
    }
}
