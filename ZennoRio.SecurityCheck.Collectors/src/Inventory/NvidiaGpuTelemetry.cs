/*
 * Reads the temperature and load of each NVIDIA GPU by loading nvml.dll from the Windows system
 * folder at run time and binding its exports to cdecl delegates. Read checks the file, initializes
 * NVML and walks up to 16 devices. It labels each device as "name [PCI bus:device.function]" and
 * emits one temperature sensor and two load sensors for it. Any failure becomes an error code
 * returned beside whatever sensors were already gathered. ValidSensor accepts the labels, source
 * and hardware shape that Read builds.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>NVIDIA GPU temperature and load through the NVML library of the installed driver.</summary>
public static class NvidiaGpuTelemetry
{
    /// <summary>
    /// NVML return codes that Read maps to its own reasons; every call treats 0 as success.
    /// </summary>
    private const int NotSupported = 3, NoPermission = 4, DriverNotLoaded = 9;
    public const string Core = "GPU core · NVML", CoreLoad = "GPU core load · NVML", MemoryLoad = "GPU memory load · NVML";
    /// <summary>
    /// One delegate per NVML export used; Init also serves nvmlShutdown, which has the same
    /// signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Count(out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Handle(uint index, out nint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Name(nint device, [Out] byte[] name, uint length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Pci(nint device, out PciInfo info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Temperature(nint device, int sensor, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Utilization(nint device, out Rates value);
    /// <summary>
    /// Laid out field for field as the struct that nvmlDeviceGetPciInfo_v3 fills; only BusId is
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct PciInfo { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] LegacyBusId; public uint Domain, Bus, Device, PciDeviceId, PciSubSystemId; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] BusId; }
    /// <summary>
    /// Utilization percentages for the GPU core and its memory, as nvmlDeviceGetUtilizationRates
    /// fills them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Rates { public uint Gpu, Memory; }

    /// <summary>Only the three labels Read emits, with an adapter name as IntelGpuTelemetry builds it.</summary>
    public static bool ValidSensor(HardwareSensor s) => s.Source == "nvidia_nvml" && (s.Kind == "TEMPERATURE" && s.Name == Core || s.Kind == "LOAD" && s.Name is CoreLoad or MemoryLoad) && Regex.IsMatch(s.Hardware, @"\A.{1,99} \[PCI [0-9a-f]{2}:[0-1][0-9a-f]\.[0-7]\]\z", RegexOptions.IgnoreCase);

    /// <summary>
    /// The error is null only when at least one sensor was added and no device or reading was
    /// marked malformed.
    /// </summary>
    public static (HardwareSensor[] Sensors, string? Error) Read()
    {
        // These live outside the try so that the catch blocks can return what was gathered and
        // finally can release the library.
        var sensors = new List<HardwareSensor>();
        nint library = 0; Init? shutdown = null;
        var malformed = false;
        try
        {
            // Loaded as IntelGpuTelemetry loads its library: 64-bit Windows, the system folder only,
            // the file checked first.
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new DllNotFoundException();
            var path = Path.Combine(Environment.SystemDirectory, "nvml.dll");
            if (!File.Exists(path)) throw new DllNotFoundException();
            // A failed path check throws UnauthorizedAccessException, which the catch below turns
            // into PERMISSION_REQUIRED.
            NvmlLibrary.ValidateInstalledFile(path); library = NativeLibrary.Load(path, typeof(NvidiaGpuTelemetry).Assembly, DllImportSearchPath.System32);
            // GetExport throws EntryPointNotFoundException for a missing export, which ends as
            // NOT_SUPPORTED.
            T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
            var init = Export<Init>("nvmlInit_v2"); var stop = Export<Init>("nvmlShutdown"); var count = Export<Count>("nvmlDeviceGetCount_v2"); var handle = Export<Handle>("nvmlDeviceGetHandleByIndex_v2");
            var name = Export<Name>("nvmlDeviceGetName"); var pci = Export<Pci>("nvmlDeviceGetPciInfo_v3"); var temperature = Export<Temperature>("nvmlDeviceGetTemperature"); var utilization = Export<Utilization>("nvmlDeviceGetUtilizationRates");
            var result = init();
            // For example, init returning 4 gives PERMISSION_REQUIRED, 3 or 9 give NOT_SUPPORTED,
            // and any other non-zero code gives SENSOR_PROVIDER_FAILED.
            if (result != 0) return ([], result == NoPermission ? "PERMISSION_REQUIRED" : result is NotSupported or DriverNotLoaded ? "NOT_SUPPORTED" : "SENSOR_PROVIDER_FAILED");
            // Set only after a successful init, so finally never calls nvmlShutdown for a failed
            // one.
            shutdown = stop;
            // More than 16 devices is treated as a failure rather than truncated.
            if (count(out var devices) != 0 || devices > 16) return ([], "SENSOR_PROVIDER_FAILED");
            if (devices == 0) return ([], "NOT_SUPPORTED");
            var hardware = new HashSet<string>();
            for (uint index = 0; index < devices; index++)
            {
                try
                {
                    var text = new byte[96];
                    // Any failing call or null handle marks the run malformed and skips only this
                    // device.
                    if (handle(index, out var device) != 0 || device == 0 || name(device, text, (uint)text.Length) != 0 || pci(device, out var info) != 0) { malformed = true; continue; }
                    var end = Array.IndexOf(text, (byte)0);
                    // Without a zero byte in the 96-byte buffer the label is empty, and the check
                    // below rejects it.
                    var label = end > 0 ? Encoding.ASCII.GetString(text, 0, end).Trim() : "";
                    // If BusId has no zero byte, Math.Max turns -1 into 0, so the empty string
                    // fails the address pattern.
                    var busId = Encoding.ASCII.GetString(info.BusId ?? [], 0, Math.Max(0, Array.IndexOf(info.BusId ?? [], (byte)0)));
                    // busId reads domain:bus:device.function, e.g. 00000000:01:00.0.
                    var address = Regex.Match(busId, @"\A[0-9a-f]{4,8}:(?<bus>[0-9a-f]{2}):(?<device>[0-1][0-9a-f])\.(?<function>[0-7])\z", RegexOptions.IgnoreCase);
                    // The label must be 1 to 99 printable ASCII characters and must not look like
                    // a secret assignment such as "token:".
                    if (label.Length is < 1 or > 99 || label.Any(c => c < 0x20 || c > 0x7E) || Regex.IsMatch(label, @"(?:password|passphrase|token|cookie|credential|api.?key)\s*[:=]", RegexOptions.IgnoreCase) || !address.Success) { malformed = true; continue; }
                    // For example, bus id 00000000:0A:00.0 becomes 0a:00.0.
                    var pciAddress = $"{address.Groups["bus"].Value}:{address.Groups["device"].Value}.{address.Groups["function"].Value}".ToLowerInvariant();
                    // Two devices that report the same PCI address count as malformed, and the
                    // second one is skipped.
                    if (!hardware.Add(pciAddress)) { malformed = true; continue; }
                    var gpu = $"{label} [PCI {pciAddress}]";
                    // An unsupported reading is left out; a failed or out-of-range one keeps the
                    // sensor without a value and marks the run failed.
                    void Add(string sensor, string kind, int code, double raw)
                    {
                        if (code == NotSupported) return;
                        // For example, code 0 with 65 gives 65; a load of 150, or any non-zero
                        // code other than 3, gives null and marks the run failed.
                        double? value = code == 0 && (kind == "TEMPERATURE" ? raw <= 200 : raw <= 100) ? raw : null;
                        if (value is null) malformed = true;
                        sensors.Add(new(gpu, sensor, kind, value, kind == "TEMPERATURE" ? "C" : "%", "nvidia_nvml"));
                    }
                    result = temperature(device, 0, out var celsius); Add(Core, "TEMPERATURE", result, celsius);
                    // Both load sensors take the result code of the single utilization call.
                    result = utilization(device, out var rates); Add(CoreLoad, "LOAD", result, rates.Gpu); Add(MemoryLoad, "LOAD", result, rates.Memory);
                }
                catch { malformed = true; }
            }
            // Malformed wins over an empty list, so a run that added no sensors after a failure
            // still reports SENSOR_PROVIDER_FAILED.
            return (sensors.ToArray(), malformed ? "SENSOR_PROVIDER_FAILED" : sensors.Count == 0 ? "NOT_SUPPORTED" : null);
        }
        catch (UnauthorizedAccessException) { return (sensors.ToArray(), "PERMISSION_REQUIRED"); }
        catch (DllNotFoundException) { return ([], "PROVIDER_UNAVAILABLE"); }
        catch (EntryPointNotFoundException) { return (sensors.ToArray(), "NOT_SUPPORTED"); }
        catch { return (sensors.ToArray(), "SENSOR_PROVIDER_FAILED"); }
        finally
        {
            // Errors from nvmlShutdown are ignored so that the library is still freed after it.
            try { shutdown?.Invoke(); } catch { }
            if (library != 0) NativeLibrary.Free(library);
        }
    }
}
