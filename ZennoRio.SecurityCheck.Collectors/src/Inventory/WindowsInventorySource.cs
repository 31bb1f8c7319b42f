/*
 * Gathers a Windows machine's identity, operating system, hardware, network adapter and BitLocker
 * facts, and wraps each one as a WindowsInventoryFact tagged with the provider that produced it.
 * Most facts ask WMI in root\cimv2 first, then fall back to the registry or a direct Win32 call,
 * and a value that stays null becomes an unknown fact rather than an error. Text values pass
 * through Safe, which rejects blank, overlong, control-character, credential-looking and OEM
 * placeholder strings. WMI rows come from Query, which caps row counts and disposes rows.
 * Telemetry, Advanced, Details and the operations facts hand off to separate readers.
 */
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed class WindowsInventorySource : IWindowsInventorySource
{
    /// <summary>
    /// Bios is the HKLM subkey that WithRegistryFallback reads manufacturer, model and serial
    /// values from when WMI gives nothing usable.
    /// </summary>
    private const string Bios="HARDWARE\\DESCRIPTION\\System\\BIOS",Cim="root\\cimv2";
    public WindowsInventoryFact Telemetry()=>HardwareTelemetry.Read();
    public WindowsInventoryFact Advanced()=>AdvancedHardwareInventory.Read();
    public WindowsInventoryFact Details()=>HardwareDetails.Read();
    /// <summary>
    /// Unlike Fact, these three wrap the reader's result as known without any null check.
    /// </summary>
    public WindowsInventoryFact Performance()=>WindowsInventoryFact.Known("operations.performance",PerformanceEvidence.Read(),"windows_collector");
    public WindowsInventoryFact Reliability()=>WindowsInventoryFact.Known("operations.reliability",ReliabilityEvidence.Read(),"windows_collector");
    public WindowsInventoryFact NetworkQuality()=>WindowsInventoryFact.Known("operations.networkQuality",NetworkQualityEvidence.Read(),"windows_collector");
    [DllImport("kernel32.dll")]private static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")]private static extern uint GetActiveProcessorCount(ushort group);
    /// <summary>
    /// Called with relationship 0 (RelationProcessorCore), so each returned record describes one
    /// physical core.
    /// </summary>
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetLogicalProcessorInformationEx(int relationship,nint buffer,ref int length);
    [DllImport("kernel32.dll")]private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    /// <summary>
    /// The join type written to type is 2 for a workgroup and 3 for a domain; the name buffer must
    /// be released with NetApiBufferFree.
    /// </summary>
    [DllImport("Netapi32.dll",CharSet=CharSet.Unicode)]private static extern int NetGetJoinInformation(string? server,out nint name,out int type);
    [DllImport("Netapi32.dll")]private static extern int NetApiBufferFree(nint buffer);
    [DllImport("kernel32.dll")]private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("Wtsapi32.dll",CharSet=CharSet.Unicode)]private static extern bool WTSQuerySessionInformation(nint server,uint sessionId,int infoClass,out nint buffer,out int bytes);
    [DllImport("Wtsapi32.dll")]private static extern void WTSFreeMemory(nint buffer);
    [DllImport("kernel32.dll")]private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
    /// <summary>
    /// Mirrors the Win32 MEMORYSTATUSEX layout; Length must be set to the struct size before the
    /// call, as MemoryStatus does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]private struct MemoryStatusEx{public uint Length,MemoryLoad;public ulong TotalPhysical,AvailablePhysical,TotalPageFile,AvailablePageFile,TotalVirtual,AvailableVirtual,AvailableExtendedVirtual;}
    /// <summary>
    /// Mirrors SYSTEM_POWER_STATUS; BatteryFlag 128 means no system battery and 255 means the
    /// status is unknown.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]private struct SystemPowerStatus{public byte AcLineStatus,BatteryFlag,BatteryLifePercent,Reserved;public uint BatteryLifeTime,BatteryFullLifeTime;}
    /// <summary>
    /// A null value turns into an Unknown fact with reason PROVIDER_UNAVAILABLE under the same key
    /// and source.
    /// </summary>
    private static WindowsInventoryFact Fact(string key,object? value,string source) => value is not null ? WindowsInventoryFact.Known(key,value,source) : Unavailable(key,source);
    private static WindowsInventoryFact Unavailable(string key,string source,string reason="PROVIDER_UNAVAILABLE") => WindowsInventoryFact.Unknown(key,source,reason);
    /// <summary>
    /// Reading a property the row does not carry throws, so any failure becomes null instead.
    /// </summary>
    private static object? Prop(ManagementBaseObject? row,string property){try{return row?[property];}catch{return null;}}
    /// <summary>
    /// Rejects rather than truncates: a 201-character string with the default limit gives null, as
    /// do "System Serial Number", "  none " after trimming, and "password: x". byte[] values are
    /// refused outright because their ToString is only the type name.
    /// </summary>
    private static string? Safe(object? value,int maxLength=200){var text=value?.ToString()?.Trim();if(value is byte[]||string.IsNullOrWhiteSpace(text)||text.Length>maxLength||text.Any(char.IsControl)||Regex.IsMatch(text,"(?:password|passphrase|api.?key|access.?token|refresh.?token|auth.?token|cookie|credential|wifi.?pass)\\s*[:=]",RegexOptions.IgnoreCase))return null;return new[]{"to be filled by o.e.m.","to be filled by oem","default string","system serial number","unknown","none","not specified","not available","00000000-0000-0000-0000-000000000000"}.Contains(text,StringComparer.OrdinalIgnoreCase)?null:text;}
    /// <summary>
    /// Only boxed integral types count, so strings and floating-point values give null; negatives
    /// give null, and a ulong above long.MaxValue overflows in Convert and is caught to null.
    /// </summary>
    public static long? Number(object? value){if(value is not(byte or sbyte or short or ushort or int or uint or long or ulong))return null;try{return Convert.ToInt64(value,CultureInfo.InvariantCulture) is >=0 and var v?v:null;}catch{return null;}}
    /// <summary>
    /// Narrows Number to 0..100, so 101 or a 255 sentinel gives null.
    /// </summary>
    public static long? Percentage(object? value)=>Number(value) is >=0 and <=100 and var v?v:null;
    /// <summary>
    /// Opens the 64-bit view so a 32-bit process reads the same keys as a 64-bit one; expandable
    /// strings come back unexpanded, and a missing key or any error gives null.
    /// </summary>
    private static object? Reg(string path,string name){try{using var l=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var k=l.OpenSubKey(path,false);return k?.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);}catch{return null;}}
    /// <summary>
    /// The source tag shows which provider supplied the value; when both fail, the Unknown fact is
    /// tagged "registry".
    /// </summary>
    private static WindowsInventoryFact WithRegistryFallback(string key,object? wmi,string path,string name){var v=Safe(wmi);if(v is null)return Fact(key,Safe(Reg(path,name)),"registry");return Fact(key,v,"wmi");}
    /// <summary>
    /// Only workgroup and domain joins yield a name; the buffer is freed in finally whenever the
    /// call wrote a non-zero pointer.
    /// </summary>
    private static string? JoinedDomain(){var p=IntPtr.Zero;try{return NetGetJoinInformation(null,out p,out var t)==0&&t is 2 or 3?Safe(Marshal.PtrToStringUni(p)):null;}catch{return null;}finally{if(p!=0)NetApiBufferFree(p);}}
    /// <summary>
    /// uint.MaxValue means no session is attached to the console; info class 5 asks for the
    /// session's user name.
    /// </summary>
    private static string? ConsoleUser(){try{var s=WTSGetActiveConsoleSessionId();if(s==uint.MaxValue||!WTSQuerySessionInformation(0,s,5,out var p,out _))return null;try{return Safe(Marshal.PtrToStringUni(p));}finally{if(p!=0)WTSFreeMemory(p);}}catch{return null;}}
    /// <summary>
    /// The first call with no buffer only reports the needed size, which must fall within 8 bytes
    /// to 1 MiB. Each record starts with a 4-byte relationship and a 4-byte size, and the walk
    /// counts core records. For example, a 192-byte buffer holding four 48-byte core records gives
    /// 4. A record shorter than 8 bytes, an overrun, or a walk that does not end exactly at b gives
    /// null.
    /// </summary>
    private static long? PhysicalCoreCount(){try{var b=0;GetLogicalProcessorInformationEx(0,0,ref b);if(b is <8 or >1048576)return null;IntPtr p=Marshal.AllocHGlobal(b);try{if(!GetLogicalProcessorInformationEx(0,p,ref b))return null;int o=0,n=0;while(o+8<=b){var r=Marshal.ReadInt32(p,o);var l=Marshal.ReadInt32(p,o+4);if(l<8||o+l>b)return null;if(r==0)n++;o+=l;}return o==b&&n>0?n:null;}finally{Marshal.FreeHGlobal(p);}}catch{return null;}}
    /// <summary>
    /// A failed call or exception returns default, so both totals are null.
    /// </summary>
    private static (long? Total,long? Available) MemoryStatus(){try{var m=new MemoryStatusEx{Length=(uint)Marshal.SizeOf<MemoryStatusEx>()};return GlobalMemoryStatusEx(ref m)?(unchecked((long)m.TotalPhysical),unchecked((long)m.AvailablePhysical)):default;}catch{return default;}}
    /// <summary>
    /// Connects with packet privacy and 4-second timeouts, then keeps at most limit rows. On
    /// failure it disposes the rows gathered so far and rethrows, so callers must catch exceptions
    /// and dispose every returned row.
    /// </summary>
    private static IReadOnlyList<ManagementBaseObject> Query(string namespacePath,string queryText,int limit=32){
        var scope=new ManagementScope(namespacePath,new ConnectionOptions{Authentication=AuthenticationLevel.PacketPrivacy,Impersonation=ImpersonationLevel.Impersonate,EnablePrivileges=false,Timeout=TimeSpan.FromSeconds(4)});
        using var searcher=new ManagementObjectSearcher(scope,new ObjectQuery(queryText),new System.Management.EnumerationOptions{Timeout=TimeSpan.FromSeconds(4),ReturnImmediately=true});
        var rows=new List<ManagementBaseObject>();
        try{using var collection=searcher.Get();foreach(ManagementBaseObject row in collection){if(rows.Count>=limit){row.Dispose();break;}rows.Add(row);}return rows;}
        catch{foreach(ManagementBaseObject row in rows)row.Dispose();throw;}
    }
    /// <summary>
    /// Reads only the first row, projects it with read, and disposes it; any exception, including
    /// one from read, yields null.
    /// </summary>
    private static T? Query<T>(string namespacePath,string queryText,Func<ManagementBaseObject,T?> read)where T:class{try{var rows=Query(namespacePath,queryText,1);try{return rows.Count==0?null:read(rows[0]);}finally{foreach(var row in rows)row.Dispose();}}catch{return null;}}
    public IReadOnlyList<WindowsInventoryFact> Identity(string agentId)
    {
        const string c="root\\cimv2";
        // The agent id is capped at 80 characters; a longer id becomes unknown rather than cut
        // short.
        var l=new List<WindowsInventoryFact>{Fact("identity.hostname",Safe(Environment.MachineName,200),"windows_api"),Fact("identity.agentInstallationId",Safe(agentId,80),"agent_state")};
        // One query supplies four fields; if it fails, cs is null and each field below falls back
        // separately.
        var cs=Query(c,"SELECT Manufacturer,Model,Domain,UserName FROM Win32_ComputerSystem",r=>new{Manufacturer=Safe(Prop(r,"Manufacturer"),200),Model=Safe(Prop(r,"Model"),200),Domain=Safe(Prop(r,"Domain"),200),User=Safe(Prop(r,"UserName"),200)});
        // For domain and user, the source tag follows whether WMI's value was null, so a fallback
        // that also yields null still gives an Unknown tagged windows_api.
        l.AddRange([
            WithRegistryFallback("identity.manufacturer",cs?.Manufacturer,Bios,"SystemManufacturer"),WithRegistryFallback("identity.model",cs?.Model,Bios,"SystemProductName"),
            Fact("identity.domainOrWorkgroup",cs?.Domain??JoinedDomain(),cs?.Domain is null?"windows_api":"wmi"),Fact("identity.loggedInUser",cs?.User??ConsoleUser(),cs?.User is null?"windows_api":"wmi")]);
        // Placeholder serials that Safe rejects push the lookup on to the registry value.
        l.Add(WithRegistryFallback("identity.biosSerial",Query(c,"SELECT SerialNumber FROM Win32_BIOS",r=>Safe(Prop(r,"SerialNumber"),200)),Bios,"BIOSSerialNumber"));
        l.Add(WithRegistryFallback("identity.baseboardSerial",Query(c,"SELECT SerialNumber FROM Win32_BaseBoard",r=>Safe(Prop(r,"SerialNumber"),200)),Bios,"BaseBoardSerialNumber"));
        // There is no registry fallback here, so a failed or rejected UUID becomes an unknown
        // fact.
        l.Add(Fact("identity.systemUuid",Query(c,"SELECT UUID FROM Win32_ComputerSystemProduct",r=>Safe(Prop(r,"UUID"),200)),"wmi"));
        return l;
    }
    public IReadOnlyList<WindowsInventoryFact> OperatingSystem()
    {
        const string c="root\\cimv2";
        var os=Query(c,"SELECT Caption,Version,BuildNumber,LastBootUpTime FROM Win32_OperatingSystem",r=>new{Edition=Safe(Prop(r,"Caption")),Version=Safe(Prop(r,"Version")),Build=Safe(Prop(r,"BuildNumber")),Boot=Safe(Prop(r,"LastBootUpTime"))});
        // LastBootUpTime is a CIM datetime string; it is converted to local time, then to UTC, and
        // a parse failure leaves boot null.
        DateTimeOffset? boot=null;try{var raw=os?.Boot;if(raw is not null)boot=new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(raw)).ToUniversalTime();}catch{}
        // With a boot time, uptime is now minus boot, clamped at 0. Without one it comes from the
        // tick counter, for example 90,061,000 ms giving 90061 s.
        long? uptime=null;try{uptime=boot is null?(long)(GetTickCount64()/1000):Math.Max(0,(long)(DateTimeOffset.UtcNow-boot.Value).TotalSeconds);}catch{}
        // A boot time is derived from uptime when WMI gave none, so lastBootAt is still filled in.
        if(boot is null&&uptime is not null)boot=DateTimeOffset.UtcNow.AddSeconds(-uptime.Value);
        var version=Environment.OSVersion.Version;var registryEdition=Safe(Reg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion","EditionID"));
        // lastBootAt is written in round-trip "O" format, and its tag, like uptime's, depends only
        // on whether WMI supplied a boot time.
        return [Fact("os.edition",os?.Edition??registryEdition,os?.Edition is null?"registry":"wmi"),Fact("os.version",os?.Version??version.ToString(),os?.Version is null?"windows_api":"wmi"),
            Fact("os.buildNumber",os?.Build??(version.Build>0?version.Build.ToString(CultureInfo.InvariantCulture):null),os?.Build is null?"windows_api":"wmi"),
            Fact("os.architecture",RuntimeInformation.OSArchitecture.ToString(),"windows_api"),Fact("os.lastBootAt",boot?.ToString("O"),os?.Boot is null?"windows_api":"wmi"),
            Fact("os.uptimeSeconds",uptime,os?.Boot is null?"windows_api":"wmi")];
    }
    public IReadOnlyList<WindowsInventoryFact> Hardware(){
        const string c="root\\cimv2";
        var cpu=(Model:(string?)null,Cores:(long?)null,Threads:(long?)null);
        // Cores and threads are summed across every processor row, for example two sockets of 8
        // cores and 16 threads giving 16 and 32. A total is kept only if every row has a usable
        // number, and the model comes from the first row.
        try{var processors=Query(c,"SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");try{if(processors.Count>0){var model=Safe(Prop(processors[0],"Name"));var physicalRows=processors.All(r=>Number(Prop(r,"NumberOfCores"))is not null);var cores=physicalRows?processors.Sum(r=>Number(Prop(r,"NumberOfCores"))!.Value):(long?)null;var logicalRows=processors.All(r=>Number(Prop(r,"NumberOfLogicalProcessors"))is not null);var threads=logicalRows?processors.Sum(r=>Number(Prop(r,"NumberOfLogicalProcessors"))!.Value):(long?)null;cpu=(model,cores,threads);}}finally{foreach(var row in processors)row.Dispose();}}catch{}
        // Win32_OperatingSystem reports memory in kilobytes; the totals below multiply by 1024, so
        // 16,777,216 KB becomes 17,179,869,184 bytes.
        var platformMemory=Query(c,"SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem",r=>new{Total=Number(Prop(r,"TotalVisibleMemorySize")),Free=Number(Prop(r,"FreePhysicalMemory"))});
        // 0xffff asks for processors in all processor groups, not only the caller's group.
        var memory=MemoryStatus();long? logicalProcessors=null;try{logicalProcessors=GetActiveProcessorCount(0xffff);}catch{}
        var l=new List<WindowsInventoryFact>{WithRegistryFallback("hardware.cpuModel",cpu.Model,@"HARDWARE\DESCRIPTION\System\CentralProcessor\0","ProcessorNameString"),Fact("hardware.physicalCores",cpu.Cores??PhysicalCoreCount(),cpu.Cores is null?"windows_api":"wmi"),
            Fact("hardware.logicalProcessors",cpu.Threads??logicalProcessors,cpu.Threads is null?"windows_api":"wmi"),
            Fact("hardware.totalRamBytes",platformMemory?.Total is long t?t*1024:memory.Total,platformMemory?.Total is null?"windows_api":"wmi"),
            Fact("hardware.availableRamBytes",platformMemory?.Free is long f?f*1024:memory.Available,platformMemory?.Free is null?"windows_api":"wmi")};
        l.AddRange(WindowsStorageInventory.Read());
        // An empty battery list means no battery is present. A WMI failure falls back to
        // GetSystemPowerStatus: flag 255 gives Unavailable, flag 128 gives Present=false, and a
        // percentage above 100 gives a null charge.
        try{var batteries=Query(c,"SELECT EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery",4);try{l.Add(Fact("hardware.battery",batteries.Count==0?new{Present=false,Charge=(long?)null,Status=(long?)null}:new{Present=true,Charge=Percentage(Prop(batteries[0],"EstimatedChargeRemaining")),Status=Number(Prop(batteries[0],"BatteryStatus"))},"wmi"));}finally{foreach(var row in batteries)row.Dispose();}}
        catch{try{if(GetSystemPowerStatus(out var power)&&power.BatteryFlag!=255)l.Add(Fact("hardware.battery",new{Present=power.BatteryFlag!=128,Charge=power.BatteryFlag==128?(long?)null:power.BatteryLifePercent is <=100?(long?)power.BatteryLifePercent:null,Status=(long?)null},"windows_api"));else l.Add(Unavailable("hardware.battery","windows_api"));}catch{l.Add(Unavailable("hardware.battery","windows_api"));}}
        return l;
    }
    /// <summary>
    /// Lists up, non-loopback adapters, capped at 32 adapters with 16 addresses, 4 gateways and 8
    /// DNS servers each; any truncation or per-adapter error marks the fact partial.
    /// </summary>
    public IReadOnlyList<WindowsInventoryFact> NetworkAdapters(){
        try{
            var rows=new List<object>();var primaryIds=new List<string>();var partial=false;
            var interfaces=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).ToArray();
            if(interfaces.Length>32)partial=true;
            foreach(var n in interfaces.Take(32)){
                try{var props=n.GetIPProperties();var ips=props.UnicastAddresses.Select(a=>new{ipAddress=a.Address.ToString(),family=a.Address.AddressFamily==AddressFamily.InterNetwork?"IPv4":"IPv6",prefix=a.PrefixLength}).Where(a=>a.family is "IPv4"or"IPv6").ToArray();if(ips.Length>16)partial=true;ips=ips.Take(16).ToArray();
                    var gw=props.GatewayAddresses.Select(a=>a.Address.ToString()).Where(s=>s is not "0.0.0.0" and not "::").ToArray();if(gw.Length>4)partial=true;gw=gw.Take(4).ToArray();
                    // Adapters with at least one non-zero gateway are the candidates for the
                    // primary adapter.
                    if(gw.Length>0)primaryIds.Add(n.Id);
                    // A failure to read IPv4 settings leaves dhcpEnabled null instead of dropping
                    // the adapter.
                    bool? dhcp=null;try{dhcp=props.GetIPv4Properties()?.IsDhcpEnabled;}catch{}
                    var dns=props.DnsAddresses.Select(a=>a.ToString()).ToArray();if(dns.Length>8)partial=true;dns=dns.Take(8).ToArray();
                    rows.Add(new{id=n.Id,name=Safe(n.Name),description=Safe(n.Description),adapterType=n.NetworkInterfaceType.ToString(),macAddress=n.GetPhysicalAddress().ToString(),ipAddresses=ips,gateways=gw,dnsServers=dns,dhcpEnabled=dhcp,status=n.OperationalStatus.ToString()});
                }catch{partial=true;}
            }
            // A primary id is reported only when the list is complete and exactly one adapter has
            // a gateway; for example, Ethernet and Wi-Fi both with gateways gives Unknown.
            return [partial?WindowsInventoryFact.Partial("network.adapters",rows,"windows_api"):Fact("network.adapters",rows,"windows_api"),Fact("network.primaryAdapterId",!partial&&primaryIds.Count==1?primaryIds[0]:null,"windows_api")];
        }catch{return[Unavailable("network.adapters","windows_api"),Unavailable("network.primaryAdapterId","windows_api")];}
    }
    /// <summary>
    /// Volumes whose drive letter is missing or longer than 4 characters are skipped. Conversion
    /// state and percentage come from GetConversionStatus and are kept only when its ReturnValue is
    /// 0. Protection 0 maps to OFF, 1 to ON and anything else to UNKNOWN. A missing namespace or an
    /// unsupported provider reports NOT_SUPPORTED; any other failure reports PROVIDER_UNAVAILABLE.
    /// </summary>
    public WindowsInventoryFact BitLockerDrives(){try{var rows=new List<object>();var volumes=Query("root\\CIMV2\\Security\\MicrosoftVolumeEncryption","SELECT DriveLetter,ProtectionStatus FROM Win32_EncryptableVolume",16);try{foreach(var v in volumes){var d=Safe(Prop(v,"DriveLetter"),4);if(d is null)continue;string? state=null;long? percent=null;try{if(v is ManagementObject managed){using var outParameters=managed.InvokeMethod("GetConversionStatus",null,null);var rv=Number(outParameters?["ReturnValue"]);if(rv==0){state=ConversionState(Number(outParameters?["ConversionStatus"]));var p=Number(outParameters?["EncryptionPercentage"]);percent=p is >=0 and <=100?p:null;}}}catch{}rows.Add(new{driveLetter=d,protectionStatus=Number(Prop(v,"ProtectionStatus"))is 0?"OFF":Number(Prop(v,"ProtectionStatus"))is 1?"ON":"UNKNOWN",conversionStatus=state,encryptionPercentage=percent});}}finally{foreach(var v in volumes)v.Dispose();}return Fact("security.bitlockerDrives",rows,"wmi");}catch(ManagementException x) when(x.ErrorCode is ManagementStatus.NotSupported or ManagementStatus.InvalidNamespace)
        {return Unavailable("security.bitlockerDrives","wmi","NOT_SUPPORTED");}catch{return Unavailable("security.bitlockerDrives","wmi");}
    }
    /// <summary>
    /// Maps conversion codes 0 to 5 to names; any other value or null gives null.
    /// </summary>
    public static string? ConversionState(long? state)=>state is 0?"DECRYPTED":state is 1?"ENCRYPTED":state is 2?"ENCRYPTING":state is 3?"DECRYPTING":state is 4?"ENCRYPTION_PAUSED":state is 5?"DECRYPTION_PAUSED":null;
}
