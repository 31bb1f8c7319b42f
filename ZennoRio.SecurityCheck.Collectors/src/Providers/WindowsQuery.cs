using System.Diagnostics.Eventing.Reader;
using System.Management;
using Microsoft.Win32;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// The plain Windows reads the providers share: WMI rows, registry values, services and event-log
/// records. Windows only.
/// </summary>
internal static class WindowsQuery
{
    public const string Cim = "root\\cimv2";

    public static ManagementBaseObject[] Wmi(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(8) });
        using var rows = searcher.Get();
        return [.. rows.Cast<ManagementBaseObject>()];
    }

    public static object? Value(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Registry64)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path, false);
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    public static int? Dword(RegistryHive hive, string path, string name) => Value(hive, path, name) as int?;

    public static bool KeyExists(RegistryHive hive, string path)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(path, false);
        return key != null;
    }

    /// <summary>
    /// Service states and start modes in the upper-case form of the wire: "Running" gives
    /// RUNNING, "Start Pending" START_PENDING, "Auto" AUTOMATIC.
    /// </summary>
    public static LocalService Service(ManagementBaseObject row) => new((string)row["Name"], ((string?)row["State"] ?? "UNKNOWN").ToUpperInvariant().Replace(' ', '_'),
        (string?)row["StartMode"] switch { "Auto" => "AUTOMATIC", "Manual" => "MANUAL", "Disabled" => "DISABLED", _ => "UNKNOWN" }, Convert.ToUInt32(row["ProcessId"] ?? 0u));

    public static IReadOnlyList<LocalService> Services() => [.. Wmi(Cim, "SELECT Name,State,StartMode,ProcessId FROM Win32_Service").Select(Service)];

    /// <summary>
    /// The state of one service, NOT_INSTALLED when there is none of that name.
    /// </summary>
    public static string ServiceState(string name) =>
        Wmi(Cim, $"SELECT Name,State,StartMode,ProcessId FROM Win32_Service WHERE Name='{name.Replace("'", "")}'").Select(Service).FirstOrDefault()?.State ?? "NOT_INSTALLED";

    /// <summary>
    /// The newest records of a log matching the filter that select keeps, at most limit of them;
    /// a log that does not exist has none.
    /// </summary>
    public static IReadOnlyList<T> Events<T>(string log, string filter, int limit, Func<EventRecord, T?> select) where T : class
    {
        var records = new List<T>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, filter) { ReverseDirection = true });
            while (records.Count < limit && reader.ReadEvent(TimeSpan.FromSeconds(2)) is { } record)
                using (record) if (select(record) is { } item) records.Add(item);
        }
        catch (EventLogNotFoundException) { }
        return records;
    }

    public static string Since(int days) => $"TimeCreated[timediff(@SystemTime) <= {(long)TimeSpan.FromDays(days).TotalMilliseconds}]";

    public static DateTimeOffset? Date(object? cim) => cim is string s && s.Length > 0 ? new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(s)).ToUniversalTime() : null;
}
