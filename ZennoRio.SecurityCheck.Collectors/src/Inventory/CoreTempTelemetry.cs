/*
 * Reads CPU temperatures from the Core Temp shared-memory mapping and reports one hottest-core
 * sensor per CPU, each with an availability code. Read finds running processes named "Core Temp"
 * or "CoreTemp" and tries the extended mapping name, then the original one. For each name it opens
 * the Global name first, then the name in that process's session through NtOpenSection, then the
 * local name. ReadMapping copies the view, and Parse checks the header and converts the per-core
 * floats. ValidSensor accepts a sensor only if it has the shape Parse produces.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class CoreTempTelemetry
{
	public const string Source = "core_temp_shmem";
	public const string SensorName = "Hottest reported core · Core Temp shared memory";
	/// <summary>
	/// The extended layout is the original 2688 bytes plus a 4-byte field at offset 2688, which
	/// Parse requires to be at least 1.
	/// </summary>
	public const int OriginalBytes = 2688, ExtendedHeaderBytes = 2692;
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]private static extern SafeFileHandle OpenFileMapping(uint access,bool inherit,string name);
	[DllImport("kernel32.dll",SetLastError=true)]private static extern nint MapViewOfFile(SafeFileHandle handle,uint access,uint high,uint low,nuint bytes);
	[DllImport("kernel32.dll")]private static extern bool UnmapViewOfFile(nint address);
	[DllImport("ntdll.dll")]private static extern int NtOpenSection(out SafeFileHandle handle,uint access,ref ObjectAttributes attributes);
	[StructLayout(LayoutKind.Sequential)]private struct UnicodeString{public ushort Length,MaximumLength;public IntPtr Buffer;}
	[StructLayout(LayoutKind.Sequential)]private struct ObjectAttributes{public int Length;public IntPtr RootDirectory,ObjectName;public uint Attributes;public IntPtr SecurityDescriptor,SecurityQualityOfService;}
	/// <summary>
	/// A null value passes, but any other value must be finite and strictly between 0 and 150. The
	/// hardware label allows CPU 1 to 64, matching Parse's cap of 64 CPUs.
	/// </summary>
	public static bool ValidSensor(HardwareSensor sensor)=>sensor.Source==Source&&sensor.Kind=="TEMPERATURE"&&sensor.Unit=="C"&&sensor.Name==SensorName&&(sensor.Value is not {} value||double.IsFinite(value)&&value>0&&value<150)&&Regex.IsMatch(sensor.Hardware,@"^CPU ([1-9]|[1-5][0-9]|6[0-4]) \[Core Temp shared memory\]$");
	public static (HardwareSensor[] Sensors,string? Availability)Parse(ReadOnlySpan<byte>bytes,bool extended)
	{
		if(bytes.Length<(extended?ExtendedHeaderBytes:OriginalBytes))return([],"SENSOR_PROVIDER_FAILED");
		// The core count is a little-endian uint at offset 1536 and the CPU count is at 1540.
		uint cores=BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(1536,4)),cpus=BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(1540,4));
		var fahrenheit=bytes[2684];var deltaToTjMax=bytes[2685];
		// Capping cores*cpus at 256 means the last float ends at offset 1544+4*256 = 2568,
		// inside the 2688-byte minimum. Both flags must be 0 or 1.
		if(cores is>256 or 0||cpus is 0 or>128||cores*cpus>256||fahrenheit>1||deltaToTjMax>1||(extended&&BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(OriginalBytes,4))<1))return([],"SENSOR_PROVIDER_FAILED");
		// When both the Fahrenheit flag and the delta-to-TjMax flag are set, no conversion is
		// attempted.
		if(fahrenheit==1&&deltaToTjMax==1)return([],"NOT_SUPPORTED");
		// Only the first 64 CPUs are reported, so a larger count marks the result as incomplete
		// from the start.
		var sensors=new List<HardwareSensor>();var hadInvalid=cpus > 64;
		for(int cpu=0;cpu<Math.Min(cpus,64);cpu++)
		{
			double? peak=null;
			for(int core=0;core<cores;core++)
			{
				// Floats are stored CPU-major from offset 1544. With cores=4, CPU 1 core 2 is
				// index 1*4+2=6, at offset 1544+24=1568.
				double value=BitConverter.ToSingle(bytes.Slice(1544+4*(cpu*(int)cores+core),4));
				// Converts Fahrenheit to Celsius, for example 122 becomes (122-32)*5/9 = 50.
				if(fahrenheit==1)value=(value-32)*5/9;
				// In delta mode the stored value is the distance below that CPU's TjMax, a uint at
				// 1024+4*cpu. For example, TjMax 100 and delta 35 give 65. A TjMax of 0 or above
				// 150, or a delta outside 0..TjMax, skips the core.
				if(deltaToTjMax==1) { uint tjMax=BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(1024+4*cpu,4)); if(tjMax is>150 or 0||!double.IsFinite(value)||value<0||value>tjMax){hadInvalid=true;continue;}value=tjMax-value; }
				// Only readings strictly between 0 and 150 count toward the peak, which keeps the
				// highest one.
				if(!double.IsFinite(value)||value<=0||value>=150)hadInvalid=true;else peak=peak is null?value:Math.Max(peak.Value,value);
			}
			// A CPU with no valid core produces no sensor. Labels are 1-based and values are
			// rounded to one decimal.
			if(peak is {} reading)sensors.Add(new($"CPU {cpu+1} [Core Temp shared memory]",SensorName,"TEMPERATURE",Math.Round(reading,1),"C",Source));else hadInvalid=true;
		}
		// A null availability means every CPU and core gave a usable value.
		return(sensors.ToArray(),sensors.Count==0?"SENSOR_VALUES_UNAVAILABLE":hadInvalid?"SENSOR_VALUES_UNAVAILABLE":null);
	}
	private static SafeFileHandle OpenNative(int session,string name)
	{
		// Any other name, or a session outside 0..65535, yields an invalid handle, which Read
		// treats as not opened.
		if(session<0||session>65535||name is not("CoreTempMappingObjectEx"or"CoreTempMappingObject"))return new(IntPtr.Zero,true);
		// Names the section in the object-manager namespace of the given session, so mappings
		// created in another session can be reached.
		string path=$@"\Sessions\{session}\BaseNamedObjects\{name}";
		nint text=Marshal.StringToHGlobalUni(path),unicode=Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
		try
		{
			// UNICODE_STRING lengths are in bytes; Length excludes the terminator and
			// MaximumLength includes it.
			Marshal.StructureToPtr(new UnicodeString{Length=checked((ushort)(path.Length*2)),MaximumLength=checked((ushort)((path.Length+1)*2)),Buffer=text},unicode,false);
			// 0x40 is OBJ_CASE_INSENSITIVE.
			var attributes=new ObjectAttributes{Length=Marshal.SizeOf<ObjectAttributes>(),ObjectName=unicode,Attributes=0x40};
			// A negative NTSTATUS means failure, and the caller then gets an invalid handle
			// instead of a null.
			if(NtOpenSection(out var handle,4,ref attributes)<0){handle?.Dispose();return new(IntPtr.Zero,true);}return handle;
		}
		finally{Marshal.FreeHGlobal(unicode);Marshal.FreeHGlobal(text);}
	}
	private static byte[]? ReadMapping(SafeFileHandle handle,int size)
	{
		// Maps exactly size bytes read-only (access 4). An invalid handle or a failed map returns
		// null.
		if(handle.IsInvalid)return null;nint view=MapViewOfFile(handle,4,0,0,(nuint)size);if(view==IntPtr.Zero)return null;
		try
		{
			// Two copies are taken so that a view that changes between them is rejected rather
			// than parsed.
			var first=new byte[size];var second=new byte[size];Marshal.Copy(view,first,0,size);Marshal.Copy(view,second,0,size);
			return first.AsSpan().SequenceEqual(second)?second:null;
		}
		finally{UnmapViewOfFile(view);}
	}
	public static (HardwareSensor[] Sensors,string? Availability)Read()
	{
		if(!OperatingSystem.IsWindows())return([],"NOT_SUPPORTED");
		var processes=new List<Process>();bool handleAttempted=false;
		try
		{
			processes.AddRange(Process.GetProcessesByName("Core Temp"));processes.AddRange(Process.GetProcessesByName("CoreTemp"));
			// No matching process means the sensors are unavailable, and more than 8 processes is
			// treated as a provider failure.
			if(processes.Count==0)return([],"SENSORS_UNAVAILABLE");if(processes.Count>8)return([],"SENSOR_PROVIDER_FAILED");
			using var current=Process.GetCurrentProcess();int currentSession=current.SessionId;
			foreach(var process in processes)
			{
				if(process.HasExited)continue;
				foreach(string name in new[]{"CoreTempMappingObjectEx","CoreTempMappingObject"})
				{
					// The expected size follows the name: extended mappings need 2692 bytes,
					// original ones 2688.
					int size=name.EndsWith("Ex",StringComparison.Ordinal)?ExtendedHeaderBytes:OriginalBytes;
					using var global=OpenFileMapping(4,false,@"Global\"+name);
					// Falls back to the target process's session only if the Global name could not
					// be opened.
					using var peer=global.IsInvalid?OpenNative(process.SessionId,name):new(IntPtr.Zero,true);
					// The plain local name is tried last, and only when the process runs in this
					// process's own session.
					using var local=global.IsInvalid&&peer.IsInvalid&&process.SessionId==currentSession?OpenFileMapping(4,false,name):new(IntPtr.Zero,true);
					// handleAttempted records whether any mapping opened. The chosen handle is one
					// of the three using variables, so all are disposed at the end of each
					// iteration.
					var handle=!global.IsInvalid?global:!peer.IsInvalid?peer:local;handleAttempted|=!handle.IsInvalid;var bytes=ReadMapping(handle,size);
					// The first successful read is parsed and returned, even if Parse then reports
					// a failure; the process is re-checked so data from an exited process is not
					// used.
					if(bytes is not null&&!process.HasExited)return Parse(bytes,name.EndsWith("Ex",StringComparison.Ordinal));
				}
			}
			// If a mapping opened but no view could be read, the provider is reported as failed;
			// if nothing opened, permission is assumed to be missing.
			return([],handleAttempted?"SENSOR_PROVIDER_FAILED":"PERMISSION_REQUIRED");
		}
		catch(UnauthorizedAccessException){return([],"PERMISSION_REQUIRED");}
		catch{return([],"SENSOR_PROVIDER_FAILED");}
		finally{foreach(var process in processes)process.Dispose();}
	}
}
