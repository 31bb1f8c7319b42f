/*
 * Samples total processor utilisation through the Windows Performance Data Helper API. It returns
 * the result as a percentage rounded to two places, or null when any step fails. Read opens a
 * query, adds the English-named total counter and collects twice with a pause between. It then
 * formats the value and closes any opened query in its finally block. ValidValue decides whether a
 * formatted result is usable, and Select chooses between two caller-supplied readers by logical
 * processor count.
 */
using System.Runtime.InteropServices;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class ProcessorGroupCpu
{
    /// <summary>
    /// The path uses English counter names so that the English-name add call can resolve it
    /// whatever the system display language is.
    /// </summary>
    public const string CounterPath = @"\Processor Information(_Total)\% Processor Time";
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint OpenQuery(string? dataSource, nuint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint AddEnglishCounter(nint query, string counterPath, nuint userData, out nint counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CollectQueryData(nint query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterValue", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetFormattedCounterValue(nint counter, uint format, out uint type, out CounterValue value);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CloseQuery(nint query);

    /// <summary>
    /// Accepts only a zero API status, a counter status of 0 or 1, and a finite value from 0 to
    /// 100. For example, 37.456 with both statuses 0 gives 37.46, while 100.2 or NaN gives null.
    /// </summary>
    public static double? ValidValue(uint apiStatus, uint counterStatus, double value)
    {
        return apiStatus == 0 && counterStatus <= 1 && double.IsFinite(value) && value >= 0 && value <= 100
            ? Math.Round(value, 2)
            : null;
    }

    public static double? Read()
    {
        var query = IntPtr.Zero;
        try
        {
            // Each native call returns a nonzero status on failure, and any failure or zero handle
            // ends the read with null.
            if (OpenQuery(null, UIntPtr.Zero, out query) != 0 || query == IntPtr.Zero)
                return null;
            if (AddEnglishCounter(query, CounterPath, UIntPtr.Zero, out var counter) != 0 || counter == IntPtr.Zero)
                return null;
            if (CollectQueryData(query) != 0)
                return null;
            // A percentage counter is computed from the difference between two collections. The
            // first collection only sets a baseline, and the pause gives the second a measurable
            // interval.
            Thread.Sleep(250);
            return CollectQueryData(query) != 0
                ? null
                : ValidValue(GetFormattedCounterValue(counter, 0x0200 | 0x8000, out _, out var value), value.Status, value.Value);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Closing the query also releases the counter added to it. Errors from the close are
            // swallowed so an exception here cannot replace the value already being returned.
            if (query != IntPtr.Zero)
            {
                try
                {
                    CloseQuery(query);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Zero processors gives null without calling either delegate. Up to 64 calls primaryGroup and
    /// anything larger calls allGroups, so 128 logical processors invokes allGroups.
    /// </summary>
    public static double? Select(uint logicalProcessors, Func<double?> primaryGroup, Func<double?> allGroups)
    {
        return logicalProcessors == 0 ? null : logicalProcessors <= 64 ? primaryGroup() : allGroups();
    }

    /// <summary>
    /// Matches what the native call writes: the status in the first four bytes and the double at
    /// offset 8, padded to 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct CounterValue
    {
        [FieldOffset(0)]
        public uint Status;

        [FieldOffset(8)]
        public double Value;
    }
}
