/*
 * Stores one CPU temperature snapshot as a small JSON file in the privileged inventory directory,
 * written only by a system-account process and read by any caller. Read and Write both require the
 * directory and its parent to pass PrivilegedEndpointInventory.Secure, and both filter snapshots
 * through Valid, so stale or foreign-host snapshots are discarded. Write stages a sibling file and
 * then moves it over the target.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class AgentCpuTemperatureCache
{
  public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(20);

  /// <summary>
  /// Unknown JSON properties make deserialization throw, and Read turns that into null.
  /// </summary>
  private static readonly JsonSerializerOptions Options = new(CollectorPipe.Options)
  {
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
  };

  private static string FilePath =>
    Path.Combine(PrivilegedEndpointInventory.DirectoryPath, "cpu-temperature.json");

  private static bool DirectoriesTrusted()
  {
    return PrivilegedEndpointInventory.Secure(new DirectoryInfo(Path.GetDirectoryName(PrivilegedEndpointInventory.DirectoryPath)!)) &&
           PrivilegedEndpointInventory.Secure(new DirectoryInfo(PrivilegedEndpointInventory.DirectoryPath));
  }

  internal static bool IsPrivilegedContext()
  {
    try
    {
      return WindowsIdentity.GetCurrent().IsSystem && DirectoriesTrusted();
    }
    catch
    {
      return false;
    }
  }

  public static bool Valid(AgentCpuTemperatureSnapshot s, DateTimeOffset now, string hostname)
  {
    var ok = s.SchemaVersion == 1 && s.Hostname == hostname && s.CollectedAt <= now && now - s.CollectedAt <= MaximumAge;
    // A reading must be finite, between 0 and 150 exclusive, and carry no error; without a
    // reading, the error must be one of the three sensor codes. Example: with the 20 s limit, a
    // snapshot 21 s old fails.
    return ok && (s.TemperatureC is { } t
      ? double.IsFinite(t) && t > 0 && t < 150 && s.Error == null
      : s.Error is "SENSORS_UNAVAILABLE" or "PERMISSION_REQUIRED" or "SENSOR_PROVIDER_FAILED");
  }

  public static AgentCpuTemperatureSnapshot? Read()
  {
    try
    {
      if (!DirectoriesTrusted())
      {
        return null;
      }

      var file = new FileInfo(FilePath);
      // The 2048 limit matches the cap in Write, and fewer than 2 bytes cannot hold a JSON object.
      if (!PrivilegedEndpointInventory.Secure(file) || file.Length is < 2 or > 2048)
      {
        return null;
      }
      // FileShare.Delete lets the move in Write replace the file while a read is in progress.
      using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
      var v = JsonSerializer.Deserialize<AgentCpuTemperatureSnapshot>(stream, Options);
      return v is not null && Valid(v, DateTimeOffset.UtcNow, Environment.MachineName) ? v : null;
    }
    catch
    {
      return null;
    }
  }

  public static bool Write(AgentCpuTemperatureSnapshot snapshot)
  {
    try
    {
      // Checking before serializing means nothing that Read would reject is ever stored, and
      // returning false ends the producer loop.
      if (!WindowsIdentity.GetCurrent().IsSystem || !DirectoriesTrusted() || !Valid(snapshot, DateTimeOffset.UtcNow, Environment.MachineName))
      {
        return false;
      }

      var temporary = Path.Combine(PrivilegedEndpointInventory.DirectoryPath, "cpu-temperature.next");
      if (File.Exists(temporary) && !PrivilegedEndpointInventory.Secure(new FileInfo(temporary)) ||
          File.Exists(FilePath) && !PrivilegedEndpointInventory.Secure(new FileInfo(FilePath)))
      {
        return false;
      }
      var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, Options);
      if (bytes.Length > 2048)
      {
        return false;
      }
      using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        stream.Write(bytes);
        // Flush(true) puts the bytes on disk before the move exposes them under the real name.
        stream.Flush(true);
      }
      File.Move(temporary, FilePath, true);
      return true;
    }
    catch
    {
      return false;
    }
  }
}
