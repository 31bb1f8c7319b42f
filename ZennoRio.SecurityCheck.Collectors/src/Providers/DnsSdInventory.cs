/*
 * Sends one multicast DNS-SD query for a fixed list of service types, parses each response into
 * PTR, SRV and A records, and turns the gathered records into a short device list. Collect opens
 * the socket, sends the query and passes each datagram to Accept until a three-second window ends
 * or 256 responses are taken. Accept adds to the shared record list only when the whole packet
 * parses. Devices then links PTR to SRV to A records through case-folded name keys, drops anything
 * withdrawn by a zero-TTL record, and keeps only names that pass the hostname and friendly-name
 * filters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public sealed record DnsSdDevice(IPAddress Address,string Hostname,string FriendlyName,string Service);
public sealed record DnsSdObservation(IReadOnlyList<DnsSdDevice> Devices,bool Completed);

public sealed class DnsSdInventory : IDisposable
{
    /// <summary>
    /// Standard IPv4 mDNS group and port, used only as the destination of the query.
    /// </summary>
    private static readonly IPEndPoint Mdns=new(IPAddress.Parse("224.0.0.251"),5353);
    private Socket? socket;

    /// <summary>
    /// Records from every accepted packet; they are never cleared, so a zero-TTL record withdraws a
    /// matching live one whichever arrived first.
    /// </summary>
    private readonly List<Record> records=new();
    /// <summary>
    /// Number of response packets accepted; both Accept and the receive loop stop at 256.
    /// </summary>
    private int packets;
    public IReadOnlyList<DnsSdDevice> Devices(NetworkScope scope)=>Devices(scope.Allows);
    private IReadOnlyList<DnsSdDevice> Devices(Func<IPAddress,bool> allows)
    {
        var values=new HashSet<DnsSdDevice>();
        // Only live PTR records that carry a target name start a device.
        foreach(var ptr in records.Where(r=>r.Type==12 && r.Ttl>0 && r.Target!=null))
        {
            var service=string.Join('.',ptr.Labels).ToLowerInvariant();
            // The service must be in the known list, and the target must be exactly one instance
            // label followed by the PTR's own name, e.g. target [Office, …service labels] for that
            // service.
            if(!NetworkDiscoveryProtocols.MdnsServices.Contains(service) || ptr.Target!.Length!=ptr.Labels.Length+1 || !NameKey(ptr.Target.Skip(1)).Equals(ptr.Owner,StringComparison.Ordinal))continue;
            var friendly=ptr.Target![0].Normalize(NormalizationForm.FormC);if(!SafeFriendly(friendly))continue;
            var instance=NameKey(ptr.Target);
            // A zero-TTL PTR for the same service and instance withdraws the instance.
            if(records.Any(r=>r.Type==12 && r.Owner==ptr.Owner && r.Target!=null && NameKey(r.Target)==instance && r.Ttl==0))continue;
            var srv=records.Where(r=>r.Type==33 && r.Owner==instance).ToArray();
            // A single zero-TTL or targetless SRV discards the instance, even if another SRV for
            // it is live.
            if(srv.Length==0 || srv.Any(r=>r.Ttl==0 || r.Target==null))continue;
            // Differing SRV targets leave the host ambiguous, so the instance is skipped.
            var targets=srv.Select(r=>NameKey(r.Target!)).Distinct().ToArray();if(targets.Length!=1)continue;
            var host=string.Join('.',srv[0].Target!);if(!SafeHostname(host))continue;
            foreach(var a in records.Where(r=>r.Type==1 && r.Owner==targets[0] && r.Ttl>0 && r.Address!=null && allows(r.Address!)))
            {
                // A zero-TTL A record for the same host and address withdraws that address.
                if(records.Any(r=>r.Type==1 && r.Owner==a.Owner && Equals(r.Address,a.Address) && r.Ttl==0))continue;
                values.Add(new(a.Address!,host,friendly,service));
            }
        }
        // The set removes identical devices; ordinal sorting by address, service and friendly name
        // keeps the output stable before the cap of 64.
        return values.OrderBy(d=>d.Address.ToString(),StringComparer.Ordinal).ThenBy(d=>d.Service,StringComparer.Ordinal).ThenBy(d=>d.FriendlyName,StringComparer.Ordinal).Take(64).ToArray();
    }
    /// <summary>
    /// Takes the PTR, SRV and A records of one mDNS response. A malformed packet adds nothing, and
    /// at most 256 packets are taken.
    /// </summary>
    public bool Accept(byte[] packet)
    {
        // Checked before parsing, so after 256 accepted packets every call returns false without
        // reading the data.
        if(packets>=256)return false;
        var found=new List<Record>();
        try
        {
            // Only responses with the QR bit set are taken; queries return false and do not count
            // toward the limit.
            if((ReadUInt16(packet,2)&0x8000)==0)return false;
            // Answer, authority and additional counts are summed, so records from all three
            // sections are kept.
            int offset=12,questions=ReadUInt16(packet,4),answers=ReadUInt16(packet,6)+ReadUInt16(packet,8)+ReadUInt16(packet,10);
            // Each question is a name followed by 2-byte type and 2-byte class.
            for(var i=0;i<questions;i++){ReadName(packet,ref offset);offset+=4;}
            for(var i=0;i<answers;i++)
            {
                // After the name come type, class, TTL and data length, 10 bytes in all.
                var labels=ReadName(packet,ref offset);int type=ReadUInt16(packet,offset);uint ttl=ReadUInt32(packet,offset+4);int length=ReadUInt16(packet,offset+8);offset+=10;
                if(offset+length>packet.Length)throw new InvalidDataException();
                int data=offset;string[]? target=null;IPAddress? address=null;
                // PTR data is a name; SRV data has 6 bytes of priority, weight and port before the
                // target name; A data must be 4 bytes; other types are stepped over.
                if(type==12)target=ReadName(packet,ref data);
                else if(type==33){data+=6;target=ReadName(packet,ref data);}
                else if(type==1){if(length!=4)throw new InvalidDataException();address=new IPAddress(packet.AsSpan(offset,4));}
                else{offset+=length;continue;}
                // Records go to found first, so a later failure in the packet discards all of
                // them.
                found.Add(new(NameKey(labels),labels,type,ttl,target,address));offset+=length;
            }
        }
        catch(Exception error) when (error is InvalidDataException or ArgumentException){return false;}
        // Strict UTF-8 decoding throws a DecoderFallbackException, which is an ArgumentException,
        // so both caught types mean a malformed packet.
        packets++;records.AddRange(found);return true;
    }
    /// <summary>
    /// Asks for the DNS-SD services over mDNS from its own socket and reads the replies for a
    /// bounded time; devices are those the scope allows, or private ones without a scope.
    /// </summary>
    public async Task<DnsSdObservation> Collect(INetworkTransport transport,string[] candidates,CancellationToken ct,NetworkScope? scope=null)
    {
        // Without the device-name candidate no socket is opened, and an empty completed result is
        // returned.
        if(!candidates.Contains("network.device_names"))return new([],true);
        socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
        // Port 0 gives an ephemeral local port, on which the replies are read.
        socket.Bind(new IPEndPoint(scope?.LocalAddress??IPAddress.Any,0));
        if(scope is not null)socket.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastInterface,scope.LocalAddress.GetAddressBytes());
        // A TTL of 1 keeps the multicast query on the local link.
        socket.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,1);
        // Header with ID and flags zero; the question count is written to the low byte only, so
        // the service list must stay under 256 entries.
        var query=new List<byte>{0,0,0,0,0,(byte)NetworkDiscoveryProtocols.MdnsServices.Count,0,0,0,0,0,0};
        // Each service is written as length-prefixed ASCII labels, then the root byte, QTYPE 12
        // (PTR) and QCLASS 1 (IN).
        foreach(var service in NetworkDiscoveryProtocols.MdnsServices){foreach(var label in service.Split('.')){query.Add((byte)label.Length);query.AddRange(Encoding.ASCII.GetBytes(label));}query.AddRange(new byte[]{0,0,12,0,1});}
        await socket.SendToAsync(query.ToArray(),Mdns,ct);
        var completed=true;var buffer=new byte[9000];
        using(var window=CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The linked source ends the receive loop after 3000 ms, or earlier if the caller
            // cancels.
            window.CancelAfter(3000);
            // The range slice copies the datagram, so the buffer can be reused by the next
            // receive.
            try{while(packets<256){var received=await socket.ReceiveFromAsync(buffer,SocketFlags.None,new IPEndPoint(IPAddress.Any,0),window.Token);Accept(buffer[..received.ReceivedBytes]);}}
            catch(OperationCanceledException){completed=!ct.IsCancellationRequested;}
        }
        // completed is false only when the caller's token ended the wait; reaching 256 packets or
        // the timeout leaves it true.
        return new(scope is null?Devices(NetworkScope.Private):Devices(scope),completed);
    }
    public void Dispose(){socket?.Dispose();socket=null;}
    /// <summary>
    /// Accepts 7 to 120 characters ending in .local, with letter-digit-hyphen labels not starting
    /// or ending in a hyphen, e.g. printer-1.local passes and .local fails.
    /// </summary>
    public static bool SafeHostname(string value)=>value.Length>6 && value.Length<=120 && value.EndsWith(".local",StringComparison.OrdinalIgnoreCase) && value.Split('.').All(l=>l.Length is >0 and <=63 && Regex.IsMatch(l,"^[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?$")) && !Unsafe(value);
    /// <summary>
    /// Allows 1 to 63 letters, digits, spaces, dots, underscores, parentheses and hyphens, e.g.
    /// Living Room TV passes and an apostrophe fails.
    /// </summary>
    public static bool SafeFriendly(string value)=>value.Length is >0 and <=63 && !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value,@"^[\p{L}\p{N} ._()\-]+$") && !Unsafe(value) && !value.Any(c=>char.GetUnicodeCategory(c) is UnicodeCategory.Control or UnicodeCategory.Format);
    /// <summary>
    /// Case-insensitive substring match, so any name merely containing one of these words is
    /// rejected.
    /// </summary>
    private static bool Unsafe(string value)=>Regex.IsMatch(value,"password|secret|token|cookie|authorization|canary",RegexOptions.IgnoreCase);
    /// <summary>
    /// Lowercases only ASCII A-Z, then hex-encodes each label, e.g. [Printer, local] gives
    /// 7072696E746572/6C6F63616C, making matches case-insensitive and free of separator clashes.
    /// </summary>
    private static string NameKey(IEnumerable<string> labels)=>string.Join('/',labels.Select(l=>Convert.ToHexString(Encoding.UTF8.GetBytes(new string(l.Select(c=>c>='A'&&c<='Z'?(char)(c+32):c).ToArray())))));
    /// <summary>
    /// Readers throw InvalidDataException when out of bounds. ReadName follows only backward
    /// compression pointers, stops after 128 steps or a revisited position, sets offset just past
    /// the first pointer or the terminator, and rejects labels over 63 bytes, names over 254 bytes,
    /// invalid UTF-8 and control or format characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new(false,true);private static int ReadUInt16(byte[]data,int offset){if(offset<0||offset+2>data.Length)throw new InvalidDataException();return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset,2));}private static uint ReadUInt32(byte[]data,int offset){if(offset<0||offset+4>data.Length)throw new InvalidDataException();return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset,4));}private static string[] ReadName(byte[]data,ref int offset){int pos=offset,total=0,count=0;var jumped=false;var seen=new HashSet<int>();var labels=new List<string>();while(true){if(pos<0||pos>=data.Length||!seen.Add(pos)||++count>128)throw new InvalidDataException();var len=data[pos++];if(len==0){if(!jumped)offset=pos;return labels.ToArray();}if((len&0xC0)==0xC0){if(pos>=data.Length)throw new InvalidDataException();var pointer=((len&0x3f)<<8)|data[pos++];if(pointer>=pos-2)throw new InvalidDataException();if(!jumped){offset=pos;jumped=true;}pos=pointer;continue;}if(len>63 || pos+len>data.Length || (total+=len+1)>254)throw new InvalidDataException();var l=Utf8.GetString(data,pos,len);if(l.Any(ch=>char.IsControl(ch)||char.GetUnicodeCategory(ch)==UnicodeCategory.Format))throw new InvalidDataException();labels.Add(l);pos+=len;}}
    private sealed record Record(string Owner,string[] Labels,int Type,uint Ttl,string[]?Target,IPAddress?Address);
}
