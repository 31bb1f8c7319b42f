/*
 * Reads a fixed set of SNMP values from one IPv4 target through a chosen local adapter, turning
 * each value into a JSON observation and later re-checking that JSON into a summary object. Read
 * checks the tool and permit, runs SNMPv3 engine discovery on one shared socket when needed, then
 * passes per-field queries to Collect, or to the topology walker, under an overall eight-second
 * budget. Definition is the single lookup of allowed fields, and Observation, Query and Decode all
 * compare their Field against it, so field lists and Definition must stay in step. Parse expects
 * exactly the array Collect builds: one seven-property object per selected field, in the same
 * order.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class SnmpInventory
{
    /// <summary>
    /// Type picks the decoding branch in Observation and the checking branch in Parse. Minimum and
    /// Maximum bound integer and gauge values, and for OCTETS they bound the byte length. TextBytes
    /// caps the raw TEXT bytes. Because this is a record, equality is by value, so a Field with a
    /// known OID but different bounds fails the Definition comparisons.
    /// </summary>
    public sealed record Field(string Key, string Oid, string Type, long Minimum = 0, long Maximum = int.MaxValue, int TextBytes = 200);
    /// <summary>
    /// Used for a null or "SYSTEM" profile and as Collect's default list. When no bounds are given
    /// they default to 0..int.MaxValue, so a negative interfaceCount is rejected rather than
    /// stored.
    /// </summary>
    public static readonly IReadOnlyList<Field> Fields =
    [
        new("description","1.3.6.1.2.1.1.1.0","TEXT"),new("objectId","1.3.6.1.2.1.1.2.0","OID"),
        new("uptimeTicks","1.3.6.1.2.1.1.3.0","TICKS",0,uint.MaxValue),new("name","1.3.6.1.2.1.1.5.0","TEXT"),
        new("services","1.3.6.1.2.1.1.7.0","INTEGER",0,127),new("interfaceCount","1.3.6.1.2.1.2.1.0","INTEGER"),
        new("ipForwarding","1.3.6.1.2.1.4.1.0","INTEGER",1,2)
    ];
    /// <summary>
    /// upsEstimatedMinutesRemaining has a minimum of 1, so a reported 0 falls out of range and
    /// Observation treats it as RESPONSE_INVALID, not as a value.
    /// </summary>
    public static readonly IReadOnlyList<Field> UpsFields =
    [
        new("upsManufacturer","1.3.6.1.2.1.33.1.1.1.0","TEXT",TextBytes:31),
        new("upsModel","1.3.6.1.2.1.33.1.1.2.0","TEXT",TextBytes:63),
        new("upsFirmware","1.3.6.1.2.1.33.1.1.3.0","TEXT",TextBytes:63),
        new("upsBatteryStatus","1.3.6.1.2.1.33.1.2.1.0","INTEGER",1,4),
        new("upsSecondsOnBattery","1.3.6.1.2.1.33.1.2.2.0","INTEGER"),
        new("upsEstimatedMinutesRemaining","1.3.6.1.2.1.33.1.2.3.0","INTEGER",1),
        new("upsChargePercent","1.3.6.1.2.1.33.1.2.4.0","INTEGER",0,100),
        new("upsBatteryVoltageTenths","1.3.6.1.2.1.33.1.2.5.0","INTEGER"),
        new("upsBatteryTemperatureC","1.3.6.1.2.1.33.1.2.7.0","SIGNED_INTEGER",-50,200),
        new("upsOutputSource","1.3.6.1.2.1.33.1.4.1.0","INTEGER",1,7)];
    /// <summary>
    /// SIGNED_INTEGER is decoded exactly like INTEGER. Only the -50..200 range lets these
    /// temperature fields go negative.
    /// </summary>
    public static readonly IReadOnlyList<Field> SynologyFields =
    [
        new("synologySystemStatus","1.3.6.1.4.1.6574.1.1.0","INTEGER",1,2),
        new("synologyTemperatureC","1.3.6.1.4.1.6574.1.2.0","SIGNED_INTEGER",-50,200),
        new("synologyPowerStatus","1.3.6.1.4.1.6574.1.3.0","INTEGER",1,2),
        new("synologySystemFanStatus","1.3.6.1.4.1.6574.1.4.1.0","INTEGER",1,2),
        new("synologyCpuFanStatus","1.3.6.1.4.1.6574.1.4.2.0","INTEGER",1,2),
        new("synologyModel","1.3.6.1.4.1.6574.1.5.1.0","TEXT",TextBytes:100),
        new("synologySerial","1.3.6.1.4.1.6574.1.5.2.0","TEXT",TextBytes:100),
        new("synologyVersion","1.3.6.1.4.1.6574.1.5.3.0","TEXT",TextBytes:100),
        new("synologyUpgradeAvailable","1.3.6.1.4.1.6574.1.5.4.0","INTEGER",1,5),
        new("synologyController","1.3.6.1.4.1.6574.1.6.0","INTEGER",0,1),
        new("synologyCpuPercent","1.3.6.1.4.1.6574.1.7.1.0","INTEGER",0,100),
        new("synologyMemoryPercent","1.3.6.1.4.1.6574.1.7.2.0","INTEGER",0,100),
        new("synologyThermalStatus","1.3.6.1.4.1.6574.1.8.0","INTEGER",1,2)
    ];
    /// <summary>
    /// GAUGE32 fields need Gauge32 data within their bounds. The single COUNTER64 field is emitted
    /// as a decimal string rather than a JSON number.
    /// </summary>
    public static readonly IReadOnlyList<Field> FortigateFields =
    [
        new("fortigateFirmware","1.3.6.1.4.1.12356.101.4.1.1.0","TEXT",TextBytes:128),
        new("fortigateSerial","1.3.6.1.4.1.12356.100.1.1.1.0","TEXT"),
        new("fortigateCpuPercent","1.3.6.1.4.1.12356.101.4.1.3.0","GAUGE32",0,100),
        new("fortigateMemoryPercent","1.3.6.1.4.1.12356.101.4.1.4.0","GAUGE32",0,100),
        new("fortigateMemoryKB","1.3.6.1.4.1.12356.101.4.1.5.0","GAUGE32",0,uint.MaxValue),
        new("fortigateDiskUsedMB","1.3.6.1.4.1.12356.101.4.1.6.0","GAUGE32",0,uint.MaxValue),
        new("fortigateDiskTotalMB","1.3.6.1.4.1.12356.101.4.1.7.0","GAUGE32",0,uint.MaxValue),
        new("fortigateActiveSessions","1.3.6.1.4.1.12356.101.4.1.8.0","GAUGE32",0,uint.MaxValue),
        new("fortigateLowMemoryPercent","1.3.6.1.4.1.12356.101.4.1.9.0","GAUGE32",0,100),
        new("fortigateManagementUptimeTicks","1.3.6.1.4.1.12356.101.4.1.20.0","COUNTER64"),
        new("fortigateAvSignatureVersion","1.3.6.1.4.1.12356.101.4.2.1.0","TEXT",TextBytes:128),
        new("fortigateIpsSignatureVersion","1.3.6.1.4.1.12356.101.4.2.2.0","TEXT",TextBytes:128)
    ];
    /// <summary>
    /// Builds the disk-table fields for one row by appending the index to each column OID, so index
    /// 5 produces OIDs ending in ".5".
    /// </summary>
    public static IReadOnlyList<Field> SynologyDiskFields(int? index)
    {
        // The pattern reads as (not >=0) or >1023, so null, negatives and values above 1023 all
        // throw. Only 0..1023 gets through.
        if (index is not >=0 or >1023) throw new InvalidDataException("CONFIG_INVALID");
        return Array.AsReadOnly([
            new Field("synologyDiskModel","1.3.6.1.4.1.6574.2.1.1.3."+index,"TEXT",TextBytes:100),
            new Field("synologyDiskType","1.3.6.1.4.1.6574.2.1.1.4."+index,"TEXT",TextBytes:100),
            new Field("synologyDiskDeployment","1.3.6.1.4.1.6574.2.1.1.5."+index,"INTEGER",1,6),
            new Field("synologyDiskTemperatureC","1.3.6.1.4.1.6574.2.1.1.6."+index,"SIGNED_INTEGER",-50,200),
            new Field("synologyDiskBadSectors","1.3.6.1.4.1.6574.2.1.1.9."+index,"INTEGER"),
            new Field("synologyDiskName","1.3.6.1.4.1.6574.2.1.1.12."+index,"TEXT",TextBytes:100),
            new Field("synologyDiskHealth","1.3.6.1.4.1.6574.2.1.1.13."+index,"INTEGER",1,4)]);
    }
    /// <summary>
    /// Same shape and index rule as the disk builder. The byte counts use COUNTER64, so they stay
    /// exact strings even above the range of long.
    /// </summary>
    public static IReadOnlyList<Field> SynologyRaidFields(int? index)
    {
        if (index is not >=0 or >1023) throw new InvalidDataException("CONFIG_INVALID");
        return Array.AsReadOnly([
            new Field("synologyRaidName","1.3.6.1.4.1.6574.3.1.1.2."+index,"TEXT",TextBytes:100),
            new Field("synologyRaidStatus","1.3.6.1.4.1.6574.3.1.1.3."+index,"INTEGER",1,21),
            new Field("synologyRaidFreeBytes","1.3.6.1.4.1.6574.3.1.1.4."+index,"COUNTER64"),
            new Field("synologyRaidTotalBytes","1.3.6.1.4.1.6574.3.1.1.5."+index,"COUNTER64"),
            new Field("synologyRaidHotSpareCount","1.3.6.1.4.1.6574.3.1.1.6."+index,"INTEGER"),
            new Field("synologyRaidSummary","1.3.6.1.4.1.6574.3.1.1.7."+index,"INTEGER",0,10)]);
    }
    /// <summary>
    /// Order matters. Printer and neighbor profiles take a row and forbid an index. Any other
    /// profile with a row throws. The three indexed profiles pass the index to builders that
    /// validate it. Every remaining profile needs a null index. For example, ("SYNOLOGY_DISK", 3,
    /// null) returns the row-3 disk fields, while ("SYSTEM", 0, null) throws. Unknown profiles
    /// reach the final throw.
    /// </summary>
    public static IReadOnlyList<Field> SelectedFields(string? profile,int? index=null,string? row=null)=>PrinterInventory.IsProfile(profile)?
        index is null?PrinterInventory.Fields(profile!,row):throw new InvalidDataException("CONFIG_INVALID"):
        profile is "LLDP_NEIGHBOR" or "CDP_NEIGHBOR"?
        index is null?TopologyInventory.Fields(profile!,row):throw new InvalidDataException("CONFIG_INVALID"):
        row is not null?throw new InvalidDataException("CONFIG_INVALID"):
        profile=="QNAP_VOLUME"?QnapInventory.VolumeFields(index):
        profile=="SYNOLOGY_RAID"?SynologyRaidFields(index):
        profile=="SYNOLOGY_DISK"?SynologyDiskFields(index):
        index is not null?throw new InvalidDataException("CONFIG_INVALID"):
        profile is null or "SYSTEM"?Fields:
        profile=="UPS_RFC1628"?UpsFields:
        profile=="SYNOLOGY_SYSTEM"?SynologyFields:
        profile=="FORTIGATE_SYSTEM"?FortigateFields:
        profile=="QNAP_SYSTEM_EX"?QnapInventory.SystemFields:
        throw new InvalidDataException("CONFIG_INVALID");
    /// <summary>
    /// Discovery profiles must have no row, and printer profiles use their own rule. Everything
    /// else, including null and the scalar profiles, is decided by TopologyInventory.ValidRow.
    /// </summary>
    public static bool ValidRow(string? profile,string? row)=>
        TopologyDiscovery.IsProfile(profile)?row is null:
        PrinterInventory.IsProfile(profile)?PrinterInventory.ValidRow(profile!,row):
        TopologyInventory.ValidRow(profile,row);
    public static bool ValidConfiguration(IntegrationTool t)=>
        t.Provider=="SNMP" && t.NetworkApproved && t.Executable=="" && t.Sha256=="" && t.Repository is null && t.ConfigurationFile is null && t.DiskNumber is null && t.UpsName is null
        && t.SnmpProfile is null or "SYSTEM" or "UPS_RFC1628" or "QNAP_VOLUME" or "SYNOLOGY_SYSTEM" or "FORTIGATE_SYSTEM" or "QNAP_SYSTEM_EX" or "SYNOLOGY_DISK" or "SYNOLOGY_RAID" or "LLDP_NEIGHBOR" or "PRINTER_GENERAL" or "PRINTER_SUPPLY" or "CDP_NEIGHBOR" or "LLDP_NEIGHBORS" or "CDP_NEIGHBORS"
        && ValidRow(t.SnmpProfile,t.SnmpRow)
        && ((t.SnmpProfile is "SYNOLOGY_DISK" or "SYNOLOGY_RAID" ? t.SnmpIndex is >=0 and <=1023 : t.SnmpProfile=="QNAP_VOLUME" ? t.SnmpIndex is >=1 and <=1023 : t.SnmpIndex is null))
        && SnmpV3Inventory.ValidCredentials(t)
        && t.NetworkAddress is { Length: >0 and <=15 } && IPAddress.TryParse(t.NetworkAddress,out var target) && target.ToString()==t.NetworkAddress && NetworkScope.Private(target)
        && t.NetworkInterfaceId is { Length: >0 and <=80 } && t.NetworkInterfaceId.All(c=>char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '{' or '}');
    /// <summary>
    /// Scalar lists are searched first, and SingleOrDefault would throw if an OID appeared in two
    /// of them. Indexed OIDs must use a known column and an index with no leading zeros. For
    /// example, "…6574.2.1.1.6.12" gives index 12 and returns the field equal to row 12's
    /// temperature definition. An index such as 2048 matches the regex but fails the 1023 check and
    /// falls through to the other inventories.
    /// </summary>
    public static Field Definition(string oid)=>(Fields.Concat(UpsFields).Concat(SynologyFields).Concat(FortigateFields).SingleOrDefault(f=>f.Oid==oid) is { } scalar)?scalar:
        System.Text.RegularExpressions.Regex.Match(oid,@"\A1\.3\.6\.1\.4\.1\.6574\.2\.1\.1\.(?:3|4|5|6|9|12|13)\.(0|[1-9][0-9]{0,3})\z") is { Success:true } diskMatch && int.TryParse(diskMatch.Groups[1].Value,out var diskIndex) && diskIndex<=1023?
        SynologyDiskFields(diskIndex).Single(f=>f.Oid==oid):
        System.Text.RegularExpressions.Regex.Match(oid,@"\A1\.3\.6\.1\.4\.1\.6574\.3\.1\.1\.(?:2|3|4|5|6|7)\.(0|[1-9][0-9]{0,3})\z") is { Success:true } raidMatch && int.TryParse(raidMatch.Groups[1].Value,out var raidIndex) && raidIndex<=1023?
        SynologyRaidFields(raidIndex).Single(f=>f.Oid==oid):
        PrinterInventory.Definition(oid) ?? TopologyInventory.Definition(oid) ?? QnapInventory.Definition(oid) ?? throw new InvalidDataException("CONFIG_INVALID");
    /// <summary>
    /// The status starts as FAILED when an error code is passed and UNSUPPORTED otherwise. It
    /// becomes SUCCESS only once a value has been decoded.
    /// </summary>
    public static JsonObject Observation(Field f,ISnmpData? value,string? error=null)
    {
        // Rejects any Field that is not equal to its canonical definition, so callers cannot widen
        // bounds or change a type.
        if(f!=Definition(f.Oid)) throw new InvalidDataException("CONFIG_INVALID");
        JsonNode? v=null;
        var status=error is null?"UNSUPPORTED":"FAILED";
        // Treats the three SNMP exception values as "absent", so an agent lacking the OID yields
        // UNSUPPORTED rather than an error.
        if(value is NoSuchObject or NoSuchInstance or EndOfMibView) value=null;
        if(value is not null)
        {
            // Each branch needs both the declared type and the matching SNMP data type. A
            // mismatch, or a value outside Minimum..Maximum, falls through to the final throw.
            if(f.Type=="TEXT" && value is OctetString t)
            { var bytes=t.GetRaw(); if(bytes.Length>f.TextBytes) throw new InvalidDataException("RESPONSE_LIMIT");
              // The strict decoder throws on malformed UTF-8, and Collect turns that into a
              // RESPONSE_INVALID row. Text that projects to null but is only whitespace leaves v
              // null, so the row stays UNSUPPORTED.
              var s=new UTF8Encoding(false,true).GetString(bytes); v=IntegrationProjection.Text(JsonValue.Create(s),200); if(v is null && s.Trim().Length>0) throw new InvalidDataException("RESPONSE_INVALID"); }
            else if(f.Type=="OCTETS" && value is OctetString blob && blob.GetRaw().Length>=f.Minimum && blob.GetRaw().Length<=f.Maximum && !TopologyInventory.CredentialText(blob.GetRaw()))
                v=JsonValue.Create(Convert.ToHexString(blob.GetRaw()));
            else if(f.Type=="OID" && value is ObjectIdentifier id) { var text=id.ToString().TrimStart('.'); if(text.Length>200) throw new InvalidDataException("RESPONSE_LIMIT"); v=JsonValue.Create(text); }
            else if(f.Type=="COUNTER64" && value is Counter64 counter) v=JsonValue.Create(counter.ToUInt64().ToString(CultureInfo.InvariantCulture));
            else if(f.Type=="GAUGE32" && value is Gauge32 gauge && gauge.ToUInt32()>=f.Minimum && gauge.ToUInt32()<=f.Maximum) v=JsonValue.Create((long)gauge.ToUInt32());
            else if(f.Type=="TICKS" && value is TimeTicks ticks) v=JsonValue.Create((long)ticks.ToUInt32());
            else if(f.Type is "INTEGER" or "SIGNED_INTEGER" && value is Integer32 number && number.ToInt32()>=f.Minimum && number.ToInt32()<=f.Maximum && PrinterInventory.ValidEnum(f.Key,number.ToInt32())) v=JsonValue.Create(number.ToInt32());
            else throw new InvalidDataException("RESPONSE_INVALID");
            if(v is not null) status="SUCCESS";
        }
        // Always seven properties. Parse requires exactly this count and these names, so adding
        // one means changing Parse too.
        return new JsonObject{["key"]=f.Key,["oid"]=f.Oid,["type"]=f.Type,["value"]=v,["status"]=status,["errorCode"]=error,["source"]="snmp_get"};
    }
    /// <summary>
    /// The count must be 1..4096. Because Query receives into a 4097-byte buffer, a datagram that
    /// fills the buffer is rejected as too large rather than silently truncated.
    /// </summary>
    public static JsonObject Decode(byte[] bytes,int count,int requestId,string community,Field field)
    {
        if(count<=0 || count>4096) throw new InvalidDataException("RESPONSE_LIMIT");
        // An empty user registry is enough, because only v2c responses pass the next check.
        var messages=MessageFactory.ParseMessages(bytes,0,count,new UserRegistry());
        if(messages.Count!=1) throw new InvalidDataException("RESPONSE_INVALID");
        var message=messages[0];
        // Matches the reply to this request: version v2c, response PDU, the same random request
        // id, and community bytes identical to the ASCII community.
        if(message.Version!=VersionCode.V2 || message.TypeCode()!=SnmpType.ResponsePdu || message.RequestId()!=requestId || !message.Community().GetRaw().AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(community))) throw new InvalidDataException("RESPONSE_INVALID");
        // Any non-zero agent error status fails the whole field rather than producing an
        // UNSUPPORTED row.
        if(message.Pdu().ErrorStatus.ToInt32()!=0) throw new InvalidDataException("RESPONSE_INVALID");
        var variables=message.Variables();
        // Exactly one varbind, whose OID matches the requested one once its leading dot is
        // removed.
        if(variables.Count!=1 || variables[0].Id.ToString().TrimStart('.')!=field.Oid) throw new InvalidDataException("RESPONSE_INVALID");
        // Rejects octet-string data that contains the community, comparing hex forms. For example,
        // community "pub" is searched as "707562".
        if(variables[0].Data is OctetString echoed && Convert.ToHexString(echoed.GetRaw()).Contains(Convert.ToHexString(Encoding.ASCII.GetBytes(community)),StringComparison.Ordinal)) throw new InvalidDataException("RESPONSE_INVALID");
        var result=Observation(field,variables[0].Data);
        // A second check after decoding, covering every string value (text, hex, OID and counter
        // strings) for the community.
        if(result["value"] is JsonValue leaked && leaked.TryGetValue<string>(out var text) && text.Contains(community,StringComparison.Ordinal)) throw new InvalidDataException("RESPONSE_INVALID");
        return result;
    }

    /// <summary>
    /// Returns a result code instead of throwing, except when the caller's own token is cancelled.
    /// A null permit, or one that no longer matches, gives BLOCKED_SCOPE before any network work.
    /// </summary>
    public static async Task<ToolReadResult> Read(IntegrationTool tool,CancellationToken ct,IntegrationNetworkPermit? permit=null)
    {
        if(!tool.Valid()) return new ToolReadResult(null,null,"CONFIG_INVALID");
        if(permit?.Matches(tool,DateTimeOffset.UtcNow)!=true) return new ToolReadResult(null,null,"BLOCKED_SCOPE");
        using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Exception mapping: caller cancellation rethrows, while a budget timeout gives TIMEOUT.
        // UnauthorizedAccessException gives BLOCKED_SCOPE. InvalidDataException gives
        // RESPONSE_INVALID unless its message is NETWORK_UNAVAILABLE. Anything else, such as
        // socket errors or duplicate adapters in SingleOrDefault, gives NETWORK_UNAVAILABLE.
        try
        {
            // An eight-second overall budget is linked to ct, so the catch can tell a budget
            // timeout from caller cancellation.
            stop.CancelAfter(TimeSpan.FromSeconds(8));
            var adapter=NetworkMetadata.Adapters().SingleOrDefault(a=>a.Id==tool.NetworkInterfaceId) ?? throw new InvalidDataException("NETWORK_UNAVAILABLE");
            // The adapter must still have the address and prefix the permit was issued for.
            if(adapter.Address!=permit.LocalAddress || adapter.PrefixLength!=permit.PrefixLength) throw new UnauthorizedAccessException("BLOCKED_SCOPE");
            var scope=new NetworkScope(adapter,new(adapter.Id,adapter.Address,adapter.PrefixLength,true));
            var target=IPAddress.Parse(tool.NetworkAddress!);
            // SNMPv3 keeps one socket for discovery and every field, because the discovered engine
            // and privacy provider are used with it. v2c opens a fresh socket per field.
            using var v3Socket=tool.SnmpVersion=="V3_AUTH_PRIV"?new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp):null;
            ReportMessage? engine=null;
            IPrivacyProvider? privacy=null;
            // Re-checks the time-limited permit and the route around every exchange. Its
            // UnauthorizedAccessException passes through Collect, so one scope failure aborts the
            // whole read.
            void ValidateRoute()
            {
                if(!permit.Matches(tool,DateTimeOffset.UtcNow)) throw new UnauthorizedAccessException("BLOCKED_SCOPE");
                NetworkTransport.Validate(scope,target);
            }
            void ConnectSocket(Socket socket)
            {
                // Binds to the adapter's address on an ephemeral port and pins unicast output to
                // its interface index in network byte order. Connecting to port 161 limits
                // received datagrams to the target.
                socket.Bind(new IPEndPoint(scope.LocalAddress,0));
                socket.SetSocketOption(SocketOptionLevel.IP,TcpAvailabilityInventory.UnicastInterface,IPAddress.HostToNetworkOrder(scope.InterfaceIndex));
                socket.Connect(new IPEndPoint(target,161));
            }
            async Task<JsonObject> QueryField(Field field,CancellationToken token)
            {
                ValidateRoute();
                using var fieldStop=CancellationTokenSource.CreateLinkedTokenSource(token);
                // The per-field limit is linked to the budget, so whichever ends first wins. Seven
                // system fields take at most 7 s and ten UPS fields at 700 ms take 7 s, both
                // within 8 s. Twelve firewall fields at 1 s can exceed the budget, and the later
                // fields are then recorded as TIMEOUT.
                fieldStop.CancelAfter(TimeSpan.FromMilliseconds(tool.SnmpProfile=="SYNOLOGY_SYSTEM"?500:tool.SnmpProfile=="UPS_RFC1628"?700:1000));
                if(v3Socket is not null) return await SnmpV3Inventory.Query(v3Socket,tool,engine,privacy,field,fieldStop.Token,ValidateRoute);
                using var socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                ConnectSocket(socket);
                return await Query(socket,tool.Password!,field,fieldStop.Token,ValidateRoute);
            }
            async Task<TopologyDiscovery.Next> WalkTable(string cursor,CancellationToken token)
            {
                ValidateRoute();
                using var walkStop=CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each table-walk step gets at most one second, also bounded by the overall
                // budget.
                walkStop.CancelAfter(TimeSpan.FromSeconds(1));
                if(v3Socket is not null) return await TopologyDiscovery.Query(v3Socket,tool,cursor,walkStop.Token,ValidateRoute,engine,privacy);
                using var socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                ConnectSocket(socket);
                return await TopologyDiscovery.Query(socket,tool,cursor,walkStop.Token,ValidateRoute,null,null);
            }
            // Discovery must finish before collection, because QueryField and WalkTable capture
            // engine and privacy and pass them to every SNMPv3 query.
            if(v3Socket is not null)
            {
                ValidateRoute();
                ConnectSocket(v3Socket);
                using(var discoveryStop=CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    discoveryStop.CancelAfter(TimeSpan.FromSeconds(1));
                    engine=await SnmpV3Inventory.Discover(v3Socket,discoveryStop.Token,ValidateRoute);
                    privacy=SnmpV3Inventory.CreatePrivacy(tool);
                }
            }
            // A CONFIG_INVALID thrown by SelectedFields here is reported as RESPONSE_INVALID by
            // the catch.
            JsonNode value=TopologyDiscovery.IsProfile(tool.SnmpProfile)?
                await TopologyDiscovery.Collect(tool,WalkTable,QueryField,ct,stop.Token):
                await Collect(QueryField,ct,SelectedFields(tool.SnmpProfile,tool.SnmpIndex,tool.SnmpRow),stop.Token);
            // A last permit and route check. If the scope changed during collection, the collected
            // data is discarded as BLOCKED_SCOPE.
            ValidateRoute();
            return new ToolReadResult(0,Encoding.UTF8.GetBytes(value.ToJsonString()),null);
        }
        catch(OperationCanceledException) { ct.ThrowIfCancellationRequested(); return new ToolReadResult(null,null,"TIMEOUT"); }
        catch(UnauthorizedAccessException) { return new ToolReadResult(null,null,"BLOCKED_SCOPE"); }
        catch(InvalidDataException invalid) { return new ToolReadResult(null,null,invalid.Message=="NETWORK_UNAVAILABLE"?invalid.Message:"RESPONSE_INVALID"); }
        catch { return new ToolReadResult(null,null,"NETWORK_UNAVAILABLE"); }
    }

    public static async Task<JsonObject> Query(Socket connectedSocket,string community,Field field,CancellationToken ct,Action validateRoute)
    {
        // The community must be 1..128 printable ASCII characters with no space ('!' to '~').
        if(field!=Definition(field.Oid) || !connectedSocket.Connected || community.Length is < 1 or > 128 || !community.All(c=>c>='!' && c<='~')) throw new InvalidDataException("CONFIG_INVALID");
        // A random id in 1..int.MaxValue-1, which Decode requires the reply to echo.
        var id=RandomNumberGenerator.GetInt32(1,int.MaxValue);
        var request=new GetRequestMessage(id,VersionCode.V2,new OctetString(community),[new Variable(new ObjectIdentifier(field.Oid))]);
        var outgoing=request.ToBytes();
        var incoming=new byte[4097];
        try
        {
            validateRoute();
            // The route is validated before sending and again after receiving. Only one datagram
            // is read, so a late or stray reply fails Decode.
            await connectedSocket.SendAsync(outgoing,SocketFlags.None,ct);
            var received=await connectedSocket.ReceiveAsync(incoming,SocketFlags.None,ct);
            validateRoute();
            return Decode(incoming,received,id,community,field);
        }
        finally { CryptographicOperations.ZeroMemory(outgoing); CryptographicOperations.ZeroMemory(incoming); }
    }
    /// <summary>
    /// Queries fields one at a time and always returns one entry per field, in list order, which
    /// Parse relies on. Caller cancellation propagates. Budget expiry marks the current and all
    /// remaining fields TIMEOUT without sending. Other failures become RESPONSE_INVALID rows.
    /// </summary>
    public static async Task<JsonArray> Collect(Func<Field,CancellationToken,Task<JsonObject>> read,CancellationToken ct,IReadOnlyList<Field>? fields=null,CancellationToken budget=default)
    {
        var values=new JsonArray();
        foreach(var field in fields ?? Fields)
        {
            ct.ThrowIfCancellationRequested();
            if(budget.IsCancellationRequested) { values.Add(Observation(field,null,"TIMEOUT")); continue; }
            // Uses the budget when one is supplied, otherwise the caller token.
            try { values.Add(await read(field,budget.CanBeCanceled?budget:ct)); }
            catch(OperationCanceledException) { ct.ThrowIfCancellationRequested(); values.Add(Observation(field,null,"TIMEOUT")); }
            catch(UnauthorizedAccessException) { throw; }
            catch { values.Add(Observation(field,null,"RESPONSE_INVALID")); }
        }
        ct.ThrowIfCancellationRequested();
        return values;
    }

    /// <summary>
    /// Re-checks stored collection JSON against the tool before summarising it. Discovery profiles
    /// are checked by their own parser.
    /// </summary>
    public static JsonObject Parse(JsonNode? input,IntegrationTool tool)
    {
        if(TopologyDiscovery.IsProfile(tool.SnmpProfile)) return TopologyDiscovery.Parse(input,tool);
        var fields=SelectedFields(tool.SnmpProfile,tool.SnmpIndex,tool.SnmpRow);
        if(!tool.Valid() || input is not JsonArray array || array.Count!=fields.Count) throw new InvalidDataException("RESPONSE_INVALID");
        for(var index=0;index<fields.Count;index++)
        {
            var field=fields[index];
            // Each row must be exactly what Observation emits for the field at the same position.
            if(array[index] is not JsonObject row || row.Count!=7 || row["key"]?.ToString()!=field.Key || row["oid"]?.ToString()!=field.Oid || row["type"]?.ToString()!=field.Type || row["source"]?.ToString()!="snmp_get") throw new InvalidDataException("RESPONSE_INVALID");
            var status=row["status"]?.ToString(); var code=row["errorCode"]?.ToString();
            // For non-SUCCESS rows, the value must be null. UNSUPPORTED must have no code, and
            // FAILED only TIMEOUT or RESPONSE_INVALID.
            if(status=="SUCCESS")
            {
                if(row["value"] is null || code is not null) throw new InvalidDataException("RESPONSE_INVALID");
                // TEXT and OID values are re-projected and byte-capped, OCTETS must be uppercase
                // hex, and COUNTER64 must be a decimal string. All other types must parse as long
                // within the bounds and pass the enum check.
                if(field.Type is "TEXT" or "OID")
                {
                    var text=IntegrationProjection.Text(row["value"],200);
                    // Rejects text containing the password, privacy password or user name. OID
                    // text must start with 0, 1 or 2 and have at least three arcs.
                    if(text is null || Encoding.UTF8.GetByteCount(text)>field.TextBytes || new[]{tool.Password,tool.SnmpPrivacyPassword,tool.SnmpUser}.Where(s=>s is not null).Any(secret=>text!.Contains(secret!)) || (field.Type=="OID" && !System.Text.RegularExpressions.Regex.IsMatch(text,@"\A[0-2](?:\.[0-9]+){2,}\z"))) throw new InvalidDataException("RESPONSE_INVALID");
                }
                else if(field.Type=="OCTETS")
                {
                    // The hex must be in byte pairs, so the byte length is hex.Length/2 and is
                    // checked against the bounds. Secrets are searched in their UTF-8 hex form.
                    if(row["value"] is not JsonValue wrote || !wrote.TryGetValue<string>(out var hex) || !System.Text.RegularExpressions.Regex.IsMatch(hex,@"\A(?:[0-9A-F]{2})+\z") || hex.Length/2<field.Minimum || hex.Length/2>field.Maximum || TopologyInventory.CredentialText(Convert.FromHexString(hex)) || new[]{tool.Password,tool.SnmpPrivacyPassword,tool.SnmpUser}.Where(s=>s is not null).Any(secret=>hex.Contains(Convert.ToHexString(Encoding.UTF8.GetBytes(secret!)),StringComparison.Ordinal))) throw new InvalidDataException("RESPONSE_INVALID");
                }
                else if(field.Type=="COUNTER64")
                {
                    // The regex allows up to 20 digits with no leading zero, but
                    // "18446744073709551616" passes it and still fails the ulong parse.
                    if(row["value"] is not JsonValue wrote || !wrote.TryGetValue<string>(out var digits) || !System.Text.RegularExpressions.Regex.IsMatch(digits,@"\A(?:0|[1-9][0-9]{0,19})\z") || !ulong.TryParse(digits,NumberStyles.None,CultureInfo.InvariantCulture,out _)) throw new InvalidDataException("RESPONSE_INVALID");
                }
                else if(!long.TryParse(row["value"]!.ToJsonString(),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var number) || number<field.Minimum || number>field.Maximum || !PrinterInventory.ValidEnum(field.Key,number)) throw new InvalidDataException("RESPONSE_INVALID");
            }
            else if((row["value"] is not null) || (status=="UNSUPPORTED" && code is not null) || (status=="FAILED" && code is not ("TIMEOUT" or "RESPONSE_INVALID")) || (status!="UNSUPPORTED" && status!="FAILED")) throw new InvalidDataException("RESPONSE_INVALID");
        }
        // With 7 fields and 3 successes the status is PARTIAL. It is UNSUPPORTED only if every row
        // is UNSUPPORTED, and FAILED when there are no successes and at least one FAILED row.
        var successes=array.Count(v=>v!["status"]!.ToString()=="SUCCESS");
        var unsupported=array.All(v=>v!["status"]!.ToString()=="UNSUPPORTED");
        var output=new JsonObject{["kind"]="NETWORK_SNMP",["targetIp"]=tool.NetworkAddress,["interfaceId"]=tool.NetworkInterfaceId,["protocol"]=tool.SnmpVersion=="V3_AUTH_PRIV"?SnmpV3Inventory.ProtocolFor(tool):"SNMP_V2C",["observations"]=array.DeepClone(),["status"]=successes==fields.Count?"SUCCESS":successes>0?"PARTIAL":unsupported?"UNSUPPORTED":"FAILED"};
        // The profile is tagged for everything except null and SYSTEM. Index and row are added
        // only for the profiles that use them.
        if(tool.SnmpProfile is "UPS_RFC1628" or "QNAP_VOLUME" or "SYNOLOGY_SYSTEM" or "SYNOLOGY_DISK" or "SYNOLOGY_RAID" or "LLDP_NEIGHBOR" or "FORTIGATE_SYSTEM" or "QNAP_SYSTEM_EX" or "PRINTER_GENERAL" or "PRINTER_SUPPLY" or "CDP_NEIGHBOR") output["profile"]=tool.SnmpProfile;
        if(tool.SnmpProfile is "SYNOLOGY_DISK" or "SYNOLOGY_RAID" or "QNAP_VOLUME") output["profileIndex"]=tool.SnmpIndex;
        if(tool.SnmpProfile is "LLDP_NEIGHBOR" or "CDP_NEIGHBOR" or "PRINTER_GENERAL" or "PRINTER_SUPPLY") output["profileRow"]=tool.SnmpRow;
        return output;
    }
}
