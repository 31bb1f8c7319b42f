/*
 * Collects temperature and load sensors through LibreHardwareMonitor, but only when the PawnIO
 * driver is installed at version 2.0 or later and its device can be opened. Read checks the
 * installation first, then opens the device to tell a permission problem apart from other
 * failures. Only then does it open a Computer and pass its hardware to Collect. Collect walks any
 * ISensorHardware tree under fixed limits and hands the devices, samples and a partial flag to
 * LocalSensorProvider.Project.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class EmbeddedSensorProvider
{
	[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint mode,uint flags,IntPtr template);

	/// <summary>
	/// A missing driver, missing version or version below 2.0 gives SENSORS_UNAVAILABLE. Otherwise
	/// an opened device gives null, error 5 gives PERMISSION_REQUIRED, and anything else gives
	/// SENSOR_PROVIDER_FAILED. For example, version 2.1 with error 2 gives a provider failure.
	/// </summary>
	public static string? Availability(bool installed,Version? version,bool deviceOpened,int error)=>installed&&version is not null&&version>=new Version(2,0)?deviceOpened?null:error==5?"PERMISSION_REQUIRED":"SENSOR_PROVIDER_FAILED":"SENSORS_UNAVAILABLE";

	public static LocalSensorResult Read()
	{
		if(!OperatingSystem.IsWindows())return new(Array.Empty<HardwareSensor>(),"NOT_SUPPORTED",null);
		// With deviceOpened false, only the SENSORS_UNAVAILABLE outcome is acted on here; the
		// device check follows.
		string? preAvailability=Availability(LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled,LibreHardwareMonitor.PawnIo.PawnIo.Version,false,0);
		if(preAvailability=="SENSORS_UNAVAILABLE")return new(Array.Empty<HardwareSensor>(),preAvailability,null);
		const uint GenericWriteAndRead=0xC0000000,ShareReadWrite=3,OpenExisting=3;
		using var handle=CreateFile(@"\\?\GLOBALROOT\Device\PawnIO",GenericWriteAndRead,ShareReadWrite,IntPtr.Zero,OpenExisting,0,IntPtr.Zero);
		// The error is read right after CreateFile so that it belongs to that call.
		int error=Marshal.GetLastWin32Error();
		string? availability=Availability(true,LibreHardwareMonitor.PawnIo.PawnIo.Version,!handle.IsInvalid,error);
		if(availability is not null)return new(Array.Empty<HardwareSensor>(),availability,null);
		var computer=new LibreHardwareMonitor.Hardware.Computer{IsCpuEnabled=true,IsMotherboardEnabled=true,IsGpuEnabled=true,IsMemoryEnabled=true};
		try{computer.Open();return Collect(computer.Hardware.Select(h=>new HardwareAdapter(h)));}
		catch(UnauthorizedAccessException){return new(Array.Empty<HardwareSensor>(),"PERMISSION_REQUIRED",null);} 
		catch{return new(Array.Empty<HardwareSensor>(),"SENSOR_PROVIDER_FAILED",null);} 
		finally{try{computer.Close();}catch{}}
	}

	public static LocalSensorResult Collect(IEnumerable<ISensorHardware>roots)
	{
		var devices=new List<LocalSensorProvider.LocalHardware>();var samples=new List<LocalSensorProvider.LocalSensor>();var seen=new HashSet<string>();bool partial=false;int visited=0;
		void Visit(ISensorHardware hardware,int depth)
		{
			// At most 128 nodes and a depth of 8 are visited; anything beyond that sets partial.
			if(++visited>128||depth>8){partial=true;return;}
			try
			{
				string id=hardware.Identifier;
				// A repeated identifier is skipped, which also stops cycles in the hardware tree.
				if(!seen.Add(id)){partial=true;return;}
				hardware.Update();devices.Add(new(id,hardware.Name+" ["+id+"]"));
				foreach(var reading in hardware.Readings.Take(257))
				{
					// Samples are capped at 256 across all hardware, not per node.
					if(samples.Count>=256){partial=true;break;}
					samples.Add(new(id,reading.Name,reading.Type,reading.Value));
				}
			}
			catch{partial=true;}
			// Children are still visited when this node's update or readings failed.
			try{foreach(var child in hardware.Children.Take(129))Visit(child,depth+1);}catch{partial=true;}
		}
		try{foreach(var root in roots.Take(129))Visit(root,0);}catch{partial=true;}
		return LocalSensorProvider.Project(devices,samples,partial);
	}

	public sealed record Reading(string Name,string Type,double?Value);
	public interface ISensorHardware{string Identifier{get;}string Name{get;}void Update();IEnumerable<Reading>Readings{get;}IEnumerable<ISensorHardware>Children{get;}}
	/// <summary>
	/// Only Temperature and Load sensors are exposed, and sub-hardware is wrapped the same way.
	/// </summary>
	private sealed class HardwareAdapter(LibreHardwareMonitor.Hardware.IHardware hardware):ISensorHardware{public string Identifier=>hardware.Identifier.ToString();public string Name=>hardware.Name;public void Update()=>hardware.Update();public IEnumerable<Reading>Readings=>hardware.Sensors.Where(s=>s.SensorType is LibreHardwareMonitor.Hardware.SensorType.Temperature or LibreHardwareMonitor.Hardware.SensorType.Load).Select(s=>new Reading(s.Name,s.SensorType.ToString(),s.Value));public IEnumerable<ISensorHardware>Children=>hardware.SubHardware.Select(h=>new HardwareAdapter(h));}
}
