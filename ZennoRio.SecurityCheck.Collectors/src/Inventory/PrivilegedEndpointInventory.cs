/*
 * Collects privileged inventory facts (TPM, update history, missing updates, encryption,
 * antivirus, BitLocker drives) and hardware sensor readings while running as SYSTEM, and stores
 * them as JSON under a protected data folder for unprivileged readers. Each Execute writes a
 * staging file and moves it over the live file, and each Read loads it back. Both sides use the
 * same Secure check on folders and files and the same Valid check on contents. Merge fills unknown
 * regular observations from a valid endpoint snapshot.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Security.AccessControl;using System.Security.Principal;using System.Text.Encodings.Web;using System.Text.Json;using System.Text.Json.Nodes;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using ZennoRio.SecurityCheck.Collectors.Integrations;
namespace ZennoRio.SecurityCheck.Collectors.Inventory
{
 public static class PrivilegedEndpointInventory
 {
  /// <summary>
  /// Probe codes whose catalog keys make up the privileged snapshot.
  /// </summary>
  public static readonly ProbeCode[] Probes={ProbeCode.Tpm,ProbeCode.UpdateHistory,ProbeCode.UpdateMissing,ProbeCode.Encryption,ProbeCode.Antivirus};
  /// <summary>
  /// Every key the snapshot must hold exactly once; Valid compares against both its length and its
  /// members.
  /// </summary>
  public static readonly string[] Keys=ProbeCatalog.All.Where(p=>Probes.Contains(p.Code)).SelectMany(p=>p.Keys).ToArray();
  /// <summary>
  /// Well-known SIDs for LocalSystem and the built-in Administrators group, the only identities
  /// allowed to own or write the data files and folders.
  /// </summary>
  private static readonly string[] Writers={"S-1-5-18","S-1-5-32-544"};
  /// <summary>
  /// Rights treated as write access when checking ACLs; an Allow rule holding any of them must
  /// belong to a Writers SID.
  /// </summary>
  private const FileSystemRights Writes=FileSystemRights.CreateFiles|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
  /// <summary>
  /// Data folder under the machine-wide application data folder; the snapshot lives inside it as
  /// inventory.json.
  /// </summary>
  public static string DirectoryPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZennoRio","PrivilegedEndpoint");private static string SnapshotPath=>Path.Combine(DirectoryPath,"inventory.json");
  /// <summary>
  /// Secure rejects missing entries and reparse points, requires a Writers owner, and checks
  /// explicit and inherited Allow rules. The no-argument form checks the data folder and its
  /// parent. Valid requires schema 1 and the local hostname. The snapshot may be at most 15 minutes
  /// old and not in the future; 16 minutes fails. Each key must appear exactly once, with facts
  /// collected up to 3 minutes before the snapshot. The BitLocker fact is then checked. A missing
  /// driveLetter makes the null-forgiving access throw, and the catch turns that into false.
  /// </summary>
  internal static bool Secure(FileSystemInfo entry){if(!entry.Exists||(entry.Attributes&FileAttributes.ReparsePoint)!=0)return false;var s=entry is DirectoryInfo d?(FileSystemSecurity)d.GetAccessControl():((FileInfo)entry).GetAccessControl();if(!Writers.Contains(s.GetOwner(typeof(SecurityIdentifier))?.Value??""))return false;return s.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().All(r=>r.AccessControlType!=AccessControlType.Allow||(r.FileSystemRights&Writes)==0||Writers.Contains(r.IdentityReference.Value));}internal static bool Secure(){return Secure(new DirectoryInfo(System.IO.Path.GetDirectoryName(DirectoryPath))!)&&Secure(new DirectoryInfo(DirectoryPath));}public static bool Valid(PrivilegedEndpointSnapshot snapshot,DateTimeOffset now,string hostname){if(snapshot.SchemaVersion!=1||snapshot.Hostname!=hostname||snapshot.CollectedAt>now||now-snapshot.CollectedAt>TimeSpan.FromMinutes(15)||snapshot.Observations==null||snapshot.BitLockerDrives==null||snapshot.Observations.Any(f=>f==null)||snapshot.Observations.Length!=Keys.Length||snapshot.Observations.Select(f=>f.Key).Distinct().Count()!=Keys.Length||snapshot.Observations.Any(f=>!Keys.Contains(f.Key)||f.CollectedAt>snapshot.CollectedAt||snapshot.CollectedAt-f.CollectedAt>TimeSpan.FromMinutes(3)))return false;try{foreach(var fact in snapshot.Observations)CollectorCatalog.Validate(fact,CollectorCatalog.Entries.Single(e=>e.Key==fact.Key).Module);}catch{return false;}var d=snapshot.BitLockerDrives;if(d.Key!="security.bitlockerDrives"||d.Source!="wmi"||d.EvidenceKey!=null||(d.Reason!=null&&!Enum.TryParse<SafeReason>(d.Reason,out _)))return false;if(d.Status=="UNKNOWN"||d.Status=="UNSUPPORTED")return d.Value==null;if(d.Status!="OBSERVED"||!(d.Value is JsonArray r)||r.Count>16)return false;try{return r.All(n=>n is JsonObject o&&o.All(p=>new[]{"driveLetter","protectionStatus","conversionStatus","encryptionPercentage"}.Contains(p.Key))&&Regex.IsMatch(o["driveLetter"]!.GetValue<string>(),"^[A-Z]:$")&&new[]{"ON","OFF","UNKNOWN"}.Contains(o["protectionStatus"]!.GetValue<string>())&&(o["conversionStatus"]==null||new[]{"DECRYPTED","ENCRYPTED","ENCRYPTING","DECRYPTING","ENCRYPTION_PAUSED","DECRYPTION_PAUSED"}.Contains(o["conversionStatus"]!.GetValue<string>()))&&(o["encryptionPercentage"]==null||(o["encryptionPercentage"]!.GetValue<long>()>=0&&o["encryptionPercentage"]!.GetValue<long>()<=100)))&&r.Select(d=>d["driveLetter"]!.GetValue<string>()).Distinct().Count()==r.Count;}catch{return false;}}
  /// <summary>
  /// Returns null on any failure: unsafe folders or file, a size outside 2 to 65536 bytes, bad
  /// JSON, or a failed Valid check.
  /// </summary>
  public static PrivilegedEndpointSnapshot Read(){try{if(!Secure())return null;var info=new FileInfo(SnapshotPath);if(!Secure(info)||info.Length<2||info.Length>65536)return null;using var s=new FileStream(SnapshotPath,FileMode.Open,FileAccess.Read,FileShare.Read);var r=JsonSerializer.Deserialize<PrivilegedEndpointSnapshot>(s,CollectorPipe.Options);return r!=null&&Valid(r,DateTimeOffset.UtcNow,Environment.MachineName)?r:null;}catch{return null;}}
  /// <summary>
  /// Only entries whose regular value is null are replaced, and only by snapshot facts that carry a
  /// value. A null or invalid snapshot leaves the regular list as it was. Valid has already made
  /// keys unique, so ToDictionary cannot hit a duplicate.
  /// </summary>
  public static IReadOnlyList<ObservationCandidate> Merge(IReadOnlyList<ObservationCandidate> regular,PrivilegedEndpointSnapshot snapshot){if(snapshot==null||!Valid(snapshot,DateTimeOffset.UtcNow,Environment.MachineName))return regular;var replacements=snapshot.Observations.Where(f=>f.Value!=null).ToDictionary(f=>f.Key);return regular.Select(f=>f.Value==null&&replacements.TryGetValue(f.Key,out var r)?r:f).ToArray();}
  /// <summary>
  /// Refuses to run unless the process is SYSTEM and the folders pass Secure. A 150-second watchdog
  /// exits the process with Timeout unless the finally block cancels it first. Each module runs
  /// once with all of its keys. If a module throws, its keys become Unknown with COLLECTION_ERROR,
  /// so the key count still matches Valid. The result is validated and kept within the 65536-byte
  /// cap Read enforces. It is flushed to disk as inventory.next, then moved over the live file, so
  /// readers see the old file or the whole new one.
  /// </summary>
  public static async Task<int> Execute(){if(!WindowsIdentity.GetCurrent().IsSystem||!Secure())return(int)ExitCode.SchemaError;using var watchdog=new CancellationTokenSource();_=Task.Delay(TimeSpan.FromSeconds(150),watchdog.Token).ContinueWith(t=>{if(!t.IsCanceled)Environment.Exit((int)ExitCode.Timeout);},TaskScheduler.Default);try{var runner=new IsolatedCollectorRunner(Path.Combine(AppContext.BaseDirectory,"ZennoRio.SecurityCheck.CollectorHost.exe"));var observations=new List<ObservationCandidate>();foreach(var module in Keys.Select(k=>CollectorCatalog.Entries.Single(e=>e.Key==k).Module).Distinct()){var keys=Keys.Where(k=>CollectorCatalog.Entries.Single(e=>e.Key==k).Module==module).ToHashSet();try{observations.AddRange((await runner.RunAsync(module,false,keys,CancellationToken.None)).Observations);}catch{observations.AddRange(keys.Select(k=>ObservationCandidate.Unknown(k,SafeReason.COLLECTION_ERROR)));}}var snapshot=new PrivilegedEndpointSnapshot(1,Environment.MachineName,DateTimeOffset.UtcNow,observations.ToArray(),new WindowsInventorySource().BitLockerDrives());if(!Valid(snapshot,DateTimeOffset.UtcNow,Environment.MachineName))return(int)ExitCode.SchemaError;var data=JsonSerializer.SerializeToUtf8Bytes(snapshot,CollectorPipe.Options);if(data.Length>65536)return(int)ExitCode.SchemaError;var staging=Path.Combine(DirectoryPath,"inventory.next");if(File.Exists(staging)&&!Secure(new FileInfo(staging))||File.Exists(SnapshotPath)&&!Secure(new FileInfo(SnapshotPath)))return(int)ExitCode.SchemaError;using(var stream=new FileStream(staging,FileMode.Create,FileAccess.Write,FileShare.None)){await stream.WriteAsync(data);stream.Flush(true);}File.Move(staging,SnapshotPath,true);return(int)ExitCode.Success;}finally{watchdog.Cancel();}}
 }
 /// <summary>
 /// Sensor snapshot stored as sensors.json; Error carries a code from the allowed list when
 /// readings are missing.
 /// </summary>
 public sealed record PrivilegedSensorSnapshot(int SchemaVersion,string Hostname,DateTimeOffset CollectedAt,HardwareSensor[] Sensors,string Error);
 public static class PrivilegedSensorInventory
 {
  /// <summary>
  /// Error codes allowed in a sensor snapshot. A collector reason outside this list is written as
  /// COLLECTION_ERROR.
  /// </summary>
  private static readonly string[] Errors={"SENSORS_UNAVAILABLE","SENSOR_VALUES_UNAVAILABLE","SENSOR_PROVIDER_FAILED","PERMISSION_REQUIRED","COLLECTION_ERROR","NOT_SUPPORTED","TIMEOUT","CANCELLED","RESPONSE_LIMIT"};
  /// <summary>
  /// Copy of the pipe options that fails deserialization on unknown JSON members.
  /// </summary>
  private static readonly JsonSerializerOptions Options=new(CollectorPipe.Options){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
  /// <summary>
  /// The scanner flag picks the scanner runtime folder instead of the endpoint folder; both that
  /// folder and its parent must pass Secure.
  /// </summary>
  private static string SensorDirectory(bool scanner)=>scanner?ScannerSensorRuntime.DirectoryPath:PrivilegedEndpointInventory.DirectoryPath;private static string SensorPath(bool scanner)=>Path.Combine(SensorDirectory(scanner),"sensors.json");private static bool DirectoriesSecure(bool scanner)=>PrivilegedEndpointInventory.Secure(new DirectoryInfo(Path.GetDirectoryName(SensorDirectory(scanner))))&&PrivilegedEndpointInventory.Secure(new DirectoryInfo(SensorDirectory(scanner)));
  /// <summary>
  /// Accepts schema 1 for the local host, at most 7 minutes old, with up to 64 sensors. Each sensor
  /// needs a hardware name, a name, the librehardwaremonitor source, and must compare equal to its
  /// sanitized form. Hardware, name and kind must be unique together. An empty list, or any sensor
  /// without a value, needs an error code.
  /// </summary>
  public static bool Valid(PrivilegedSensorSnapshot s,DateTimeOffset now,string hostname)=>!(s.SchemaVersion!=1||s.Hostname!=hostname||s.CollectedAt>now||now-s.CollectedAt>TimeSpan.FromMinutes(7)||s.Sensors==null||s.Sensors.Length>64||s.Error!=null&&!Errors.Contains(s.Error)||s.Sensors.Any(r=>r==null||r.Hardware==null||r.Name==null||r.Source!="librehardwaremonitor"||HardwareTelemetry.Sanitize(r)!=r)||s.Sensors.Select(r=>(r.Hardware,r.Name,r.Kind)).Distinct().Count()!=s.Sensors.Length||(s.Sensors.Length==0&&s.Error==null)||(s.Sensors.Any(r=>!r.Value.HasValue)&&s.Error==null));
  /// <summary>
  /// Mirrors the endpoint Read with a 32768-byte cap and strict options, returning sensors, error
  /// and collection time, or null on any failure.
  /// </summary>
  public static LocalSensorResult Read(bool scanner=false){try{if(!DirectoriesSecure(scanner))return null;var info=new FileInfo(SensorPath(scanner));if(!PrivilegedEndpointInventory.Secure(info)||info.Length<2||info.Length>32768)return null;using var s=new FileStream(SensorPath(scanner),FileMode.Open,FileAccess.Read,FileShare.Read);var r=System.Text.Json.JsonSerializer.Deserialize<PrivilegedSensorSnapshot>(s,Options);return r!=null&&Valid(r,DateTimeOffset.UtcNow,Environment.MachineName)?new LocalSensorResult(r.Sensors,r.Error,r.CollectedAt):null;}catch{return null;}}
  /// <summary>
  /// A 45-second deadline covers the whole run, and smartctl gets at most 27 seconds of it;
  /// smartctl failures are ignored. A non-object result becomes an empty snapshot with an error
  /// code. Otherwise exactly one provider is expected, and its collectedAt is parsed with invariant
  /// culture. The staging and move steps match the endpoint writer. Cancellation returns Timeout.
  /// Any other exception, including Single finding several providers, returns SchemaError.
  /// </summary>
  public static async Task<int> Execute(bool scanner=false){if(!WindowsIdentity.GetCurrent().IsSystem||!DirectoriesSecure(scanner))return(int)ExitCode.SchemaError;using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(45));using(var smartDeadline=CancellationTokenSource.CreateLinkedTokenSource(deadline.Token)){smartDeadline.CancelAfter(TimeSpan.FromSeconds(27));try{await BundledSmartctl.Produce(scanner,smartDeadline.Token);}catch(OperationCanceledException){}catch{}}var fact=await new IsolatedWindowsInventory(Path.Combine(AppContext.BaseDirectory,"ZennoRio.SecurityCheck.CollectorHost.exe"),false).CollectSensorPartAsync(deadline.Token);try{PrivilegedSensorSnapshot s;if(!(fact.Value is System.Text.Json.Nodes.JsonObject o))s=new(1,Environment.MachineName,DateTimeOffset.UtcNow,Array.Empty<HardwareSensor>(),Errors.Contains(fact.Reason??"")?fact.Reason:"COLLECTION_ERROR");else{var sensors=System.Text.Json.JsonSerializer.Deserialize<HardwareSensor[]>(o["sensors"],Options);var meta=o["providers"].AsArray().Single();if(meta["source"].GetValue<string>()!="librehardwaremonitor")return(int)ExitCode.SchemaError;s=new(1,Environment.MachineName,DateTimeOffset.Parse(meta["collectedAt"].GetValue<string>(),System.Globalization.CultureInfo.InvariantCulture),sensors,meta["errorCode"]?.GetValue<string>());}if(!Valid(s,DateTimeOffset.UtcNow,Environment.MachineName))return(int)ExitCode.SchemaError;var data=JsonSerializer.SerializeToUtf8Bytes(s,Options);if(data.Length>32768)return(int)ExitCode.SchemaError;var staging=Path.Combine(SensorDirectory(scanner),"sensors.next");if(File.Exists(staging)&&!PrivilegedEndpointInventory.Secure(new FileInfo(staging))||File.Exists(SensorPath(scanner))&&!PrivilegedEndpointInventory.Secure(new FileInfo(SensorPath(scanner))))return(int)ExitCode.SchemaError;using(var stream=new FileStream(staging,FileMode.Create,FileAccess.Write,FileShare.None)){await stream.WriteAsync(data,deadline.Token);stream.Flush(true);}File.Move(staging,SensorPath(scanner),true);return(int)ExitCode.Success;}catch(OperationCanceledException){return(int)ExitCode.Timeout;}catch{return(int)ExitCode.SchemaError;}}
 }
}
