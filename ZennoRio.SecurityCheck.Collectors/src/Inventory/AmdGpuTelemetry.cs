/*
 * Reads AMD GPU temperatures and activity levels through the native ADL2 library and returns them
 * as HardwareSensor records, an error code and per-adapter diagnostics. Read creates an ADL
 * context with a bounded allocation callback and copies the adapter table into one unmanaged
 * buffer. It filters adapters and removes duplicates by PCI location, then tries Overdrive N,
 * Overdrive 5 and PMLog queries in turn for each adapter's edge temperature. Celsius and
 * MetricValue turn raw readings into values, or null when the call failed or the number is out of
 * range. ValidSensor accepts exactly the source, kind and label pairs that Read emits.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class AmdGpuTelemetry
{
    private const string Library="atiadlxx.dll";
    /// <summary>
    /// AdlMax is the fixed character width of each string field in AdapterV8. AdlMaximumBytes caps
    /// the total that the allocation callback hands out for one Read call.
    /// </summary>
    private const int AdlMax=256,AdlMaximumBytes=4194304;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint AllocationCallback(int size);
    /// <summary>
    /// The library is looked up only in the System32 directory.
    /// </summary>
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Main_Control_Create(AllocationCallback callback,int enumConnectedAdapters,ref nint context);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Main_Control_Destroy(nint context);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context,ref int count);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Adapter_AdapterInfo_Get(nint context,nint adapters,int size);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Overdrive_Caps(nint context,int index,ref int supported,ref int enabled,ref int version);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_OverdriveN_Temperature_Get(nint context,int index,int type,ref int temp);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_Overdrive5_Temperature_Get(nint context,int index,int thermalController,ref TemperatureV8 result);
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int ADL2_New_QueryPMLogData_Get(nint context,int index,ref PmLogV9 data);
    /// <summary>
    /// Read copies this struct from unmanaged memory at offsets of i*size, so its field order and
    /// fixed 256-character strings set the record stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)] private struct AdapterV8 {
        public int Size,Index; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=AdlMax)] public string Udid;
        public int Bus,Device,Function,Vendor;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=AdlMax)] public string Name,Display;
        public int Present,Exist;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=AdlMax)] public string Driver,DriverExtended,Pnp;
        public int OsIndex;
    }
    [StructLayout(LayoutKind.Sequential)] private struct TemperatureV8 { public int Size,Value; }
    [StructLayout(LayoutKind.Sequential)] private struct PmSensorV9 { public int Supported,Value; }
    [StructLayout(LayoutKind.Sequential)] private struct PmLogV9 {
        /// <summary>
        /// Read builds this with exactly 256 entries to match SizeConst, and it reads only indices
        /// 8, 9, 19, 20 and 27.
        /// </summary>
        public int Size; [MarshalAs(UnmanagedType.ByValArray,SizeConst=256)] public PmSensorV9[] Values;
    }
    public static int AdapterStructureBytes=>Marshal.SizeOf<AdapterV8>();
    public static int MetricsStructureBytes=>Marshal.SizeOf<PmLogV9>();
    /// <summary>
    /// A temperature must be within -50..200 and a load within 0..100. For example, a raw 250 with
    /// load false gives null, and a raw 55 with load true gives 55.
    /// </summary>
    public static double? MetricValue(int result,int supported,int raw,bool load=false)=>result==0&&supported==1&&raw>=(load?0:-50)&&raw<=(load?100:200)?raw:null;
    public static bool ValidSensor(HardwareSensor s)=>s.Source=="amd_adl"&&(s.Kind=="TEMPERATURE"&&s.Name is "GPU edge · ADL ODN" or "GPU edge · ADL OD5" or "GPU edge · ADL PMLog[8]" or "GPU memory · ADL PMLog[9]" or "GPU hotspot · ADL PMLog[27]"||s.Kind=="LOAD"&&s.Name is "GPU activity · ADL PMLog[19]" or "GPU memory activity · ADL PMLog[20]");
    /// <summary>
    /// Input is in thousandths of a degree, so 45000 gives 45.0. A value outside ±50000..200000,
    /// including the int.MinValue sentinel Read starts with, gives null.
    /// </summary>
    public static double? Celsius(int apiResult,int milliDegrees)=>apiResult==0&&milliDegrees is >= -50000 and <= 200000?milliDegrees/1000d:null;
    public static bool AmdIdentity(string? udid) => udid is { Length: <= 256 } && !udid.Any(char.IsControl) && Regex.IsMatch(udid, @"(?:^|_)PCI_VEN_1002&", RegexOptions.IgnoreCase);
    /// <summary>
    /// The key is built only for a matching UDID and a valid PCI location. For example, bus 3,
    /// device 0, function 0 gives "PCI 3:0:0".
    /// </summary>
    public static string? PhysicalKey(string? udid,int bus,int device,int function) => AmdIdentity(udid) && bus is >= 0 and <= 255 && device is >= 0 and <= 31 && function is >= 0 and <= 7 ? $"PCI {bus}:{device}:{function}" : null;
    /// <summary>
    /// The nullable result fields stay null when Read never tried that query for the adapter.
    /// </summary>
    public sealed record Diagnostic(string Hardware,int Bus,int Device,int Function,string Pnp,int CapabilityResult,int Supported,int Version,int? TemperatureResult,int? MetricsResult,int? EdgeSupported);
    public static (HardwareSensor[] Sensors,string? Error,Diagnostic[] Diagnostics) Read(){var sensors=new List<HardwareSensor>(); var diags=new List<Diagnostic>(); nint ctx=0,adapters=0; int allocationBudget=0;
        // Each request must be between 1 byte and 1 MiB. Interlocked.Add keeps a running total
        // across calls, so once it passes 4 MiB every later request gets 0.
        AllocationCallback allocator=size=>{try{if(size<=0||size>1048576||Interlocked.Add(ref allocationBudget,size)>AdlMaximumBytes)return 0;return Marshal.AllocHGlobal(size);}catch{return 0;}};
        // The allocator delegate must stay alive while native code may call it, which is why the
        // finally block calls GC.KeepAlive. A missing DLL maps to PROVIDER_UNAVAILABLE, and a
        // missing export maps to NOT_SUPPORTED.
        try{ if(ADL2_Main_Control_Create(allocator,1,ref ctx)!=0||ctx==0)return([],"SENSOR_PROVIDER_FAILED",[]);
            // An adapter count outside 1..32 is treated as a provider failure, which caps the
            // buffer at 32 records.
            int n=0; if(ADL2_Adapter_NumberOfAdapters_Get(ctx,ref n)!=0||n is <1 or >32)return([],"SENSOR_PROVIDER_FAILED",[]);
            // The buffer is zeroed so that fields the driver leaves alone read as empty strings
            // and zeros.
            int size=AdapterStructureBytes; adapters=Marshal.AllocHGlobal(size*n); Marshal.Copy(new byte[size*n],0,adapters,size*n);
            // Each record's first int, the Size field, is set before the call. With n=2 this
            // writes at offsets 0 and size.
            for(int i=0;i<n;i++)Marshal.WriteInt32(adapters,i*size,size);
            if(ADL2_Adapter_AdapterInfo_Get(ctx,adapters,size*n)!=0)return([],"SENSOR_PROVIDER_FAILED",[]);
            var identities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<n;i++){var a=Marshal.PtrToStructure<AdapterV8>(IntPtr.Add(adapters,i*size));
                var key=PhysicalKey(a.Udid,a.Bus,a.Device,a.Function);
                // Only the first entry for each PCI location is kept, compared case-insensitively.
                // Later entries with the same key are skipped.
                if(a.Present!=1||a.Exist!=1||a.Index<0||key is null||!identities.Add(key))continue;
                // Names that are empty after trimming, longer than 100 characters or contain
                // control characters are skipped.
                string? name=a.Name?.Trim(); if(string.IsNullOrEmpty(name)||name.Length>100||name.Any(char.IsControl))continue;
                var display=$"{name} [{key}]";
                // If the Overdrive N reading succeeds, or no query runs, the ODN label stays in
                // place.
                double? temperature=null; string label="GPU edge · ADL ODN";
                try{int supported=0,enabled=0,version=0;int? temperatureResult=null,metricsResult=null,edgeSupported=null;
                    // Prefer ADL2 Overdrive N with ODN_TEMPERATURE_TYPE_EDGE == 1 on v7/v8 and
                    // fall back to the Overdrive 5 edge reading. Both paths are read-only temperature queries.
                    var capabilityResult=ADL2_Overdrive_Caps(ctx,a.Index,ref supported,ref enabled,ref version);
                    if(capabilityResult==0&&supported==1){
                        // The int.MinValue start value makes Celsius return null if the driver
                        // leaves the out-value untouched.
                        if(version is 7 or 8){int milliDegrees=int.MinValue; temperatureResult=ADL2_OverdriveN_Temperature_Get(ctx,a.Index,1,ref milliDegrees); temperature=Celsius(temperatureResult.Value,milliDegrees);}
                        // The label switches to OD5 even when this reading also fails, unless the
                        // PMLog step below replaces it.
                        if(temperature is null){var od5=new TemperatureV8{Size=Marshal.SizeOf<TemperatureV8>(),Value=int.MinValue}; temperatureResult=ADL2_Overdrive5_Temperature_Get(ctx,a.Index,0,ref od5); temperature=Celsius(temperatureResult.Value,od5.Value); label="GPU edge · ADL OD5";}
                    }
                    // The PMLog query depends only on the version that Overdrive_Caps wrote, not
                    // on its result code.
                    if(version>=8){ try{ var metrics=new PmLogV9{Size=MetricsStructureBytes,Values=new PmSensorV9[256]}; metricsResult=ADL2_New_QueryPMLogData_Get(ctx,a.Index,ref metrics);
                        // Edge support is kept for the diagnostic even when an earlier query
                        // already supplied the temperature.
                        edgeSupported=metrics.Values[8].Supported; if(temperature is null){temperature=MetricValue(metricsResult.Value,edgeSupported.Value,metrics.Values[8].Value); label="GPU edge · ADL PMLog[8]";}
                        // A sensor is added only when the query succeeded and the slot is marked
                        // supported. Its value can still be null if MetricValue rejects it as out
                        // of range.
                        foreach(var (index,sensorLabel,load) in new[]{(9,"GPU memory · ADL PMLog[9]",false),(27,"GPU hotspot · ADL PMLog[27]",false),(19,"GPU activity · ADL PMLog[19]",true),(20,"GPU memory activity · ADL PMLog[20]",true)}){var s=metrics.Values[index];if(metricsResult==0&&s.Supported==1)sensors.Add(new(display,sensorLabel,load?"LOAD":"TEMPERATURE",MetricValue(metricsResult.Value,s.Supported,s.Value,load),load?"%":"C","amd_adl"));}
                    }catch(EntryPointNotFoundException){metricsResult=-8;}}
                    // If an exception reaches the bare catch before this line, the adapter gets no
                    // diagnostic record.
                    diags.Add(new Diagnostic(display,a.Bus,a.Device,a.Function,a.Pnp,capabilityResult,supported,version,temperatureResult,metricsResult,edgeSupported));
                }catch{}
                // Every adapter that passes the filters adds an edge sensor, even with a null
                // value, so a non-empty list means at least one adapter was accepted.
                sensors.Add(new(display,label,"TEMPERATURE",temperature,"C","amd_adl"));}
            // PROVIDER_UNAVAILABLE here means that no adapter passed the filters.
            return(sensors.ToArray(),sensors.Count>0?null:"PROVIDER_UNAVAILABLE",diags.ToArray());
        }catch(DllNotFoundException){return([],"PROVIDER_UNAVAILABLE",[]);}
        catch(EntryPointNotFoundException){return(sensors.ToArray(),"NOT_SUPPORTED",diags.ToArray());}
        catch{return(sensors.ToArray(),"SENSOR_PROVIDER_FAILED",diags.ToArray());}
        finally{if(adapters!=0)Marshal.FreeHGlobal(adapters);if(ctx!=0)try{ADL2_Main_Control_Destroy(ctx);}catch{} GC.KeepAlive(allocator);}
    }
}
