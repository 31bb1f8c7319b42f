/*
 * Reads temperatures from graphics adapters through the native ControlLib.dll and returns them as
 * HardwareSensor records plus a status code. Read drives everything through IApi. It initializes,
 * lists device handles in two calls (first the count, then the handles), filters each device by
 * its properties, lists that device's temperature sensors the same way, maps each sensor type to a
 * fixed label and reads the value. NativeApi is the default IApi: it loads the library, binds its
 * exports to delegates and turns native structs into Device records. Read closes and disposes that
 * loader in its finally block.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>Published Intel GPU temperature telemetry.</summary>
public static class IntelGpuTelemetry
{
    /// <summary>Intel IGCL unsupported API version.</summary>
    public const uint UnsupportedVersion=0x40000009;
    /// <summary>Intel IGCL unsupported feature.</summary>
    public const uint UnsupportedFeature=0x4000000A;
    /// <summary>Intel IGCL permission denied.</summary>
    public const uint PermissionDenied=0x40000006;
    /// <summary>Published display name for a temperature sensor type.</summary>
    public static string?SensorName(uint type)=>type switch{0=>"Device maximum temperature · IGCL",1=>"GPU maximum temperature · IGCL",2=>"GPU memory maximum temperature · IGCL",3=>"Device minimum temperature · IGCL",4=>"GPU minimum temperature · IGCL",5=>"GPU memory minimum temperature · IGCL",_=>null};
    /// <summary>Complete protocol sensor validity, including adapter-only hardware names.</summary>
    public static bool ValidSensor(HardwareSensor s)=>s.Source=="intel_igcl"&&s.Kind=="TEMPERATURE"&&Enumerable.Range(0,6).Any(i=>SensorName((uint)i)==s.Name)&&Regex.IsMatch(s.Hardware,@"\A.{1,99} \[PCI [0-9a-f]{2}:[0-1][0-9a-f]\.[0-7]\]\z",RegexOptions.IgnoreCase);
    /// <summary>Rounds only a successful finite temperature value within the accepted range.</summary>
    public static double?Value(uint result,double raw)=>result==0&&double.IsFinite(raw)&&raw>=-50&&raw<=200?Math.Round(raw,3):null;
    /// <summary>
    /// Name arrives trimmed and printable. Bus, PciDevice and Function form the bus:device.function
    /// text that Read uses to reject duplicate adapters and that ValidSensor's hardware pattern
    /// expects.
    /// </summary>
    public sealed record Device(string Name,uint Vendor,uint DeviceId,byte Bus,byte PciDevice,byte Function);
    /// <summary>
    /// Only these two codes count as "not supported"; PermissionDenied and every other nonzero code
    /// are handled separately.
    /// </summary>
    private static bool IsUnsupported(uint result)=>result is UnsupportedVersion or UnsupportedFeature;
    /// <summary>Restricted read-only IGCL ABI v1 direct P/Invoke loader.</summary>
    public static(HardwareSensor[]Sensors,string?CollectionError)Read(IApi?supplied=null)
    {
        // A supplied api is never disposed here; only a NativeApi created on this line is disposed
        // in finally.
        IApi api=supplied??new NativeApi();
        var sensors=new List<HardwareSensor>();
        // malformed outranks the other flags: once set, the final status is SENSOR_PROVIDER_FAILED
        // even if sensors were read.
        var malformed=false;var closeable=false;var unsupported=false;
        try
        {
            var result=api.Initialize();
            if(result!=0)return([],result==PermissionDenied?"PERMISSION_REQUIRED":IsUnsupported(result)?"NOT_SUPPORTED":"SENSOR_PROVIDER_FAILED");
            // closeable is set only after a successful Initialize, so finally does not call Close
            // after a failed start.
            closeable=true;uint count=0;
            // Passing null handles asks only for the count, which is capped at 16 before any array
            // is allocated.
            if(api.Devices(ref count,null)!=0||count>16)return([],"SENSOR_PROVIDER_FAILED");
            if(count==0)return([],"NOT_SUPPORTED");var devices=new nint[(int)count];var suppliedDevices=count;
            // suppliedDevices holds the array length, so a second reply that claims more handles than were
            // allocated fails instead of being read past the array.
            if(api.Devices(ref count,devices)!=0||count>suppliedDevices)return([],"SENSOR_PROVIDER_FAILED");var hardware=new HashSet<string>();
            var prior=new HashSet<nint>();
            // Take(count) reads only the handles the second call reported, which may be fewer than
            // were allocated.
            foreach(var device in devices.Take((int)count))
            {
                try
                {
                    // A zero or repeated handle skips only this device; the rest are still
                    // processed.
                    if(device==0||!prior.Add(device)){malformed=true;continue;}
                    result=api.Properties(device,out var properties);
                    if(IsUnsupported(result)){unsupported=true;continue;}
                    // The name must be 1 to 99 characters with no control characters and no
                    // secret-like "key:" text, because it becomes the Hardware string that
                    // ValidSensor limits to 1 to 99 characters.
                    if(result!=0||properties is null||properties.Vendor!=0x8086||properties.DeviceId==0||properties.PciDevice>0x1F||properties.Function>7||properties.Name.Length is<1 or>99||properties.Name.Any(char.IsControl)||Regex.IsMatch(properties.Name,@"(?:password|passphrase|token|cookie|credential|api.?key)\s*[:=]",RegexOptions.IgnoreCase))
                    {malformed=true;continue;}
                    // Example: Bus 3, PciDevice 0, Function 0 gives "03:00.0". The 0x1F bound
                    // above keeps the device part within the [0-1][0-9a-f] range ValidSensor
                    // accepts.
                    var pci=$"{properties.Bus:x2}:{properties.PciDevice:x2}.{properties.Function}";
                    // A second device at an already-seen PCI address is dropped, and the first one
                    // stays.
                    if(!hardware.Add(pci)){malformed=true;continue;}
                    var name=$"{properties.Name} [PCI {pci}]";
                    count=0;result=api.Sensors(device,ref count,null);
                    if(IsUnsupported(result)){unsupported=true;continue;}
                    if(result!=0||count>16){malformed=true;continue;}
                    // A device with no sensors counts as unsupported, not malformed.
                    if(count==0){unsupported=true;continue;}
                    var subdevices=new nint[(int)count];var suppliedSubdevices=count;
                    result=api.Sensors(device,ref count,subdevices);
                    if(result!=0||count>suppliedSubdevices){malformed=true;continue;}
                    // types maps each sensor type to its index in sensors, so a repeated type can
                    // find the earlier entry.
                    var types=new Dictionary<uint,int>();var priorSubdevices=new HashSet<nint>();
                    foreach(var subdevice in subdevices.Take((int)count))
                    {
                        try
                        {
                            if(subdevice==0||!priorSubdevices.Add(subdevice)){malformed=true;continue;}
                            result=api.SensorType(subdevice,out var type);
                            if(IsUnsupported(result)){unsupported=true;continue;}
                            if(result!=0){malformed=true;continue;}
                            var label=SensorName(type);
                            if(label is null){unsupported=true;continue;}
                            // On a repeated type, the earlier reading is set to null but kept, so
                            // neither conflicting value is published.
                            if(types.TryGetValue(type,out var existing)){sensors[existing]=sensors[existing] with{Value=null};malformed=true;continue;}
                            // Example: result 0 and raw 45.12345 give 45.123. A failed or
                            // out-of-range read still adds the sensor, with a null value.
                            types.Add(type,sensors.Count);result=api.Temperature(subdevice,out var raw);var value=Value(result,raw);
                            sensors.Add(new(name,label,"TEMPERATURE",value,"C","intel_igcl"));
                            // An unsupported read leaves a null value without a fault. Any other
                            // failure, or a success whose value Value rejected, sets malformed.
                            if(result!=0&&!IsUnsupported(result)||result==0&&value==null)malformed=true;
                        }
                        catch
                        {
                            // An exception from one sensor is recorded, and the loop moves on to
                            // the next.
                            malformed=true;
                        }
                    }
                }
                catch
                {
                    malformed=true;
                }
            }
            // The output is capped at 64 entries, and overflow counts as malformed.
            if(sensors.Count>64)malformed=true;
            return(sensors.Take(64).ToArray(),malformed?"SENSOR_PROVIDER_FAILED":sensors.Count==0&&unsupported?"NOT_SUPPORTED":sensors.Count==0?"NOT_SUPPORTED":null);
        }
        catch(UnauthorizedAccessException)
        {
            // Sensors collected before the exception are still returned.
            return (sensors.ToArray(),"PERMISSION_REQUIRED");
        }
        catch(DllNotFoundException)
        {
            // Raised by NativeApi.Initialize on non-Windows or 32-bit processes, or when the file
            // is absent.
            return ([],"PROVIDER_UNAVAILABLE");
        }
        catch(EntryPointNotFoundException)
        {
            // NativeLibrary.GetExport throws this when an export is missing.
            return (sensors.ToArray(),"NOT_SUPPORTED");
        }
        catch
        {
            return (sensors.ToArray(),"SENSOR_PROVIDER_FAILED");
        }
        finally
        {
            // Errors from Close are swallowed so they cannot replace the result already being
            // returned.
            if(closeable)
                try
                {
                    api.Close();
                }
                catch
                {
                }

            // Dispose calls Close again, but NativeApi.Close zeroes api first, so the second call
            // returns 0 without a native call.
            if(api is NativeApi loader)
            {
                loader.Dispose();
            }
        }
    }
    public interface IApi
    {
        uint Initialize();
        uint Close();
        uint Devices(ref uint count,nint[]?handles);
        uint Properties(nint device,out Device?value);
        /// <summary>Temperature sensor count and handle enumeration.</summary>
        uint Sensors(nint device,ref uint count,nint[]?handles);
        uint SensorType(nint sensor,out uint type);
        uint Temperature(nint sensor,out double value);
    }
    /// <summary>
    /// These cdecl delegates mirror the native exports. One CtlEnumerate type serves both device
    /// and sensor enumeration.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlInit(ref InitArgs p0,out nint p1);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlClose(nint p0);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlEnumerate(nint p0,ref uint p1,[Out]nint[]?p2);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlGetDeviceProperties(nint p0,ref DeviceProperties p1);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlTemperatureGetProperties(nint p0,ref TemperatureProperties p1);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint CtlTemperatureGetState(nint p0,out double p1);
    public struct InitArgs
    {
        public uint Size;public byte Version;public uint AppVersion,Flags,SupportedVersion;public Guid ApplicationUid;
    }
    public struct Bdf
    {
        public byte Bus,Device,Function;
    }
    public struct Firmware
    {
        public ulong Major,Minor,Build;
    }
    public struct DeviceProperties
    {
        /// <summary>
        /// Name and Reserved are fixed-length inline arrays. Properties allocates them at exactly
        /// 100 and 108 bytes before the call, as marshalling needs arrays of that size.
        /// </summary>
        public uint Size;public byte Version;public nint DeviceId;public uint DeviceIdSize,DeviceType,SupportedFunctions;public ulong DriverVersion;public Firmware FirmwareVersion;public uint Vendor,PciDevice,Revision,EuPerSubSlice,SubSlices,Slices;[MarshalAs(UnmanagedType.ByValArray,SizeConst=100)]public byte[]?Name;public uint AdapterFlags,Frequency;public ushort Subsystem,SubsystemVendor;public Bdf AdapterBdf;public uint XeCores;[MarshalAs(UnmanagedType.ByValArray,SizeConst=108)]public byte[]?Reserved;
    }
    public struct TemperatureProperties
    {
        public uint Size;public byte Version;public uint Type;public double MaxTemperature;
    }
    private sealed class NativeApi:IApi,IDisposable
    {
        /// <summary>
        /// All delegates are bound in Initialize. api holds the handle from init and is zero before
        /// init and after Close.
        /// </summary>
        private nint library,api;private CtlInit init=null!;private CtlClose close=null!;private CtlEnumerate devices=null!;private CtlEnumerate sensors=null!;private CtlGetDeviceProperties properties=null!;private CtlTemperatureGetProperties sensorProperties=null!;private CtlTemperatureGetState temperature=null!;
        private T Export<T>(string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name));
        public uint Initialize()
        {
            if(!OperatingSystem.IsWindows()||!Environment.Is64BitProcess)throw new DllNotFoundException();
            var path=Path.Combine(Environment.SystemDirectory,"ControlLib.dll");
            if(!File.Exists(path))throw new DllNotFoundException();
            // NvmlLibrary.ValidateInstalledFile runs on the full path before loading, and any
            // exception it throws reaches Read's handlers.
            NvmlLibrary.ValidateInstalledFile(path);library=NativeLibrary.Load(path,typeof(IntelGpuTelemetry).Assembly,DllImportSearchPath.System32);
            init=Export<CtlInit>("ctlInit");close=Export<CtlClose>("ctlClose");devices=Export<CtlEnumerate>("ctlEnumerateDevices");properties=Export<CtlGetDeviceProperties>("ctlGetDeviceProperties");sensors=Export<CtlEnumerate>("ctlEnumTemperatureSensors");sensorProperties=Export<CtlTemperatureGetProperties>("ctlTemperatureGetProperties");temperature=Export<CtlTemperatureGetState>("ctlTemperatureGetState");
            // AppVersion is 1<<16|1 = 65537. A success is kept only if api is nonzero and
            // SupportedVersion's upper 16 bits equal 1. Otherwise Read sees UnsupportedVersion and
            // leaves closeable false, but Dispose still closes a nonzero api.
            var args=new InitArgs{Size=(uint)Marshal.SizeOf<InitArgs>(),AppVersion=1<<16|1,Flags=1,ApplicationUid=Guid.Empty};var result=init(ref args,out api);if(result==0&&(api==0||args.SupportedVersion>>>16!=1))return UnsupportedVersion;return result;
        }
        /// <summary>
        /// api is cleared before the native call, so repeated calls return 0.
        /// </summary>
        public uint Close(){if(api==0)return 0;var value=api;api=0;return close(value);}
        public uint Devices(ref uint count,nint[]?handles)=>devices(api,ref count,handles);
        public uint Properties(nint handle,out Device?value)
        {
            // An 8-byte buffer receives the device id; finally frees it on every path.
            value=null;var raw=Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt64(raw,0);var info=new DeviceProperties{Size=(uint)Marshal.SizeOf<DeviceProperties>(),Version=2,DeviceId=raw,DeviceIdSize=8,Name=new byte[100],Reserved=new byte[108]};
                var result=properties(handle,ref info);
                if(result!=0)return result;
                // Filtered-out devices return UnsupportedFeature, so Read treats them as
                // unsupported rather than malformed.
                if(info.DeviceType!=1||info.Vendor!=0x8086||info.PciDevice==0||info.AdapterBdf.Device>0x1F||info.AdapterBdf.Function>7)return UnsupportedFeature;
                // end is the index of the first zero byte; 0 means an empty name.
                var end=Array.IndexOf(info.Name!,(byte)0);
                // With no terminator within 100 bytes, end is -1. This code is not one of those in
                // IsUnsupported, so Read treats the device as malformed.
                if(end<=0||info.Name!.Take(end).Any(b=>b<0x20||b>0x7E))return 0x40000012;
                // Trimming can shorten the name, and Read then checks its length again.
                value=new(Encoding.ASCII.GetString(info.Name!,0,end).Trim(),info.Vendor,info.PciDevice,info.AdapterBdf.Bus,info.AdapterBdf.Device,info.AdapterBdf.Function);
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(raw);
            }
        }
        public uint Sensors(nint handle,ref uint count,nint[]?handles)=>sensors(handle,ref count,handles);
        public uint SensorType(nint handle,out uint type)
        {
            var value=new TemperatureProperties{Size=(uint)Marshal.SizeOf<TemperatureProperties>()};
            // type is copied even on failure, but Read ignores it unless the result is 0.
            var result=sensorProperties(handle,ref value);type=value.Type;
            return result;
        }
        /// <summary>
        /// The raw value passes straight through; the range check and rounding happen in Value.
        /// </summary>
        public uint Temperature(nint handle,out double value)=>temperature(handle,out value);
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch
            {
            }

            // The library is freed only after Close, while the close delegate still points to
            // loaded code.
            if(library!=0)
            {
                NativeLibrary.Free(library);library=0;
            }
        }
    }
}
