/*
 * Opens the hardware monitoring library for CPUs only after two checks: the PawnIo driver must be
 * installed at version 2.0 or later, and its device must open. When either check fails, the
 * constructor records the reason as an error code. Read then refreshes each CPU, selects one
 * temperature per CPU through CpuTemperatureSelection and reports the highest across all CPUs, or
 * an error code in place of a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using Microsoft.Win32.SafeHandles;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.SecurityCheck.Collectors.Sensors;

sealed class PrivilegedCpuTemperatureSensor : IDisposable
{
  private Computer? computer;
  private string? error;

  [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern SafeFileHandle CreateFile(
    string fileName,
    uint desiredAccess,
    uint shareMode,
    nint securityAttributes,
    uint creationDisposition,
    uint flagsAndAttributes,
    nint templateFile
  );

  public PrivilegedCpuTemperatureSensor()
  {
    try
    {
      if (!PawnIo.IsInstalled || PawnIo.Version == null || PawnIo.Version < new Version(2, 0))
      {
        error = "SENSORS_UNAVAILABLE";
        return;
      }

      // Opening the device is only a probe: the handle is released at the end of the try block,
      // and the result decides whether Computer is opened at all.
      using var safeFileHandle = CreateFile(
        "\\\\?\\GLOBALROOT\\Device\\PawnIO",
        3221225472u,
        3u,
        IntPtr.Zero,
        3u,
        0u,
        IntPtr.Zero
      );
      if (safeFileHandle.IsInvalid)
      {
        // Win32 error 5 is reported as missing permission, and any other error as a provider
        // failure.
        error = Marshal.GetLastWin32Error() == 5 ? "PERMISSION_REQUIRED" : "SENSOR_PROVIDER_FAILED";
        return;
      }

      computer = new Computer { IsCpuEnabled = true };
      computer.Open();
    }
    catch (UnauthorizedAccessException)
    {
      error = "PERMISSION_REQUIRED";
    }
    catch
    {
      error = "SENSOR_PROVIDER_FAILED";
    }
  }

  public (double? Value, string? Error) Read()
  {
    if (error != null || computer == null)
    {
      // A constructor failure is permanent, so every Read returns the same code without retrying.
      return (null, error ?? "SENSORS_UNAVAILABLE");
    }

    try
    {
      var values = new List<double>();
      foreach (var hardware in computer.Hardware.Where(h => h.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu).Take(64))
      {
        hardware.Update();
        var value = CpuTemperatureSelection.Select(
          hardware.Sensors
            .Where(s => s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
            .Select(s => (s.Name, s.Value is { } v ? (double?)v : null))
        );
        if (value.HasValue)
        {
          values.Add(value.Value);
        }
      }
      return values.Count > 0 ? (values.Max(), null) : (null, "SENSORS_UNAVAILABLE");
    }
    catch (UnauthorizedAccessException)
    {
      return (null, "PERMISSION_REQUIRED");
    }
    catch
    {
      return (null, "SENSOR_PROVIDER_FAILED");
    }
  }

  public void Dispose()
  {
    try { computer?.Close(); } catch { }
  }
}
