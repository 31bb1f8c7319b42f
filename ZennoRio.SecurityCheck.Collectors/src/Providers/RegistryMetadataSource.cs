using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// The Windows metadata the desktop collectors read: installed software from the Uninstall keys,
/// Click-to-Run Office, Office licenses and policies, services, TCP listeners and SQL Server
/// instances. Machine scope reads HKLM only; otherwise the user's HKCU is read too. Windows only,
/// except RemoteForService.
/// </summary>
public sealed class RegistryMetadataSource(bool machineScope) : IMetadataSource
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", Sql = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    /// <summary>
    /// HKCU has no separate 32-bit Uninstall key, so its rows are read once and keep an unknown
    /// architecture.
    /// </summary>
    public IReadOnlyList<InstalledProduct> Installed()
    {
        var sources = new List<(RegistryHive Hive, RegistryView View, string Architecture)> { (RegistryHive.LocalMachine, RegistryView.Registry64, "X64"), (RegistryHive.LocalMachine, RegistryView.Registry32, "X86") };
        if (!machineScope) sources.Add((RegistryHive.CurrentUser, RegistryView.Registry64, "UNKNOWN"));
        var products = new List<InstalledProduct>();
        foreach (var (hive, view, architecture) in sources)
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(Uninstall, false);
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            {
                using var entry = uninstall!.OpenSubKey(name, false);
                if (entry?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display) || entry.GetValue("SystemComponent") is 1 || entry.GetValue("ParentKeyName") != null) continue;
                products.Add(new(display, entry.GetValue("DisplayVersion") as string ?? "", entry.GetValue("Publisher") as string ?? "", architecture));
            }
        }
        return products;
    }

    public IReadOnlyList<OfficeConfiguration> OfficeConfigurations()
    {
        const string path = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
        string? text(string name) => WindowsQuery.Value(RegistryHive.LocalMachine, path, name) as string;
        return text("ProductReleaseIds") is { } ids ? [new(ids, text("VersionToReport"), text("Platform"), text("UpdateChannel") ?? text("CDNBaseUrl"))] : [];
    }

    public IReadOnlyList<OfficeLicense> OfficeLicenses() =>
        [.. WindowsQuery.Wmi(WindowsQuery.Cim, "SELECT LicenseStatus,Description,GracePeriodRemaining FROM SoftwareLicensingProduct WHERE ApplicationID='0ff1ce15-a989-479d-af46-f275c6370663' AND PartialProductKey IS NOT NULL")
            .Select(r => new OfficeLicense(r["LicenseStatus"] is { } s ? Convert.ToInt32(s) : null, r["Description"] as string, r["GracePeriodRemaining"] is { } g ? Convert.ToInt32(g) : null))];

    public int? OfficePolicy(string application, string section, string value) =>
        WindowsQuery.Dword(machineScope ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, $@"Software\Policies\Microsoft\Office\16.0\{application}\{section}", value);

    public IReadOnlyList<LocalService> Services() => WindowsQuery.Services();

    public IReadOnlyList<LocalListener> Listeners() => [.. TcpListeners(2, 24, 8), .. TcpListeners(23, 56, 20)];

    public IReadOnlyList<(string version, string edition)> SqlInstances()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var names = root.OpenSubKey(Sql + @"\Instance Names\SQL", false);
        return [.. (names?.GetValueNames() ?? []).Select(n => names!.GetValue(n) as string).OfType<string>()
            .Select(id => (WindowsQuery.Value(RegistryHive.LocalMachine, $@"{Sql}\{id}\Setup", "Version") as string ?? "", WindowsQuery.Value(RegistryHive.LocalMachine, $@"{Sql}\{id}\Setup", "Edition") as string ?? ""))];
    }

    private static readonly (string Service, string Name)[] RemoteServices =
    [
        (@"^AnyDesk$", "AnyDesk"), (@"^TeamViewer\d*$", "TeamViewer"), (@"^RustDesk$", "RustDesk"), (@"^tvnserver$", "TightVNC"),
        (@"^uvnc_service$", "UltraVNC"), (@"^vncserver$", "RealVNC Server"), (@"^chromoting$", "Chrome Remote Desktop")
    ];

    /// <summary>
    /// The remote-tool display name ProductRegistry gives the product a service belongs to, or null.
    /// </summary>
    public static string? RemoteForService(string service) =>
        RemoteServices.FirstOrDefault(r => Regex.IsMatch(service, r.Service, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).Name;

    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    /// <summary>
    /// Reads one family's TCP_TABLE_OWNER_PID_LISTENER (class 3): a row count, then rows of
    /// rowSize bytes whose local port sits at portOffset (network order) and owning PID in the
    /// last four bytes. IPv4 loopback is 127/8, IPv6 loopback ::1.
    /// </summary>
    private static IEnumerable<LocalListener> TcpListeners(int family, int rowSize, int portOffset)
    {
        int size = 0;
        GetExtendedTcpTable(0, ref size, false, family, 3, 0);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            var status = GetExtendedTcpTable(buffer, ref size, false, family, 3, 0);
            if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
            var rows = new List<LocalListener>();
            for (int i = 0, count = Marshal.ReadInt32(buffer); i < count; i++)
            {
                var row = buffer + 4 + i * rowSize;
                var port = (Marshal.ReadByte(row, portOffset) << 8) | Marshal.ReadByte(row, portOffset + 1);
                var loopback = family == 2 ? Marshal.ReadByte(row, 4) == 127 : Enumerable.Range(0, 16).All(b => Marshal.ReadByte(row, b) == (b == 15 ? 1 : 0));
                rows.Add(new((uint)Marshal.ReadInt32(row, rowSize - 4), port, loopback));
            }
            return rows;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
