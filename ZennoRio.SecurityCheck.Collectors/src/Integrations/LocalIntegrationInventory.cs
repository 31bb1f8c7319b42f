/*
 * Works out whether the process runs as LocalSystem or as the agent SID, and uses that to pick
 * either the per-machine agent file or the per-user scanner file. That file is DPAPI-protected,
 * and its owner, ACLs and parent directories are checked before it is loaded or saved. Tool
 * executables and configuration files are held to similar ownership and write-right rules before
 * use. Collected results are wrapped in a size-limited envelope, and providers that are not
 * configured get placeholder results. ReadOne ties it together: it loads the configuration, picks
 * one tool, and runs the collector on it.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Collections;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class LocalIntegrationInventory {
 public const string AgentSid="S-1-5-80-4041553912-107698954-65757719-3036676600-1382529860";
 /// <summary>
 /// True only for the LocalSystem SID or AgentSid. A null SID matches neither and gives false.
 /// </summary>
 public static bool UsesMachineConfiguration(string? sid)=>sid is "S-1-5-18" or AgentSid;
 /// <summary>
 /// The process identity is read and disposed on every access, so nothing is cached between calls.
 /// </summary>
 private static bool Machine { get { using var id=WindowsIdentity.GetCurrent();return UsesMachineConfiguration(id.User?.Value); } }
 private static readonly HashSet<string> CodeOwners=new() {"S-1-5-18","S-1-5-32-544",AgentSid,"S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"};
 public static bool TrustedCodeAcl(FileSystemSecurity security,bool ancestor=false) {
  // Fails at once if the owner is outside CodeOwners. Ancestor directories are tested against a
  // narrower set of rights (delete, change permissions, take ownership). The target itself also
  // counts data, append and attribute writes.
  if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !CodeOwners.Contains(owner.Value))return false; var writes=ancestor ? FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership : FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
  // Both explicit and inherited rules are read. Deny rules are ignored. Any Allow rule that grants
  // one of the chosen rights to a SID outside CodeOwners rejects the whole security descriptor.
  foreach (FileSystemAccessRule r in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(r.AccessControlType==AccessControlType.Allow&&(r.FileSystemRights&writes)!=0&&!CodeOwners.Contains(r.IdentityReference.Value))return false;return true;
 }
 public static void ValidateServicePaths(IntegrationTool tool,bool enforce=false) {
  // Checks run only under the machine identity or when enforce is set. The listed providers skip
  // them entirely.
  if(!(Machine||enforce)||tool.Provider is ("TCP_AVAILABILITY" or "NUT" or "SNMP" or "DUPLICATI" or "VEEAM_VBR" or "URBACKUP" or "NETBOX" or "ACRONIS_TASKS" or "MESHCENTRAL"))return;
  // MACRIUM_EXPORT checks only its CSV, KOPIA checks its executable and configuration file, and
  // every other provider checks its executable. Each parent up to the root must not be a reparse
  // point. For C:\T\r.exe, the file and C:\T get the full rights test, and C:\ gets the ancestor
  // test.
  foreach(var path in tool.Provider=="MACRIUM_EXPORT" ? new[]{tool.ConfigurationFile!} : tool.Provider=="KOPIA" ? new[]{tool.Executable,tool.ConfigurationFile!} : new[]{tool.Executable}){if(!TrustedCodeAcl(new FileInfo(path).GetAccessControl()))throw new UnauthorizedAccessException("TOOL_PERMISSION_UNSAFE");var ancestor=false;for(var parent=new DirectoryInfo(Path.GetDirectoryName(path)!);parent is not null;parent=parent.Parent){if((parent.Attributes&FileAttributes.ReparsePoint)!=0||!TrustedCodeAcl(parent.GetAccessControl(),ancestor))throw new UnauthorizedAccessException("TOOL_PERMISSION_UNSAFE");ancestor=true;}}
 }
 public static readonly string[] Providers = new[]{"RESTIC","KOPIA","SMARTCTL","NUT","SNMP","DUPLICATI","URBACKUP","VEEAM_VBR","NETBOX","ACRONIS_TASKS","MACRIUM_EXPORT","MESHCENTRAL","TCP_AVAILABILITY"};
 /// <summary>
 /// CommonApplicationData and the SecurityAgent folder under the machine identity,
 /// LocalApplicationData and SecurityScanner otherwise.
 /// </summary>
 public static string ConfigurationPath => Path.Combine(Environment.GetFolderPath(Machine ?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),"ZennoRio",Machine?"SecurityAgent":"SecurityScanner","integrations.dpapi");
 public static IntegrationTool[] Load() => Load(ConfigurationPath,Machine);
 /// <summary>
 /// Requires an administrator or SYSTEM caller. It then always reads the agent file with the
 /// machine checks, whatever the caller's own identity is.
 /// </summary>
 public static IntegrationTool[] LoadForAgent() { Administrator(); return Load(AgentConfigurationPath,true); }
 private static string AgentConfigurationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZennoRio","SecurityAgent","integrations.dpapi");
 private static IntegrationTool[] Load(string path,bool machine) {
  // A missing file yields an empty array. Existing parents that are reparse points reject the
  // load.
  if(!File.Exists(path))return Array.Empty<IntegrationTool>(); for(var parent=new DirectoryInfo(Path.GetDirectoryName(path)!);parent is not null;parent=parent.Parent)if(parent.Exists&&(parent.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("CONFIG_INVALID");
  // Only machine configuration gets ACL checks, and those cover just the file and its immediate
  // directory.
  if(machine){Validate(new FileInfo(path).GetAccessControl());Validate(new DirectoryInfo(Path.GetDirectoryName(path)!).GetAccessControl());}
  return IntegrationConfiguration.Load(path,machine?System.Security.Cryptography.DataProtectionScope.LocalMachine:System.Security.Cryptography.DataProtectionScope.CurrentUser);
 }
 /// <summary>
 /// Stricter than TrustedCodeAcl. Any Allow rule for a SID outside the three listed fails, even a
 /// read-only one, and the fourth CodeOwners SID is not accepted.
 /// </summary>
 private static void Validate(FileSystemSecurity security) { var trusted=new HashSet<string>{"S-1-5-18","S-1-5-32-544",AgentSid};if(security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner||!trusted.Contains(owner.Value))throw new InvalidDataException("CONFIG_INVALID");foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&!trusted.Contains(rule.IdentityReference.Value))throw new InvalidDataException("CONFIG_INVALID"); }
 /// <summary>
 /// Order: caller rights, entry validation, path checks forced with enforce, then the directory,
 /// which must already exist because it is never created. Reparse and ACL checks on that directory
 /// run before the LocalMachine-scope save.
 /// </summary>
 public static void SaveForAgent(IntegrationTool[] tools) { Administrator(); IntegrationConfiguration.Validate(tools);foreach(var t in tools)ValidateServicePaths(t,true);var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZennoRio","SecurityAgent");if(!Directory.Exists(directory))throw new InvalidDataException("CONFIG_INVALID");for(var parent=new DirectoryInfo(directory);parent is not null;parent=parent.Parent)if((parent.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("CONFIG_INVALID");Validate(new DirectoryInfo(directory).GetAccessControl());IntegrationConfiguration.Save(Path.Combine(directory,"integrations.dpapi"),System.Security.Cryptography.DataProtectionScope.LocalMachine,tools); }
 /// <summary>
 /// Passes for members of the Administrators role or for the SYSTEM account.
 /// </summary>
 private static void Administrator() { using var id=WindowsIdentity.GetCurrent();if(!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)&&!id.IsSystem)throw new UnauthorizedAccessException(); }
 /// <summary>
 /// Refused under the machine identity. Only reparse points are checked here, on the parents and on
 /// an existing file, with no ACL checks.
 /// </summary>
 public static void SaveForScanner(IntegrationTool[] tools) {if(Machine)throw new UnauthorizedAccessException(); var path=ConfigurationPath;for(var parent=new DirectoryInfo(Path.GetDirectoryName(path)!);parent is not null;parent=parent.Parent)if(parent.Exists&&(parent.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("CONFIG_INVALID");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("CONFIG_INVALID");IntegrationConfiguration.Save(path,System.Security.Cryptography.DataProtectionScope.CurrentUser,tools);}
 /// <summary>
 /// Each result may take 4096 UTF-8 bytes, or 32768 if data.kind is NETWORK_TOPOLOGY, within a
 /// running total of 56000. Oversized results become RESPONSE_LIMIT placeholders, and the
 /// placeholder's own size is added to the total. Example: 3000 + 30000 topology, then a 25000
 /// topology result gives 58000, which is over the limit, so it is replaced. Every result needs
 /// string id and provider fields.
 /// </summary>
 public static JsonObject Envelope(IEnumerable<JsonObject> results) { var array=new JsonArray();var size=0;foreach(var result in results) { var bytes=System.Text.Encoding.UTF8.GetByteCount(result.ToJsonString());var limit=(result["data"] is JsonObject data&&data["kind"] is JsonValue key&&key.TryGetValue<string>(out var kind)&&kind=="NETWORK_TOPOLOGY"?32768:4096); var projected=bytes<=limit&&size+bytes<=56000?result.DeepClone():Unavailable(result["id"]!.GetValue<string>(),result["provider"]!.GetValue<string>(),"FAILED","RESPONSE_LIMIT"); size+=System.Text.Encoding.UTF8.GetByteCount(projected.ToJsonString());array.Add(projected);} return new JsonObject {["schemaVersion"]=1,["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),["results"]=array};
 }
 /// <summary>
 /// errorCode is written as JSON null when error is omitted, and data is always null.
 /// </summary>
 public static JsonObject Unavailable(string id,string provider,string status,string? error=null)
  => new() {["id"]=id,["provider"]=provider,["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),["status"]=status,["errorCode"]=error,["data"]=null};
 /// <summary>
 /// Except compares names case-sensitively and drops duplicates. RESTIC becomes id
 /// "missing-restic".
 /// </summary>
 public static IEnumerable<JsonObject> MissingProviders(IEnumerable<string> configured) => Providers.Except(configured).Select(p=>Unavailable("missing-"+p.ToLowerInvariant(),p,"NOT_CONFIGURED",null));
 public static async Task<WindowsInventoryFact> ReadOne(string id, CancellationToken ct,IntegrationNetworkPermit? networkPermit=null)
 {
  // Uses the identity-dependent configuration. A duplicate id makes SingleOrDefault throw, which
  // is reported as COLLECTION_ERROR. Only the first envelope result is kept.
  try { var tool=Load().SingleOrDefault(t=>t.Id==id); if(tool is null)return WindowsInventoryFact.Unknown("integrations.local","windows_collector","PROVIDER_UNAVAILABLE");var env=await new ToolIntegrationCollector(new ReadOnlyIntegrationToolRunner(networkPermit)).Collect([tool],Environment.MachineName,ct);return WindowsInventoryFact.Known("integrations.local",env["results"]![0]!,"windows_collector"); }
  catch (OperationCanceledException) { throw; }
  catch { return WindowsInventoryFact.Unknown("integrations.local","windows_collector","COLLECTION_ERROR"); }
 }
}
