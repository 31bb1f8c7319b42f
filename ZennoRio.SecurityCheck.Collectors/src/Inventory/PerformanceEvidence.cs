/*
 * Samples Windows memory and per-volume disk performance counters through the native PDH API and
 * returns them as a versioned JSON evidence object. Read opens one query and registers memory
 * counters plus disk counters for each fixed drive. It takes a baseline collection, then three
 * samples a second apart, filtering each reading through ValidValue and grading blocks with
 * Status. An early failure or exception returns the shape built by Empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class PerformanceEvidence
{
    public const int SampleCount = 3;
    public const int IntervalMs = 1000;
    public static readonly IReadOnlyDictionary<string, string> MemoryCounters = new Dictionary<string, string>{["committedBytes"]="\\Memory\\Committed Bytes",["commitLimitBytes"]="\\Memory\\Commit Limit",["pagesInputPerSecond"]="\\Memory\\Pages Input/sec",["pagesOutputPerSecond"]="\\Memory\\Pages Output/sec"};
    /// <summary>
    /// These paths are relative; Read prefixes each one, giving for example \LogicalDisk(C:)\Disk
    /// Reads/sec.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DiskCounters = new Dictionary<string, string>{["readLatencyMs"]="Avg. Disk sec/Read",["writeLatencyMs"]="Avg. Disk sec/Write",["queueLength"]="Avg. Disk Queue Length",["readBytesPerSecond"]="Disk Read Bytes/sec",["writeBytesPerSecond"]="Disk Write Bytes/sec",["readsPerSecond"]="Disk Reads/sec",["writesPerSecond"]="Disk Writes/sec"};

    [DllImport("pdh.dll", EntryPoint="PdhOpenQueryW", CharSet=CharSet.Unicode, ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint PdhOpenQuery(string? source,nuint userData,out IntPtr query);
    [DllImport("pdh.dll", EntryPoint="PdhAddEnglishCounterW", CharSet=CharSet.Unicode, ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint PdhAddEnglishCounter(IntPtr query,string path,nuint userData,out IntPtr counter);
    [DllImport("pdh.dll", ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint PdhCollectQueryData(IntPtr query);
    /// <summary>
    /// The 16-byte layout, with the double at offset 8, matches the native formatted-value
    /// structure; only the status and the double are read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size=16)] private struct CounterValue { [FieldOffset(0)] public uint Status; [FieldOffset(8)] public double Value; }
    [DllImport("pdh.dll", ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint PdhGetFormattedCounterValue(IntPtr counter,uint format,out uint type,out CounterValue value);
    [DllImport("pdh.dll", ExactSpelling=true)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>
    /// A reading is kept only when the call returned 0, the counter status is 0 or 1, and the value
    /// is finite and between 0 and 9e15; otherwise it becomes null.
    /// </summary>
    public static double? ValidValue(uint apiStatus, uint counterStatus, double value) =>
        apiStatus==0 && counterStatus<=1 && double.IsFinite(value) && value>=0 && value<=9e15 ? value : null;
    /// <summary>
    /// Converts seconds per operation to milliseconds, so 0.0042 becomes 4.2. It yields null when
    /// the operations rate is null or not above zero, or when seconds is null or above 9e12.
    /// </summary>
    public static double? LatencyMilliseconds(double? seconds, double? operations) =>
        operations is > 0 && seconds is >= 0 and <= 9e12 ? Math.Round(seconds.Value*1000, 6) : null;
    /// <summary>
    /// An empty sequence yields SUCCESS, because All holds when there are no items.
    /// </summary>
    public static string Status(IEnumerable<double?> values) { var array=values.ToArray(); return array.All(v=>v is not null) ? "SUCCESS" : array.Any(v=>v is not null) ? "PARTIAL" : "FAILED"; }

    /// <summary>
    /// When at is null, the two timestamps each read the clock separately.
    /// </summary>
    public static JsonObject Empty(string status="FAILED", string reason="PROVIDER_UNAVAILABLE", DateTimeOffset? at=null) => new()
    {
        ["schemaVersion"]=1, ["status"]=status, ["startedAt"]=(at??DateTimeOffset.UtcNow).ToString("O"), ["collectedAt"]=(at??DateTimeOffset.UtcNow).ToString("O"),
        ["source"]="windows_pdh", ["samples"]=new JsonArray(), ["warnings"]=new JsonArray(reason)
    };

    public static JsonObject Read()
    {
        var started = DateTimeOffset.UtcNow; if(!OperatingSystem.IsWindows()) return Empty("UNSUPPORTED","NOT_SUPPORTED",started);
        IntPtr query=IntPtr.Zero; var counters=new Dictionary<string,IntPtr>();
        try
        {
            if(PdhOpenQuery(null,UIntPtr.Zero,out query)!=0 || query==IntPtr.Zero) return Empty("FAILED","PROVIDER_UNAVAILABLE",started);
            // Keeps fixed drives named with a letter and colon, reduced to a form like "C:", then
            // de-duplicated, sorted and capped at 16.
            var volumes = DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.Fixed && d.Name.Length>=2 && char.IsAsciiLetter(d.Name[0]) && d.Name[1]==':').Select(d=>d.Name[..2].ToUpperInvariant()).Distinct().OrderBy(v=>v).Take(16).ToArray();
            // A counter that fails to register is left out of the map, so Value later returns null
            // for it rather than aborting.
            void Add(string key,string path) { if(PdhAddEnglishCounter(query,path,UIntPtr.Zero,out var counter)==0 && counter!=IntPtr.Zero) counters[key]=counter; }
            foreach(var (key,path) in MemoryCounters) Add("memory."+key,path);
            foreach(var volume in volumes) foreach(var (key,path) in DiskCounters) Add(volume+"."+key,@"\LogicalDisk("+volume+@")\"+path);
            // This baseline collection is never read; the rate and average counters need a prior
            // collection to compute from.
            if(PdhCollectQueryData(query)!=0) return Empty("FAILED","PROVIDER_UNAVAILABLE",started);
            var samples=new JsonArray(); var stopwatch=Stopwatch.StartNew(); long previous=0; double? Value(string key)
            { if(!counters.TryGetValue(key,out var h)) return null; return ValidValue(PdhGetFormattedCounterValue(h,0x00009200,out _,out var value),value.Status,value.Value); }
            for(var i=0;i<SampleCount;i++)
            {
                // A failed collection still emits a sample, with every counter set to null.
                Thread.Sleep(IntervalMs); bool collected=PdhCollectQueryData(query)==0; var elapsed=stopwatch.ElapsedMilliseconds;
                // A gap of more than 5000 ms between samples discards all samples so far and
                // returns TIMEOUT.
                if(elapsed-previous>5000) return Empty("FAILED","TIMEOUT",started);
                var memory=new JsonObject(); foreach(var key in MemoryCounters.Keys) memory[key]=collected?Value("memory."+key):null;
                // When committed exceeds the limit, both values are nulled, which lowers the
                // memory status to PARTIAL or FAILED.
                var committed=memory["committedBytes"]?.GetValue<double>(); var limit=memory["commitLimitBytes"]?.GetValue<double>(); if(committed>limit && committed!=null && limit!=null) { memory["committedBytes"]=null; memory["commitLimitBytes"]=null; }
                var disks=new JsonArray();
                foreach(var volume in volumes)
                {
                    var disk=new JsonObject { ["volume"]=volume };
                    foreach(var key in DiskCounters.Keys) disk[key]=collected?Value(volume+"."+key):null;
                    disk["readLatencyMs"]=LatencyMilliseconds(disk["readLatencyMs"]?.GetValue<double>(),disk["readsPerSecond"]?.GetValue<double>());
                    disk["writeLatencyMs"]=LatencyMilliseconds(disk["writeLatencyMs"]?.GetValue<double>(),disk["writesPerSecond"]?.GetValue<double>());
                    // A latency is excluded from the status when its operations rate is exactly
                    // zero, so an idle volume can still rate SUCCESS. A null rate keeps the
                    // latency included.
                    disk["status"]=Status(DiskCounters.Keys.Where(n=>n!="readLatencyMs" || disk["readsPerSecond"]?.GetValue<double>()!=0.0).Where(n=>n!="writeLatencyMs" || disk["writesPerSecond"]?.GetValue<double>()!=0.0).Select(n=>disk[n]?.GetValue<double>()));
                    disks.Add(disk);
                }
                memory["status"]=Status(MemoryCounters.Keys.Select(n=>memory[n]?.GetValue<double>()));
                samples.Add(new JsonObject{["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),["windowMs"]=elapsed-previous,["memory"]=memory,["disks"]=disks}); previous=elapsed;
            }
            var statuses=samples.OfType<JsonObject>().SelectMany(s=>new[]{s["memory"]!["status"]!.GetValue<string>()}.Concat(s["disks"]!.AsArray().Select(d=>d!["status"]!.GetValue<string>())));
            // Any mix of statuses, including PARTIAL blocks, gives PARTIAL.
            var status=statuses.All(s=>s=="SUCCESS")?"SUCCESS":statuses.All(s=>s=="FAILED")?"FAILED":"PARTIAL";
            return new() { ["schemaVersion"]=1, ["status"]=status, ["startedAt"]=started.ToString("O"), ["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),
                ["source"]="windows_pdh", ["samples"]=samples, ["warnings"]=status=="SUCCESS" ? new JsonArray() : new JsonArray("COUNTERS_UNAVAILABLE") };
        }
        catch { return Empty("FAILED","COLLECTION_ERROR",started); }
        finally { if(query!=IntPtr.Zero) try { PdhCloseQuery(query); } catch {} }
    }
}
