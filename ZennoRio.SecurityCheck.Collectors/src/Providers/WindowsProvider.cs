/*
 * Maps each probe code to the reads that answer it and returns catalog candidates: Read switches
 * on the probe and calls one private reader or hands off to the desktop, backup, cloud-sync and
 * Wi-Fi collectors. Readers share the WindowsQuery helpers for WMI, registry values, service state
 * and event logs, plus Fact, Flag and Unknown, which turn a missing value into an unknown
 * candidate with a reason. COM objects are driven late-bound through Com, Invoke and Items, and
 * the Security Center list runs on its own STA thread through Sta. The constructor flags only
 * steer the missing-updates, network-metadata and registry-scope branches.
 */
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using static ZennoRio.SecurityCheck.Collectors.Providers.WindowsQuery;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// Reads one probe's catalog keys from Windows: WMI, the registry, services, event logs, COM and
/// native APIs. Each key comes at most once, as a value of its catalog type or unknown with a
/// reason; exceptions leave Read for WindowsCollector to map. evidenceOnly reads stored state only,
/// so the online search for missing updates is not supported; localNetworkMetadata lets the network
/// probes read the local configuration; machineScope reads machine-wide software settings only.
/// Windows only.
/// </summary>
public sealed class WindowsProvider(bool evidenceOnly, bool localNetworkMetadata, bool machineScope) : IWindowsProvider
{
    private const RegistryHive Hklm = RegistryHive.LocalMachine;
    /// <summary>
    /// This key supplies both UBR for the build string and EditionID for the lifecycle check.
    /// </summary>
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Probes not listed throw ArgumentOutOfRangeException. The two baseline probes run the full
    /// antivirus and firewall readers and filter their candidates, so they cost the same reads.
    /// Every network probe maps to the single network.configuration candidate.
    /// </summary>
    public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) => probe switch
    {
        ProbeCode.Os => Os(),
        ProbeCode.Boot => Boot(),
        ProbeCode.Tpm => Tpm(),
        ProbeCode.DeviceGuard => DeviceGuard(),
        ProbeCode.Activation => Activation(),
        ProbeCode.Disk => [Disks()],
        ProbeCode.DiskHealth => [DiskHealth()],
        ProbeCode.SecurityEvents => [ServiceFailures()],
        ProbeCode.UpdateFast => UpdateFast(),
        ProbeCode.UpdateHistory => UpdateHistory(),
        ProbeCode.UpdateMissing => [evidenceOnly ? ObservationCandidate.Unknown("windows_update.missing_security_count", SafeReason.NOT_SUPPORTED) : MissingUpdates()],
        ProbeCode.Antivirus => Antivirus(),
        ProbeCode.Defender => Defender(),
        ProbeCode.Firewall => Firewall(),
        ProbeCode.Encryption => Encryption(),
        ProbeCode.Accounts => Accounts(),
        ProbeCode.Join => [Join()],
        ProbeCode.Lockout => Lockout(),
        ProbeCode.AccessRegistry => AccessRegistry(),
        ProbeCode.Smb => Smb(),
        ProbeCode.Listeners => Listeners(),
        ProbeCode.Netbios => [Netbios()],
        ProbeCode.Office => new DesktopCollectors(new RegistryMetadataSource(machineScope)).Office(),
        ProbeCode.Software => new DesktopCollectors(new RegistryMetadataSource(machineScope)).Software(),
        ProbeCode.Databases => new DesktopCollectors(new RegistryMetadataSource(machineScope)).Databases(),
        ProbeCode.Backup => new BackupCollector(new WindowsBackupSource()).Read(),
        ProbeCode.CloudSync => new CloudSyncCollector(new CloudSyncWindowsSource()).Read(),
        ProbeCode.Wifi => WifiMetadata.Read(),
        ProbeCode.AvBaseline => [.. Antivirus().Where(c => c.Key is "antivirus.enabled" or "antivirus.realtime")],
        ProbeCode.FirewallBaseline => [.. Firewall().Where(c => c.Key == "firewall.public.enabled")],
        ProbeCode.NetworkConfiguration or ProbeCode.NetworkProfile or ProbeCode.NetworkDiscovery or ProbeCode.NetworkDns or ProbeCode.NetworkAdapters =>
            [localNetworkMetadata ? Fact("network.configuration", NetworkMetadata.LocalConfiguration()) : ObservationCandidate.Unknown("network.configuration", SafeReason.NOT_SUPPORTED)],
        _ => throw new ArgumentOutOfRangeException(nameof(probe))
    };

    /// <summary>A null value is unknown with the reason given.</summary>
    private static ObservationCandidate Fact(string key, object? value, SafeReason reason = SafeReason.PROVIDER_UNAVAILABLE) =>
        value is null ? ObservationCandidate.Unknown(key, reason) : ObservationCandidate.Known(key, value);

    /// <summary>
    /// Only a boxed bool counts; null, numbers or strings from WMI give null, so Fact then reports
    /// the key unknown.
    /// </summary>
    private static bool? Flag(object? value) => value is bool b ? b : null;

    /// <summary>
    /// Every key gets the same reason; used where one missing source makes several keys unknowable
    /// at once.
    /// </summary>
    private static ObservationCandidate[] Unknown(SafeReason reason, params string[] keys) => [.. keys.Select(k => ObservationCandidate.Unknown(k, reason))];

    private static IReadOnlyList<ObservationCandidate> Os()
    {
        // Single throws unless WMI returns exactly one operating-system row, and that exception
        // leaves Read.
        var os = Wmi(Cim, "SELECT Caption,Version,BuildNumber,InstallDate,LastBootUpTime FROM Win32_OperatingSystem").Single();
        string build = (string)os["BuildNumber"];
        // The build gets the update revision appended only when UBR reads as a DWORD. For example,
        // build 22631 with UBR 3880 gives 22631.3880; a missing UBR leaves 22631.
        var snapshot = new JsonObject
        {
            ["edition"] = ((string)os["Caption"]).Trim(), ["version"] = (string)os["Version"],
            ["build"] = Value(Hklm, CurrentVersion, "UBR") is int ubr ? $"{build}.{ubr}" : build, ["architecture"] = Normalize.Architecture(RuntimeInformation.OSArchitecture)
        };
        // When Date cannot read a WMI timestamp, the field is left out rather than set to null.
        if (Date(os["InstallDate"]) is { } installed) snapshot["installedAt"] = installed.ToString("O");
        if (Date(os["LastBootUpTime"]) is { } boot)
        {
            snapshot["lastBootAt"] = boot.ToString("O");
            // Uptime is rounded to a tenth of an hour; for example, a boot 50 hours 20 minutes ago
            // gives 50.3.
            snapshot["uptimeHours"] = Math.Round((DateTimeOffset.UtcNow - boot).TotalHours, 1);
        }
        // Support needs both an EditionID string and a numeric build. Otherwise it stays null and
        // the key is unknown with NOT_SUPPORTED, as it is when LifecycleSupport returns null.
        var supported = Value(Hklm, CurrentVersion, "EditionID") is string edition && int.TryParse(build, out var number) ? LifecycleSupport.Windows(edition, number, LifecycleSupport.Today) : null;
        return [ObservationCandidate.Known("endpoint.os.snapshot", snapshot), Fact("endpoint.os.supported", supported, SafeReason.NOT_SUPPORTED)];
    }

    [DllImport("kernel32.dll")] private static extern bool GetFirmwareType(out int type);

    /// <summary>Firmware type 1 is BIOS, 2 UEFI; a legacy boot has no Secure Boot.</summary>
    private static IReadOnlyList<ObservationCandidate> Boot()
    {
        // A failed GetFirmwareType call, or any type other than 1 or 2, leaves the mode null and
        // the key unknown.
        var mode = GetFirmwareType(out var type) ? type switch { 1 => "LEGACY", 2 => "UEFI", _ => null } : null;
        // The registry value decides Secure Boot when present: 1 is on, any other number off.
        // Without it, legacy firmware means off and anything else stays unknown.
        var secure = Dword(Hklm, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is int enabled ? enabled == 1 : mode == "LEGACY" ? false : (bool?)null;
        return [Fact("endpoint.boot.mode", mode), Fact("endpoint.boot.secure_boot", secure)];
    }

    /// <summary>
    /// No Win32_Tpm row means no TPM. The version is the first SpecVersion part, such as "2.0";
    /// ready means enabled, activated and owned.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> Tpm()
    {
        // FirstOrDefault rather than Single: with no TPM there is no row, so present is false and
        // version and ready are NOT_APPLICABLE.
        var tpm = Wmi(@"root\CIMV2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm").FirstOrDefault();
        if (tpm is null) return [ObservationCandidate.Known("endpoint.tpm.present", false), .. Unknown(SafeReason.NOT_APPLICABLE, "endpoint.tpm.version", "endpoint.tpm.ready")];
        var flags = new[] { "IsEnabled_InitialValue", "IsActivated_InitialValue", "IsOwned_InitialValue" }.Select(p => Flag(tpm[p])).ToArray();
        // SpecVersion is a comma list whose first trimmed part is kept; an empty part makes the
        // version unknown. Ready is false if any flag is false, true only when all three are true,
        // and unknown when one is missing and none is false.
        return [ObservationCandidate.Known("endpoint.tpm.present", true), Fact("endpoint.tpm.version", (tpm["SpecVersion"] as string)?.Split(',')[0].Trim() is { Length: > 0 } v ? v : null),
            Fact("endpoint.tpm.ready", flags.Any(f => f == false) ? false : flags.All(f => f == true) ? true : (bool?)null)];
    }

    /// <summary>Status 2 is running VBS; security service 2 is memory integrity (HVCI).</summary>
    private static IReadOnlyList<ObservationCandidate> DeviceGuard()
    {
        // Single requires exactly one DeviceGuard row; otherwise the exception leaves Read.
        var guard = Wmi(@"root\Microsoft\Windows\DeviceGuard", "SELECT VirtualizationBasedSecurityStatus,SecurityServicesRunning FROM Win32_DeviceGuard").Single();
        // SecurityServicesRunning must come back as an array; any other shape, including null,
        // leaves memory integrity unknown.
        return [Fact("endpoint.vbs.enabled", guard["VirtualizationBasedSecurityStatus"] is { } s ? Convert.ToInt32(s) == 2 : null),
            Fact("endpoint.memory_integrity.enabled", guard["SecurityServicesRunning"] is Array running ? running.Cast<object>().Any(x => Convert.ToInt32(x) == 2) : null)];
    }

    /// <summary>The Windows license with a product key; grace minutes become days.</summary>
    private static IReadOnlyList<ObservationCandidate> Activation()
    {
        // When OnlyOrDefault yields no keyed Windows license, all three activation keys are
        // unknown with PROVIDER_UNAVAILABLE.
        var license = Wmi(Cim, "SELECT LicenseStatus,Description,GracePeriodRemaining FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL").OnlyOrDefault();
        if (license is null) return Unknown(SafeReason.PROVIDER_UNAVAILABLE, "endpoint.activation.state", "endpoint.activation.channel", "endpoint.activation.grace_days");
        var state = Normalize.Activation(license["LicenseStatus"] is { } s ? Convert.ToInt32(s) : null);
        var channel = Normalize.Channel(license["Description"] as string);
        // A missing grace period counts as 0. Zero or less reports grace_days unknown; otherwise
        // minutes are divided by 1440, so 43200 minutes gives 30 days.
        var grace = license["GracePeriodRemaining"] is { } g ? Convert.ToInt64(g) : 0;
        // Normalize's UNKNOWN text becomes null, so those keys turn unknown instead of carrying
        // the string.
        return [Fact("endpoint.activation.state", state == "UNKNOWN" ? null : state), Fact("endpoint.activation.channel", channel == "UNKNOWN" ? null : channel),
            Fact("endpoint.activation.grace_days", grace > 0 ? grace / 1440.0 : null, SafeReason.NOT_SUPPORTED)];
    }

    /// <summary>
    /// Only drives WMI reports with DriveType 3 are listed, at most 26, in WMI order.
    /// </summary>
    private static ObservationCandidate Disks() => ObservationCandidate.Known("endpoint.disk.capacity", new JsonArray([.. Wmi(Cim, "SELECT DeviceID,Size,FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3").Take(26).Select(d =>
    {
        // Missing sizes count as 0. Sizes are decimal gigabytes rounded to one place, and a zero
        // size gives freePercent 0 instead of dividing by zero. For example, 500,000,000,000 bytes
        // with 125,000,000,000 free gives 500, 125 and 25.
        double size = Convert.ToDouble(d["Size"] ?? 0UL), free = Convert.ToDouble(d["FreeSpace"] ?? 0UL);
        return (JsonNode)new JsonObject { ["drive"] = (string)d["DeviceID"], ["sizeGb"] = Math.Round(size / 1e9, 1), ["freeGb"] = Math.Round(free / 1e9, 1), ["freePercent"] = size > 0 ? Math.Round(free * 100 / size, 1) : 0 };
    })]));

    /// <summary>Media type 3 is HDD, 4 SSD; health 0 healthy, 1 warning, 2 unhealthy.</summary>
    private static ObservationCandidate DiskHealth() => ObservationCandidate.Known("endpoint.disk.health", new JsonArray([.. Wmi(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName,MediaType,HealthStatus FROM MSFT_PhysicalDisk").Take(32).Select(d => (JsonNode)new JsonObject
    {
        // A missing media type reads as 0 and a missing health as 5, so both map to UNKNOWN; at
        // most 32 disks are listed.
        ["name"] = (d["FriendlyName"] as string)?.Trim() ?? "", ["mediaType"] = Convert.ToInt32(d["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "UNKNOWN" },
        ["health"] = Convert.ToInt32(d["HealthStatus"] ?? 5) switch { 0 => "HEALTHY", 1 => "WARNING", 2 => "UNHEALTHY", _ => "UNKNOWN" }
    })]));

    /// <summary>Service Control Manager failures (start failures, hangs, crashes) in the System log.</summary>
    private static ObservationCandidate ServiceFailures() => ObservationCandidate.Known("endpoint.recent.service_failures",
        Events("System", $"*[System[Provider[@Name='Service Control Manager'] and (EventID=7000 or EventID=7009 or EventID=7011 or EventID=7023 or EventID=7024 or EventID=7031 or EventID=7034) and {Since(7)}]]", 1000, r => (object)r.Id).Count);

    private static IReadOnlyList<ObservationCandidate> UpdateFast()
    {
        const string policy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        // A reboot is pending if either marker key exists, or if Session Manager holds a non-empty
        // multi-string rename list; a value of any other type counts as none.
        var pending = KeyExists(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") || KeyExists(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
            || Value(Hklm, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations") is string[] { Length: > 0 };
        // Each policy field is added only when its value is present as a DWORD, so an absent value
        // leaves the field out instead of writing false.
        var configuration = new JsonObject { ["policyConfigured"] = KeyExists(Hklm, policy) };
        // NoAutoUpdate 0 means automatic updates are on; any other number means off.
        if (Dword(Hklm, policy, "NoAutoUpdate") is int off) configuration["automaticUpdates"] = off == 0;
        if (Dword(Hklm, policy, "AUOptions") is int options) configuration["auOptions"] = options;
        if (Dword(Hklm, policy, "UseWUServer") is int wsus) configuration["managedServer"] = wsus == 1;
        return [ObservationCandidate.Known("windows_update.service.state", ServiceState("wuauserv")), ObservationCandidate.Known("windows_update.pending_reboot", pending), ObservationCandidate.Known("windows_update.configuration", configuration)];
    }

    /// <summary>
    /// Reads a COM property late-bound by name; args become indexer arguments, as Item and
    /// FirewallEnabled need.
    /// </summary>
    private static object Com(object target, string name, params object[] args) => target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, args)!;

    /// <summary>
    /// Calls a COM method late-bound by name with positional arguments.
    /// </summary>
    private static object Invoke(object target, string name, params object[] args) => target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args)!;

    private static IEnumerable<object> Items(object collection)
    {
        // COM collections are walked by Count and by Item from index 0; Count is read once, before
        // the first item.
        for (int i = 0, count = Convert.ToInt32(Com(collection, "Count")); i < count; i++) yield return Com(collection, "Item", i);
    }

    /// <summary>The Windows Update Agent searcher; offline, it reads the local datastore only.</summary>
    private static object Searcher(bool online)
    {
        // Throws when the update session ProgID is not registered, because GetTypeFromProgID is
        // told to throw.
        var session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
        var searcher = Invoke(session, "CreateUpdateSearcher");
        // Online must be set before Search runs. False keeps searches to the local datastore; true
        // lets MissingUpdates query the update service.
        searcher.GetType().InvokeMember("Online", BindingFlags.SetProperty, null, searcher, [online]);
        return searcher;
    }

    private const string SecurityUpdates = "0fa1201d-4330-4fa8-8ae9-b877473b6441";

    /// <summary>
    /// An update counts as security when any of its categories has the SecurityUpdates id, compared
    /// ignoring case.
    /// </summary>
    private static bool Security(object update) => Items(Com(update, "Categories")).Any(c => string.Equals(Com(c, "CategoryID") as string, SecurityUpdates, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Installation history (operation 1; result 2 succeeded, 4 failed) joined to the installed
    /// security updates' KB ids; failures count over 30 days.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> UpdateHistory()
    {
        // The offline searcher lets history and installed-update reads work without the network.
        var searcher = Searcher(false);
        var now = DateTimeOffset.UtcNow;
        // History is capped at 1000 entries queried from index 0; a zero count skips QueryHistory
        // entirely.
        var count = Math.Min(Convert.ToInt32(Invoke(searcher, "GetTotalHistoryCount")), 1000);
        // History dates are marked UTC by kind, not converted from another zone.
        var history = count == 0 ? Array.Empty<UpdateHistoryRow>() : Items(Invoke(searcher, "QueryHistory", 0, count)).Select(e => new UpdateHistoryRow((string)Com(Com(e, "UpdateIdentity"), "UpdateID"),
            Convert.ToInt32(Com(e, "Operation")), Convert.ToInt32(Com(e, "ResultCode")), new DateTimeOffset(DateTime.SpecifyKind((DateTime)Com(e, "Date"), DateTimeKind.Utc)))).ToArray();
        // Only installed software updates in a security category are kept, each with its KB
        // article ids, for UpdateHistoryEvidence to join against the history rows.
        var installed = Items(Com(Invoke(searcher, "Search", "IsInstalled=1 and Type='Software'"), "Updates")).Where(Security)
            .Select(u => new InstalledSecurityUpdate((string)Com(Com(u, "Identity"), "UpdateID"), [.. Items(Com(u, "KBArticleIDs")).Select(k => (string)k)])).ToArray();
        // Latest is null when no history row matches an installed security update, and the key is
        // then unknown.
        var latest = UpdateHistoryEvidence.Latest(history, installed, now);
        // Failures are install operations (1) with result 4 dated in the last 30 days and not in
        // the future; a failure 31 days old, for example, is not counted.
        return [Fact("windows_update.last_security_update", latest is null ? null : new JsonObject { ["identifier"] = latest.Identifier, ["installedAt"] = latest.InstalledAt.ToString("O"), ["ageDays"] = Math.Round(latest.AgeDays, 2) }),
            ObservationCandidate.Known("windows_update.failure_count", history.Count(r => r.Operation == 1 && r.ResultCode == 4 && r.At <= now && r.At > now.AddDays(-30)))];
    }

    /// <summary>
    /// Counts uninstalled, unhidden software updates in a security category through an online
    /// search; Read never calls this in evidenceOnly mode.
    /// </summary>
    private static ObservationCandidate MissingUpdates() => ObservationCandidate.Known("windows_update.missing_security_count",
        Items(Com(Invoke(Searcher(true), "Search", "IsInstalled=0 and IsHidden=0 and Type='Software'"), "Updates")).Count(Security));

    /// <summary>Runs COM that wants a single-threaded apartment on a thread of its own.</summary>
    private static T Sta<T>(Func<T> read)
    {
        // The worker's exception is captured and rethrown on the caller's thread after Join, so a
        // COM failure still leaves Read like other readers' errors.
        T result = default!; Exception? error = null;
        // A background thread cannot keep the process alive, but Join still blocks the caller
        // until the read ends.
        var thread = new Thread(() => { try { result = read(); } catch (Exception e) { error = e; } }) { IsBackground = true };
        // The apartment state has to be set before Start; setting it afterwards fails.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return error is null ? result : throw error;
    }

    [DllImport("wscapi.dll")] private static extern int WscGetSecurityProviderHealth(int providers, out int health);

    /// <summary>
    /// The Security Center antivirus list (state 0 on, 1 off, 2 snoozed, 3 expired), Defender's
    /// status and the Kaspersky products installed. Defender's own row does not decide realtime
    /// protection; its status does while it is the active antivirus.
    /// </summary>
    private IReadOnlyList<ObservationCandidate> Antivirus()
    {
        // The product list and its items are created, read and released on the same STA thread
        // before Sta returns.
        var wsc = Sta(() =>
        {
            var list = (IWscProductList)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("17072F7B-9ABE-4A74-A261-1EB76B55107A"), true)!)!;
            try
            {
                // Initialize takes the same provider value, 4, that WscGetSecurityProviderHealth
                // is given below.
                list.Initialize(4);
                list.GetCount(out var count);
                // At most 16 products are read. ToArray forces the query inside the lambda, before
                // the list is released in finally; a lazy sequence would touch a released object.
                return Enumerable.Range(0, Math.Min(count, 16)).Select(i =>
                {
                    list.GetItem((uint)i, out var product);
                    product.GetProductName(out var name); product.GetProductState(out var state); product.GetSignatureStatus(out var signature);
                    // Each product is released right after its three reads, so only the name,
                    // state and signature values leave the thread.
                    Marshal.ReleaseComObject(product);
                    return (Name: name, State: state, Signature: signature);
                }).ToArray();
            }
            finally { Marshal.ReleaseComObject(list); }
        });
        ManagementBaseObject? defender = null;
        // A missing Defender namespace or class throws ManagementException, which leaves defender
        // null; other exceptions still leave Read.
        try { defender = Wmi(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault(); } catch (ManagementException) { }
        // Defender is active when AntivirusEnabled is true and AMRunningMode is absent, null or
        // Normal; any other running mode makes it inactive.
        var defenderActive = defender != null && Flag(defender["AntivirusEnabled"]) == true && defender.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name == "AMRunningMode")?.Value is null or "Normal";
        var products = new JsonArray();
        foreach (var p in wsc)
        {
            // A Security Center product is active only at state 0; signaturesUpToDate is added
            // only when Normalize can judge the signature status.
            var row = new JsonObject { ["name"] = p.Name, ["source"] = "windows_security_center", ["active"] = p.State == 0 };
            if (Normalize.SignaturesUpToDate(p.Signature) is bool current) row["signaturesUpToDate"] = current;
            products.Add(row);
        }
        if (defender != null)
        {
            var row = new JsonObject { ["name"] = "Microsoft Defender", ["source"] = "defender_wmi", ["active"] = defenderActive };
            if (defender["AMProductVersion"] is string version) row["version"] = version;
            products.Add(row);
        }
        // Installed antivirus products come from the uninstall registry, at machine or user scope
        // per machineScope, and carry no active flag.
        foreach (var p in Normalize.InstalledAntivirus(new RegistryMetadataSource(machineScope).Installed()))
        {
            var row = new JsonObject { ["name"] = p.Name, ["source"] = "installed_software" };
            if (p.Version != null) row["version"] = p.Version;
            products.Add(row);
        }
        // The Security Center states decide enabled when AnyProtection gives an answer. The
        // aggregate provider health is queried only when it returns null, and its out value is
        // passed after the call fills it.
        var enabled = Normalize.AnyProtection(wsc.Select(p => p.State)) ?? Normalize.AggregateAntivirusActive(WscGetSecurityProviderHealth(4, out var health), health);
        // Each product is tagged by whether its name contains Defender. This lets Normalize set
        // Defender's own row aside and use defenderActive and its RealTimeProtectionEnabled flag
        // instead.
        var realtime = Normalize.SecurityCenterRealtime(wsc.Select(p => (p.Name.Contains("Defender", StringComparison.OrdinalIgnoreCase), p.State)), defenderActive, Flag(defender?["RealTimeProtectionEnabled"]));
        // Signature age comes from Defender only while it is active; otherwise both definition
        // keys are unknown with NOT_SUPPORTED.
        var updated = defenderActive ? Date(defender!["AntivirusSignatureLastUpdated"]) : null;
        return [ObservationCandidate.Known("antivirus.products", products), Fact("antivirus.enabled", enabled), Fact("antivirus.realtime", realtime),
            Fact("antivirus.definitions_age_hours", updated is { } u ? Math.Round((DateTimeOffset.UtcNow - u).TotalHours, 1) : null, SafeReason.NOT_SUPPORTED),
            Fact("antivirus.last_update", updated?.ToString("O"), SafeReason.NOT_SUPPORTED)];
    }

    /// <summary>
    /// Defender's protection features; reputation is SmartScreen for apps and files, whose policy
    /// wins over the user setting.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> Defender()
    {
        const string scope = @"root\Microsoft\Windows\Defender";
        // Both Single calls need exactly one status row and one preference row. Unlike in
        // Antivirus, a missing Defender namespace here throws out of Read.
        var status = Wmi(scope, "SELECT BehaviorMonitorEnabled,IsTamperProtected FROM MSFT_MpComputerStatus").Single();
        var preference = Wmi(scope, "SELECT MAPSReporting,PUAProtection,EnableControlledFolderAccess FROM MSFT_MpPreference").Single();
        int? number(string name) => preference[name] is { } v ? Convert.ToInt32(v) : null;
        // Policy first: any EnableSmartScreen DWORD decides, with 0 meaning off. Without it, the
        // Explorer string means on unless it equals Off, ignoring case; with neither, reputation
        // is unknown.
        var smartScreen = Dword(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen") is int policy ? policy != 0
            : Value(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled") is string setting ? !setting.Equals("Off", StringComparison.OrdinalIgnoreCase) : (bool?)null;
        // A detection whose time cannot be read compares as not recent, because a null date makes
        // the lifted comparison false.
        var detections = Wmi(scope, "SELECT InitialDetectionTime FROM MSFT_MpThreatDetection").Count(d => Date(d["InitialDetectionTime"]) > DateTimeOffset.UtcNow.AddDays(-30));
        // Cloud protection is on for any MAPSReporting above 0. PUA protection and controlled
        // folder access count as on only at exactly 1, so other modes read as off.
        return [Fact("antivirus.behavior_monitoring", Flag(status["BehaviorMonitorEnabled"])), Fact("antivirus.cloud_protection", number("MAPSReporting") is int maps ? maps > 0 : null),
            Fact("antivirus.pua_protection", number("PUAProtection") is int pua ? pua == 1 : null), Fact("antivirus.controlled_folder_access", number("EnableControlledFolderAccess") is int cfa ? cfa == 1 : null),
            Fact("antivirus.tamper_protection", Flag(status["IsTamperProtected"])), Fact("antivirus.reputation", smartScreen, SafeReason.NOT_SUPPORTED),
            ObservationCandidate.Known("antivirus.recent_detection_count", detections)];
    }

    /// <summary>
    /// Profiles 1 domain, 2 private, 4 public; action 0 blocks, 1 allows; direction 1 is inbound.
    /// Exposure lists the enabled inbound allow rules that open named local ports, first 100 by name.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> Firewall()
    {
        var service = ServiceState("mpssvc");
        // The policy COM object is released in finally, whether the rule walk succeeds or throws.
        var policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        try
        {
            bool enabled(int profile) => (bool)Com(policy, "FirewallEnabled", profile);
            // The inbound policy is BLOCK only when all three profiles default to blocking; a
            // single allowing profile makes it ALLOW.
            var block = new[] { 1, 2, 4 }.All(p => Convert.ToInt32(Com(policy, "DefaultInboundAction", p)) == 0);
            var rules = new List<JsonObject>();
            // Rules are enumerated through IEnumerable, and each rule object is released after it
            // is examined, whether it is kept or not.
            foreach (var rule in (System.Collections.IEnumerable)Com(policy, "Rules"))
            {
                // A rule counts as exposure when it is enabled, inbound, allowing and limited to
                // specific local ports; an empty port string or * is skipped. Protocol 6 gives
                // TCP, 17 UDP and anything else OTHER. Profiles stays the raw bitmask, so 6 means
                // private plus public.
                if ((bool)Com(rule, "Enabled") && Convert.ToInt32(Com(rule, "Direction")) == 1 && Convert.ToInt32(Com(rule, "Action")) == 1 && Com(rule, "LocalPorts") is string ports && ports is not ("" or "*"))
                    rules.Add(new JsonObject { ["name"] = Com(rule, "Name") as string ?? "", ["protocol"] = Convert.ToInt32(Com(rule, "Protocol")) switch { 6 => "TCP", 17 => "UDP", _ => "OTHER" }, ["localPorts"] = ports, ["profiles"] = Convert.ToInt32(Com(rule, "Profiles")) });
                Marshal.ReleaseComObject(rule);
            }
            // Rules are sorted by name, ignoring case, before the first 100 are kept, so the same
            // rule set gives the same cut.
            return [ObservationCandidate.Known("firewall.service.state", service), ObservationCandidate.Known("firewall.domain.enabled", enabled(1)), ObservationCandidate.Known("firewall.private.enabled", enabled(2)),
                ObservationCandidate.Known("firewall.public.enabled", enabled(4)), ObservationCandidate.Known("firewall.inbound_policy", block ? "BLOCK" : "ALLOW"),
                ObservationCandidate.Known("firewall.exposure_rules", new JsonArray([.. rules.OrderBy(r => (string)r["name"]!, StringComparer.OrdinalIgnoreCase).Take(100)]))];
        }
        finally { Marshal.ReleaseComObject(policy); }
    }

    /// <summary>
    /// BitLocker on the system drive: in use unless fully decrypted; protection status 1 is on,
    /// 0 off, 2 unknown.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> Encryption()
    {
        // Falls back to C: when the SystemDrive variable is unset.
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        // Single quotes are stripped from the drive before it enters the WQL text. With no
        // matching volume, the three BitLocker keys are NOT_APPLICABLE.
        var volume = Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption", $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='{drive.Replace("'", "")}'").FirstOrDefault() as ManagementObject;
        if (volume is null) return [ObservationCandidate.Known("encryption.system_drive", drive), .. Unknown(SafeReason.NOT_APPLICABLE, "encryption.bitlocker.enabled", "encryption.encryption.state", "encryption.protection.enabled")];
        // The output parameters of GetConversionStatus are disposed when the method returns.
        using var conversion = volume.InvokeMethod("GetConversionStatus", null, null);
        // A missing ReturnValue counts as 1. Any nonzero result leaves the state null, so both
        // enabled and state are unknown.
        var state = Convert.ToInt32(conversion?["ReturnValue"] ?? 1) == 0 ? WindowsInventorySource.ConversionState(WindowsInventorySource.Number(conversion!["ConversionStatus"])) : null;
        // A missing ProtectionStatus becomes 2; only 0 and 1 give a known answer.
        var protection = volume["ProtectionStatus"] is { } p ? Convert.ToInt32(p) : 2;
        return [ObservationCandidate.Known("encryption.system_drive", drive), Fact("encryption.bitlocker.enabled", state is null ? null : state != "DECRYPTED"), Fact("encryption.encryption.state", state),
            Fact("encryption.protection.enabled", protection is 0 or 1 ? protection == 1 : null)];
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetLocalGroupGetMembers(string? server, string group, int level, out nint buffer, int maxLength, out int read, out int total, nint resume);
    [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(nint buffer);
    [DllImport("netapi32.dll")] private static extern int NetUserModalsGet(string? server, int level, out nint buffer);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetAadJoinInformation(string? tenant, out nint info);
    [DllImport("netapi32.dll")] private static extern void NetFreeAadJoinInformation(nint info);

    /// <summary>Enabled local accounts; the built-in Administrator is SID -500, Guest -501.</summary>
    private static IReadOnlyList<ObservationCandidate> Accounts()
    {
        // Local accounts only; matching by SID suffix below finds the built-in accounts even when
        // they have been renamed.
        var users = Wmi(Cim, "SELECT SID,Disabled FROM Win32_UserAccount WHERE LocalAccount=True");
        // An account with no matching SID reads as not enabled (false); one whose Disabled value
        // is not a bool stays unknown.
        bool? enabled(string rid) => users.FirstOrDefault(u => ((string)u["SID"]).EndsWith(rid, StringComparison.Ordinal)) is { } u ? Flag(u["Disabled"]) is bool d ? !d : null : false;
        // The Administrators group is found by its well-known SID and translated to its local
        // name, so a localized name still works; the machine prefix is dropped.
        var group = new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)).Value.Split('\\').Last();
        // With level 0 and a maximum length of -1, the API sizes the buffer itself. Only the total
        // entry count is used, and the buffer is freed before the status is checked.
        var status = NetLocalGroupGetMembers(null, group, 0, out var buffer, -1, out _, out var total, 0);
        if (buffer != 0) NetApiBufferFree(buffer);
        if (status != 0) throw new System.ComponentModel.Win32Exception(status);
        // Only accounts whose Disabled flag is exactly false are counted as users.
        return [ObservationCandidate.Known("access.local_user_count", users.Count(u => Flag(u["Disabled"]) == false)), ObservationCandidate.Known("access.local_admin_count", total),
            Fact("access.builtin_admin.enabled", enabled("-500")), Fact("access.guest.enabled", enabled("-501"))];
    }

    /// <summary>Domain membership and Entra ID join (DSREG join type 1) together are a hybrid join.</summary>
    private static ObservationCandidate Join()
    {
        // Domain membership counts only when PartOfDomain is exactly true.
        var domain = Flag(Wmi(Cim, "SELECT PartOfDomain FROM Win32_ComputerSystem").Single()["PartOfDomain"]) == true;
        var cloud = false;
        // The join structure is freed whenever one is returned. Its first int is the join type,
        // and only 1 counts as an Entra ID join.
        if (NetGetAadJoinInformation(null, out var info) == 0 && info != 0)
            try { cloud = Marshal.ReadInt32(info) == 1; } finally { NetFreeAadJoinInformation(info); }
        // Both joins give HYBRID, domain alone DOMAIN, Entra alone AZURE_AD, and neither
        // WORKGROUP.
        return ObservationCandidate.Known("access.join.state", domain ? cloud ? "HYBRID" : "DOMAIN" : cloud ? "AZURE_AD" : "WORKGROUP");
    }

    /// <summary>
    /// USER_MODALS_INFO_0 (minimum length, maximum and minimum age in seconds, forced logoff,
    /// history) and _3 (lockout duration and window in seconds, threshold). A maximum age of
    /// 0xFFFFFFFF never expires.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> Lockout()
    {
        // Reads count consecutive 32-bit fields from the returned structure; the buffer is freed
        // in finally on both success and failure.
        uint[] modals(int level, int count)
        {
            var status = NetUserModalsGet(null, level, out var buffer);
            try { return status == 0 ? [.. Enumerable.Range(0, count).Select(i => (uint)Marshal.ReadInt32(buffer, i * 4))] : throw new System.ComponentModel.Win32Exception(status); }
            finally { if (buffer != 0) NetApiBufferFree(buffer); }
        }
        // Level 0 supplies five fields and level 3 supplies three; a failed call throws
        // Win32Exception out of Read.
        var password = modals(0, 5); var lockout = modals(3, 3);
        // Seconds become whole days by integer division; for example, 1,209,600 seconds gives 14
        // and 100,000 gives 1.
        var passwordPolicy = new JsonObject { ["minLength"] = password[0], ["minAgeDays"] = password[2] / 86400, ["historyLength"] = password[4] };
        // A never-expiring maximum age leaves maxAgeDays out instead of reporting a huge number of
        // days.
        if (password[1] != uint.MaxValue) passwordPolicy["maxAgeDays"] = password[1] / 86400;
        // Duration and window become whole minutes by integer division; for example, 1800 seconds
        // gives 30.
        return [ObservationCandidate.Known("access.password_policy", passwordPolicy),
            ObservationCandidate.Known("access.lockout_policy", new JsonObject { ["threshold"] = lockout[2], ["durationMinutes"] = lockout[0] / 60, ["windowMinutes"] = lockout[1] / 60 })];
    }

    /// <summary>
    /// Sign-in and remote-access settings as the registry and services hold them. LLMNR is on
    /// unless the policy turns multicast name resolution off; legacy TLS counts as enabled when a
    /// TLS 1.0 or 1.1 Schannel entry enables it and as disabled when every entry disables it.
    /// </summary>
    private static IReadOnlyList<ObservationCandidate> AccessRegistry()
    {
        const string terminal = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        // The policy value wins over the Terminal Server value. RDP is enabled only when the
        // chosen value is 0, and unknown when neither is set.
        var deny = Dword(Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fDenyTSConnections") ?? Dword(Hklm, terminal, "fDenyTSConnections");
        var hello = Dword(Hklm, @"SOFTWARE\Policies\Microsoft\PassportForWork", "Enabled");
        // Four optional Enabled values, Server and Client for TLS 1.0 and 1.1, each null when
        // absent.
        var tls = new[] { "TLS 1.0", "TLS 1.1" }.SelectMany(v => new[] { "Server", "Client" }.Select(side => Dword(Hklm, $@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\{v}\{side}", "Enabled"))).ToArray();
        // Autologin is on only when AutoAdminLogon is the string 1, so a DWORD or missing value
        // reads as off. LLMNR is off only when EnableMulticast is 0, so a missing policy reads as
        // on. Legacy TLS stays unknown when some entries are absent and none enables it.
        return [ObservationCandidate.Known("access.autologin.enabled", Value(Hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon") as string == "1"),
            Fact("access.rdp.enabled", deny is int d ? d == 0 : null), Fact("access.rdp.nla", Dword(Hklm, terminal + @"\WinStations\RDP-Tcp", "UserAuthentication") is int nla ? nla == 1 : null),
            Fact("access.remote_assistance", Dword(Hklm, @"SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp") is int help ? help == 1 : null),
            Fact("access.windows_hello", hello is int h ? h == 1 : null, SafeReason.NOT_SUPPORTED),
            ObservationCandidate.Known("access.openssh.state", ServiceState("sshd")), ObservationCandidate.Known("access.telnet.state", ServiceState("TlntSvr")),
            ObservationCandidate.Known("access.ftp.state", ServiceState("ftpsvc")), ObservationCandidate.Known("access.remote_registry.state", ServiceState("RemoteRegistry")),
            ObservationCandidate.Known("access.llmnr.enabled", Dword(Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast") != 0),
            Fact("access.legacy_tls.enabled", tls.Any(v => v is int e && e != 0) ? true : tls.All(v => v == 0) ? false : (bool?)null, SafeReason.NOT_SUPPORTED)];
    }

    private static IReadOnlyList<ObservationCandidate> Smb()
    {
        const string scope = @"root\Microsoft\Windows\SMB";
        // The server and client configurations must each return exactly one row.
        var server = Wmi(scope, "SELECT EnableSMB1Protocol,RequireSecuritySignature,EnableSecuritySignature FROM MSFT_SmbServerConfiguration").Single();
        var client = Wmi(scope, "SELECT EnableInsecureGuestLogons FROM MSFT_SmbClientConfiguration").Single();
        // Signing is REQUIRED when required, otherwise ENABLED when enabled, otherwise DISABLED,
        // which includes flags that cannot be read.
        return [Fact("access.smb1.enabled", Flag(server["EnableSMB1Protocol"])),
            ObservationCandidate.Known("access.smb.signing", Flag(server["RequireSecuritySignature"]) == true ? "REQUIRED" : Flag(server["EnableSecuritySignature"]) == true ? "ENABLED" : "DISABLED"),
            Fact("access.smb.insecure_guest", Flag(client["EnableInsecureGuestLogons"]))];
    }

    /// <summary>
    /// One row per listening TCP port, local when every listener on it is loopback; WinRM
    /// transports from its listener keys such as "*+HTTPS".
    /// </summary>
    private IReadOnlyList<ObservationCandidate> Listeners()
    {
        // IPv4 and IPv6 listeners are grouped by port, ordered by port and capped at 256 ports.
        // For example, an IPv4 loopback listener and an IPv6 non-loopback listener on 5432 give
        // ANY.
        var ports = new RegistryMetadataSource(machineScope).Listeners().GroupBy(l => l.Port).OrderBy(g => g.Key).Take(256)
            .Select(g => (JsonNode)new JsonObject { ["port"] = g.Key, ["protocol"] = "TCP", ["exposure"] = g.All(l => l.Loopback) ? "LOCAL" : "ANY" });
        using var root = RegistryKey.OpenBaseKey(Hklm, RegistryView.Registry64);
        using var winrm = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Listener", false);
        // Each key name's text after the last + is uppercased, and only HTTP and HTTPS are kept,
        // once each and sorted; *+HTTP and *+HTTPS, for example, give HTTP and HTTPS.
        var transports = (winrm?.GetSubKeyNames() ?? []).Select(n => n.Split('+').Last().ToUpperInvariant()).Where(t => t is "HTTP" or "HTTPS").Distinct().Order().Select(t => (JsonNode)t);
        return [ObservationCandidate.Known("access.listening_ports", new JsonArray([.. ports])), ObservationCandidate.Known("access.winrm.transports", new JsonArray([.. transports]))];
    }

    /// <summary>TcpipNetbiosOptions 2 disables NetBIOS over TCP/IP; 0 (DHCP default) and 1 leave it on.</summary>
    private static ObservationCandidate Netbios()
    {
        // Adapters whose option is null are dropped; if none remain, the key is NOT_APPLICABLE.
        var options = Wmi(Cim, "SELECT TcpipNetbiosOptions FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True").Select(a => a["TcpipNetbiosOptions"]).OfType<object>().Select(Convert.ToInt32).ToArray();
        // NetBIOS counts as enabled when any IP-enabled adapter's option is not 2; for example,
        // options 2 and 0 give true.
        return options.Length == 0 ? ObservationCandidate.Unknown("access.netbios.enabled", SafeReason.NOT_APPLICABLE) : ObservationCandidate.Known("access.netbios.enabled", options.Any(o => o != 2));
    }
}
