/*
 * Passes a device identity between an unelevated caller and a privileged helper over a local named
 * pipe. There are two paths: Associate starts an elevated helper process that runs Execute, and
 * AssociateInstalled runs a scheduled task whose process runs ExecuteInstalled. In both, the
 * privileged side loads or creates the CompanyDeviceIdentity and writes its id and claim. The
 * caller side rebuilds the identity, passes it to the associate callback and sends back the
 * resulting hint. The privileged side saves that hint and answers true. Associate and Execute
 * compare peer process ids, AssociateInstalled checks the pipe's owner, and every wait shares a
 * 90-second deadline.
 */
using System.IO.Pipes; using System.Diagnostics; using System.Security.AccessControl; using System.Security.Principal;
using System.Security.Cryptography; using System.Text.Json; using System.Text.Json.Serialization;
namespace ZennoRio.SecurityCheck.Collectors;
public static class CompanyIdentityBroker {
 public const string InstalledTaskName = "ZennoRioScannerIdentity";
 const string InstalledPipeName = "ZennoRio.Scanner.Identity.v1";
 /// <summary>
 /// Builds an ACL that does not inherit entries. It denies network logons, gives the owner full
 /// control and gives local Administrators read/write.
 /// </summary>
 public static PipeSecurity PipeSecurityFor(SecurityIdentifier owner) {
  var acl = new PipeSecurity(); acl.SetAccessRuleProtection(true, false); acl.SetOwner(owner);
  acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
  acl.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
  acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
  return acl;
 }
 public static async Task Associate(Func<CompanyDeviceIdentity, Task<CompanyAssociationHint>> associate,
  CancellationToken ct, string? helperPath = null) {
  // Embeds the caller's process id so Execute can match the prefix against its second argument,
  // plus 32 random hex characters. For pid 4321 the name is 55 characters, which is within
  // Execute's 120-character limit.
  string name = "ZennoRio.Identity." + Environment.ProcessId + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
  using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(90));
  var owner = WindowsIdentity.GetCurrent().User;
  // With FirstPipeInstance, creation fails if a pipe with this name already exists, and at most
  // one client can connect.
  var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
   PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, PipeSecurityFor(owner),
   HandleInheritability.None, 0);
  try {
   var exe = helperPath ?? Path.Combine(AppContext.BaseDirectory, "CollectorHost", "ZennoRio.SecurityCheck.CollectorHost.exe");
   // The runas verb asks Windows to start the helper elevated. The two arguments are exactly what
   // Execute parses: the pipe name and this process id.
   Process child = Process.Start(new ProcessStartInfo(exe, name + " " + Environment.ProcessId) {
    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
   }) ?? throw new InvalidOperationException("IDENTITY_HELPER_FAILED");
   using var childExit = child;
   try {
    var connected = pipe.WaitForConnectionAsync(deadline.Token);
    var exited = childExit.WaitForExitAsync(deadline.Token);
    // If the helper exits before connecting, awaiting its exit task first surfaces any
    // cancellation; otherwise the method reports IDENTITY_HELPER_EXITED.
    if (await Task.WhenAny(connected, exited) == exited && !pipe.IsConnected) { await exited; throw new InvalidOperationException("IDENTITY_HELPER_EXITED"); }
    await connected;
   }
   catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
    throw new InvalidOperationException("Windows administratorska potvrda ili pokretanje CollectorHost-a nije završeno u 90 sekundi.");
   }
   // The connected client must be the process just launched; any other pid is rejected before any
   // data is read.
   if (!CollectorPipe.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint clientPid) || clientPid != child.Id)
    throw new InvalidDataException("IDENTITY_PEER_INVALID");
   var request = await CollectorPipe.Read<IdentityProtocol>(pipe, deadline.Token);
   // The claim arrives as hex. The decoded bytes are zeroed in the finally block whether or not
   // association succeeds.
   var secret = Convert.FromHexString(request.Claim);
   try {
    using var identity = new CompanyDeviceIdentity(request.DeviceId, secret);
    var hint = await associate(identity);
    await CollectorPipe.Write(pipe, hint, deadline.Token);
    // The helper answers true only after SaveHint returns. A false answer means the hint was not
    // stored.
    if (!await CollectorPipe.Read<bool>(pipe, deadline.Token)) throw new InvalidDataException("DEVICE_HINT_NOT_SAVED");
   }
   finally { CryptographicOperations.ZeroMemory(secret); }
  }
  finally { pipe.Dispose(); }
 }
 /// <summary>
 /// Returns 2 on any failed check and 0 after a complete exchange. Arguments must be the pipe name
 /// and parent pid, and the name must start with that pid and contain only ASCII letters, digits
 /// and dots.
 /// </summary>
 public static async Task<int> Execute(string[] args) {
  if (args.Length != 2 || !int.TryParse(args[1], out int parentId)
   || !args[0].StartsWith("ZennoRio.Identity." + parentId + ".", StringComparison.Ordinal)
   || args[0].Length > 120 || args[0].Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.')) return 2;
  if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 2;
  using var parent = Process.GetProcessById(parentId);
  // The parent must still be running and in the same session as this helper.
  if (parent.HasExited || parent.SessionId != Process.GetCurrentProcess().SessionId) return 2;
  using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
  using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
  await pipe.ConnectAsync(5000, deadline.Token);
  // Mirrors the caller's check: the pipe server must be the parent process named on the command
  // line.
  if (!CollectorPipe.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint parentPid) || parentPid != parentId) return 2;
  using var identity = CompanyDeviceIdentity.CreateOrLoad();
  await CollectorPipe.Write(pipe, new IdentityProtocol(identity.DeviceId, identity.ClaimForAssociation()), deadline.Token);
  CompanyDeviceIdentity.SaveHint(await CollectorPipe.Read<CompanyAssociationHint>(pipe, deadline.Token));
  await CollectorPipe.Write(pipe, true, deadline.Token);
  return 0;
 }
 /// <summary>
 /// ToString returns fixed text so the device id and claim are left out when the record is
 /// formatted.
 /// </summary>
 sealed record IdentityProtocol(string DeviceId, string Claim) { public override string ToString() => "Protected identity response"; } public static string OperatorPath =>
  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
   "ZennoRio", "ScannerInstaller", "operator.sid");
 /// <summary>
 /// Accepts only the two SID shapes in the pattern, each with four numeric sub-authorities, and 11
 /// to 184 characters long. Parsing and re-rendering must give back the same text, and any parse
 /// exception yields false.
 /// </summary>
 public static bool ValidOperatorSid(string? value) {
  try { return value is { Length: > 10 and <= 184 } && System.Text.RegularExpressions.Regex.IsMatch(value,
   "^S-1-(?:5-21-\\d+-\\d+-\\d+-\\d+|12-1-\\d+-\\d+-\\d+-\\d+)$") && new SecurityIdentifier(value).Value == value; }
  catch { return false; }
 }
 /// <summary>
 /// The owner is LocalSystem, which has full control. Only the approved operator SID gets
 /// read/write, and network logons are denied.
 /// </summary>
 public static PipeSecurity InstalledPipeSecurity(SecurityIdentifier approved) {
  if (!ValidOperatorSid(approved.Value)) throw new InvalidDataException("SCANNER_OPERATOR_INVALID");
  var acl = new PipeSecurity(); acl.SetAccessRuleProtection(true, false);
  var system = new SecurityIdentifier("S-1-5-18"); acl.SetOwner(system);
  acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
  acl.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
  acl.AddAccessRule(new PipeAccessRule(approved, PipeAccessRights.ReadWrite, AccessControlType.Allow));
  return acl;
 }
 /// <summary>
 /// The installed pipe is accepted only if its ACL does not inherit entries and is owned by
 /// S-1-5-18, the owner InstalledPipeSecurity sets.
 /// </summary>
 public static bool TrustedInstalledPipe(PipeSecurity acl) =>
  acl.AreAccessRulesProtected && acl.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && owner.Value == "S-1-5-18";
 /// <summary>
 /// Only the single HResult in the filter becomes SCANNER_INSTALLATION_REQUIRED; other errors
 /// propagate unchanged.
 /// </summary>
 internal static object OpenInstalledTask(Func<object> open) {
  try { return open(); } catch (Exception error) when ((error is System.Runtime.InteropServices.COMException or FileNotFoundException) &&
   error.HResult == unchecked((int)0x80070002))
   { throw new InvalidDataException("SCANNER_INSTALLATION_REQUIRED"); }
 }
 public static async Task AssociateInstalled(Func<CompanyDeviceIdentity, Task<CompanyAssociationHint>> associate,
  CancellationToken ct) {
  using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(90));
  dynamic? scheduler = null; dynamic? folder = null; dynamic? task = null; dynamic? running = null;
  try {
   Type serviceType = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidDataException("SCANNER_INSTALLATION_REQUIRED");
   scheduler = Activator.CreateInstance(serviceType)!; scheduler.Connect();
   folder = scheduler.GetFolder("\\"); dynamic root = folder; task = OpenInstalledTask(() => root.GetTask(InstalledTaskName));
   // The task must be enabled, have logon type 5 and pass ScannerSensorRuntime.ValidTask for the
   // expected argument and time value before it is run.
   if (!(bool)task.Enabled || (int)task.Definition.Principal.LogonType != 5 ||
    !ZennoRio.SecurityCheck.Collectors.Inventory.ScannerSensorRuntime.ValidTask((string)task.Xml,
      (string)task.GetSecurityDescriptor(7), "--scanner-company-identity", "PT2M"))
    throw new InvalidDataException("SCANNER_INSTALLATION_INVALID");
   running = task.Run(null);
   // With the Identification level, the server can identify this client but cannot act as it.
   using var pipe = new NamedPipeClientStream(".", InstalledPipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
   await pipe.ConnectAsync(10000, deadline.Token);
   if (!TrustedInstalledPipe(pipe.GetAccessControl())) throw new InvalidDataException("IDENTITY_PEER_INVALID");
   var request = await CollectorPipe.Read<IdentityProtocol>(pipe, deadline.Token);
   var secret = Convert.FromHexString(request.Claim);
   try {
    using var identity = new CompanyDeviceIdentity(request.DeviceId, secret);
    var hint = await associate(identity); await CollectorPipe.Write(pipe, hint, deadline.Token);
    if (!await CollectorPipe.Read<bool>(pipe, deadline.Token)) throw new InvalidDataException("DEVICE_HINT_NOT_SAVED");
   } finally { CryptographicOperations.ZeroMemory(secret); }
  }
  finally {
   // Releases the Task Scheduler COM objects in reverse order of acquisition. Entries that were
   // never obtained are null and are skipped.
   foreach (var item in new object?[] { running, task, folder, scheduler })
    if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
     System.Runtime.InteropServices.Marshal.FinalReleaseComObject(item);
  }
 }
 public static async Task<int> ExecuteInstalled() {
  // Runs only as LocalSystem; every failure, including exceptions caught below, returns 2.
  if (!WindowsIdentity.GetCurrent().IsSystem) return 2;
  try {
   var operatorFile = new FileInfo(OperatorPath);
   // The operator file may be at most 184 bytes. The file, its folder and that folder's parent
   // must each pass PrivilegedEndpointInventory.Secure.
   if (!operatorFile.Exists || operatorFile.Length > 184 || !ZennoRio.SecurityCheck.Collectors.Inventory
    .PrivilegedEndpointInventory.Secure(operatorFile.Directory!) ||
    !ZennoRio.SecurityCheck.Collectors.Inventory.PrivilegedEndpointInventory.Secure(operatorFile.Directory!.Parent!) ||
    !ZennoRio.SecurityCheck.Collectors.Inventory.PrivilegedEndpointInventory.Secure(operatorFile)) return 2;
   // Every ancestor folder up to the root must be free of reparse points.
   for (var directory = operatorFile.Directory; directory != null; directory = directory.Parent)
    if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return 2;
   var sid = File.ReadAllText(operatorFile.FullName); if (!ValidOperatorSid(sid)) return 2;
   using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
   using var pipe = NamedPipeServerStreamAcl.Create(InstalledPipeName, PipeDirection.InOut, 1,
    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096,
    InstalledPipeSecurity(new SecurityIdentifier(sid)), HandleInheritability.None, 0);
   // Connection succeeds only for the SID read from the operator file, because of the ACL built
   // from it.
   await pipe.WaitForConnectionAsync(deadline.Token);
   using var identity = CompanyDeviceIdentity.CreateOrLoad();
   await CollectorPipe.Write(pipe, new IdentityProtocol(identity.DeviceId, identity.ClaimForAssociation()), deadline.Token);
   CompanyDeviceIdentity.SaveHint(await CollectorPipe.Read<CompanyAssociationHint>(pipe, deadline.Token));
   await CollectorPipe.Write(pipe, true, deadline.Token);
   return 0;
  } catch { return 2; }
 }
}
