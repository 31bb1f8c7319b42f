/*
 * Gathers hardware temperature and load readings from a chain of sources. It tries the embedded
 * provider first, then a scanner or privileged runtime when the process is not SYSTEM, and finally
 * a WMI query against the LibreHardwareMonitor namespace. ReadWmi pulls raw hardware and sensor
 * rows and passes them to Project. Project joins each sensor to its device by identifier, filters
 * and sanitizes the readings, and chooses an error code from what survived and whether anything
 * was dropped.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO.Pipes;
using System.Security.AccessControl;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class LocalSensorProvider
{
    /// <summary>
    /// Only consulted for non-SYSTEM processes, where it picks ScannerSensorRuntime over
    /// PrivilegedSensorInventory.
    /// </summary>
    internal static bool UseScannerRuntime { get; set; }

    public static LocalSensorResult Read()
    {
        var embedded = EmbeddedSensorProvider.Read();
        // One temperature reading is enough to accept the embedded result. Otherwise it is kept as
        // a fallback for the WMI step.
        if (embedded.Sensors.Any(HardwareTelemetry.HasTemperature))
            return embedded;
        if (!WindowsIdentity.GetCurrent().IsSystem)
        {
            var prepared = UseScannerRuntime ? ScannerSensorRuntime.Read(false) : PrivilegedSensorInventory.Read(false);
            if (prepared is not null)
                return prepared;
        }
        var result = ReadWmi();
        // An empty WMI result loses to the embedded one unless the embedded provider itself
        // reported SENSORS_UNAVAILABLE. For example, load-only embedded sensors win over zero WMI
        // sensors.
        if (result.Sensors.Count == 0 && embedded.Error != "SENSORS_UNAVAILABLE")
            return embedded;
        return result;
    }

    private static LocalSensorResult ReadWmi()
    {
        try
        {
            using var hardwareSearcher = new ManagementObjectSearcher("root\\LibreHardwareMonitor", "SELECT Identifier, Name FROM Hardware")
            {
                Options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false }
            };
            using var hardwareObjects = hardwareSearcher.Get();
            var hardware = new List<LocalHardware>();
            bool incomplete = false;
            int scanned = 0;
            foreach (var item in hardwareObjects)
            {
                // Each enumerated WMI object is disposed as soon as its properties are read.
                using var hardwareObject = item;
                // Hardware rows are capped at 128. The 129th row marks the result incomplete and
                // stops the scan.
                if (++scanned > 128) { incomplete = true; break; }
                try { hardware.Add(new LocalHardware(hardwareObject["Identifier"] as string, hardwareObject["Name"] as string)); }
                catch { incomplete = true; }
            }

            using var sensorSearcher = new ManagementObjectSearcher("root\\LibreHardwareMonitor", "SELECT Parent, Name, SensorType, Value FROM Sensor")
            {
                Options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false }
            };
            using var sensorObjects = sensorSearcher.Get();
            var sensors = new List<LocalSensor>();
            scanned = 0;
            foreach (var item in sensorObjects)
            {
                using var sensorObject = item;
                if (++scanned > 256) { incomplete = true; break; }
                try
                {
                    sensors.Add(new LocalSensor(sensorObject["Parent"] as string, sensorObject["Name"] as string, sensorObject["SensorType"] as string,
                        sensorObject["Value"] switch { float value => value, double value => value, _ => null }));
                }
                catch { incomplete = true; }
            }
            return Project(hardware, sensors, incomplete);
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass)
        {
            // A missing namespace or class means the LibreHardwareMonitor WMI provider is absent.
            // That case is reported apart from permission errors and other failures.
            return new([], Error: "SENSORS_UNAVAILABLE");
        }
        catch (UnauthorizedAccessException) { return new([], Error: "PERMISSION_REQUIRED"); }
        catch { return new([], Error: "SENSOR_PROVIDER_FAILED"); }
    }

    public static LocalSensorResult Project(IEnumerable<LocalHardware> hardware, IEnumerable<LocalSensor> sensors, bool incomplete = false)
    {
        var hardwareById = new Dictionary<string, string>();
        int scanned = 0;
        foreach (var item in hardware)
        {
            // The same caps are reapplied here because Project is public and may receive sequences
            // that ReadWmi never bounded.
            if (++scanned > 128) { incomplete = true; break; }
            var identifier = Bounded(item.Identifier);
            var name = Bounded(item.Name);
            if (identifier is null || name is null) incomplete = true;
            else if (!hardwareById.TryAdd(identifier, name)) { hardwareById[identifier] = null!; incomplete = true; }
        }

        var result = new List<HardwareSensor>();
        scanned = 0;
        foreach (var sensor in sensors)
        {
            if (++scanned > 256) { incomplete = true; break; }
            // Sensor types other than Temperature and Load are skipped silently and do not mark
            // the result incomplete.
            if (sensor.SensorType is not ("Temperature" or "Load")) continue;
            var parent = Bounded(sensor.Parent);
            var name = Bounded(sensor.Name);
            if (parent is null || name is null || !hardwareById.TryGetValue(parent, out var deviceName) || deviceName is null)
            { incomplete = true; continue; }
            var parsed = HardwareTelemetry.Sanitize(new HardwareSensor(deviceName, name,
                sensor.SensorType == "Temperature" ? "TEMPERATURE" : "LOAD",
                sensor.Value, sensor.SensorType == "Temperature" ? "C" : "%", "librehardwaremonitor"));
            if (parsed is null) { incomplete = true; continue; }
            // A sanitized sensor without a value is still reported, but the set counts as
            // incomplete.
            if (parsed.Value is null) incomplete = true;
            result.Add(parsed);
        }
        // With no readings, any drop gives SENSOR_PROVIDER_FAILED and none gives
        // SENSORS_UNAVAILABLE. With readings, a drop gives SENSOR_VALUES_UNAVAILABLE. For example,
        // three kept temperatures plus one sensor with an unknown parent yield
        // SENSOR_VALUES_UNAVAILABLE.
        return new(result, result.Count == 0 ? incomplete ? "SENSOR_PROVIDER_FAILED" : "SENSORS_UNAVAILABLE" : incomplete ? "SENSOR_VALUES_UNAVAILABLE" : null);
    }

    /// <summary>
    /// Returns null for non-strings, empty strings, strings over 160 characters, text with control
    /// characters, or text shaped like a credential assignment such as "token=".
    /// </summary>
    private static string? Bounded(object? raw) => raw is not string value || value.Length is < 1 or > 160 || value.Any(char.IsControl) ||
        Regex.IsMatch(value, @"(?:password|passphrase|api.?key|access.?token|cookie|credential)\s*[:=]", RegexOptions.IgnoreCase) ? null : value;

    public sealed record LocalHardware(string? Identifier, string? Name);
    public sealed record LocalSensor(string? Parent, string? Name, string? SensorType, double? Value);
}
