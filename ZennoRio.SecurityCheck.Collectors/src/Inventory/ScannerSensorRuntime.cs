/*
 * Gets a local hardware sensor result from PrivilegedSensorInventory, and if none is stored or a
 * refresh is asked for, starts the Task Scheduler task named TaskName to produce one. Before
 * running the task, it checks the task's XML definition and security descriptor against a fixed
 * shape in ValidTask. It then polls the inventory until a result is ready by RefreshReady's rule
 * or a time limit ends.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Xml;
using System.Xml.Linq;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class ScannerSensorRuntime
{
    public const string TaskName = "ZennoRioScannerHardwareSensors";

    public static string DirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZennoRio", "ScannerSensors");

    public static string Executable =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "ZennoRio", "SecurityScanner", "CollectorHost", "ZennoRio.SecurityCheck.CollectorHost.exe");

    /// <summary>
    /// The public overload fixes the expected arguments and an execution limit of PT1M, an ISO 8601
    /// duration of one minute.
    /// </summary>
    public static bool ValidTask(string xml, string descriptor) =>
        ValidTask(xml, descriptor, "--scanner-hardware-sensors", "PT1M");

    internal static bool ValidTask(string xml, string descriptor, string arguments, string limit)
    {
        try
        {
            using StringReader text = new(xml);
            // With DTDs prohibited, no resolver and a 32768-character cap, a document that breaks
            // these limits throws, and the catch turns that into false.
            XmlReaderSettings settings = new()
            { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 };
            using XmlReader reader = XmlReader.Create(text, settings);
            XDocument document = XDocument.Load(reader);
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            XElement[] actions = document.Root?.Element(ns + "Actions")?.Elements().ToArray() ?? [];
            XElement[] principals = document.Root?.Element(ns + "Principals")?.Elements().ToArray() ?? [];
            // Any one mismatch rejects the task. The root must be Task, with exactly one Exec
            // action whose command and arguments match exactly and with no working directory.
            // There must be exactly one principal, whose UserId is SYSTEM by name or SID and which
            // has no LogonType element. There must be no triggers, the policy must be IgnoreNew,
            // and the limit must match.
            if (document.Root?.Name != ns + "Task" || actions.Length != 1 || actions[0].Name != ns + "Exec" ||
                (string?)actions[0].Element(ns + "Command") != Executable ||
                (string?)actions[0].Element(ns + "Arguments") != arguments ||
                ((string?)actions[0].Element(ns + "WorkingDirectory") ?? "").Length != 0 ||
                principals.Length != 1 ||
                (string?)principals[0].Element(ns + "UserId") is not ("SYSTEM" or "S-1-5-18") ||
                principals[0].Element(ns + "LogonType") is not null ||
                (document.Root?.Element(ns + "Triggers")?.Elements().Any() ?? false) ||
                (string?)document.Root?.Element(ns + "Settings")?.Element(ns + "MultipleInstancesPolicy") != "IgnoreNew" ||
                (string?)document.Root?.Element(ns + "Settings")?.Element(ns + "ExecutionTimeLimit") != limit)
                return false;
            // The descriptor is an SDDL string, and a parse failure throws and so returns false.
            RawSecurityDescriptor raw = new(descriptor);
            string? owner = raw.Owner?.Value;
            // The owner must be LocalSystem or Administrators, and every ACE must be a CommonAce.
            // Allow ACEs for any other SID must grant none of the masked bits, while deny ACEs
            // always pass.
            return owner is "S-1-5-18" or "S-1-5-32-544" && raw.DiscretionaryAcl is not null &&
                raw.DiscretionaryAcl.Cast<GenericAce>().All(x => x is CommonAce) &&
                raw.DiscretionaryAcl.OfType<CommonAce>().All(ace => ace.AceQualifier != AceQualifier.AccessAllowed ||
                    ace.SecurityIdentifier.Value is "S-1-5-18" or "S-1-5-32-544" ||
                    (ace.AccessMask & 0x500D0156) == 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Without refresh, any non-null result is ready. With refresh, a result collected at 12:00:05
    /// counts for a request made at 12:00:03, and one from 11:59:00 does not.
    /// </summary>
    public static bool RefreshReady(LocalSensorResult? current, DateTimeOffset requestedAt, bool refresh) =>
        current is not null && (!refresh || current.CollectedAt >= requestedAt);

    public static LocalSensorResult? Read(bool refresh = false)
    {
        // A stored result is returned at once unless a refresh is requested.
        LocalSensorResult? state = PrivilegedSensorInventory.Read(true);
        if (state is not null && !refresh) return state;
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        dynamic? run = null;
        try
        {
            Type? type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null) return null;
            service = Activator.CreateInstance(type);
            service.Connect();
            folder = service.GetFolder("\\");
            task = folder.GetTask(TaskName);
            // The task is run only if it is enabled, its principal's logon type is 5 and ValidTask
            // accepts it.
            if (!((bool)task.Enabled) || (int)task.Definition.Principal.LogonType != 5 ||
                !ValidTask((string)task.Xml, (string)task.GetSecurityDescriptor(7)))
                return null;
            // The time is captured before Run, so a result written by this run is never older than
            // it.
            DateTimeOffset requested = DateTimeOffset.UtcNow;
            run = task.Run(null);
            Stopwatch wait = Stopwatch.StartNew();
            // Polls every 200 ms, for up to 45 seconds on refresh and 10 seconds otherwise.
            while (wait.Elapsed < TimeSpan.FromSeconds(refresh ? 45 : 10))
            {
                Thread.Sleep(200);
                state = PrivilegedSensorInventory.Read(true);
                if (RefreshReady(state, requested, refresh)) return state;
            }
            // A timeout gives an empty TIMEOUT result, which is distinct from the null returned on
            // failure.
            return new LocalSensorResult([], "TIMEOUT", null);
        }
        catch { return null; }
        finally
        {
            // COM objects are released in reverse order of acquisition, skipping any that were
            // never created.
            foreach (object? item in new object?[] { run, task, folder, service })
                if (item is not null && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
        }
    }
}
