/*
 * Stages a signed agent release next to the installed directory, records it in a JSON journal, and
 * runs the agent service and the directory swaps for the update engine. Prepare is the only place
 * that creates a transaction. It checks for a recent pending request, verifies the manifest and
 * the package, extracts into the next directory, saves a STAGED journal entry and then calls the
 * engine's Install. The other public members are the IUpdateMachine operations, and every
 * directory change goes through one shared BinaryImages rooted at the vendor folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using ZennoRio.Security.Agent.UpdateCore;

namespace ZennoRio.Security.Agent.Updater;

internal sealed class Host : IUpdateMachine
{
    /// <summary>
    /// The installed, previous and next agent images are all siblings under this one folder.
    /// </summary>
    private static readonly string Parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ZennoRio");
    private static readonly string Target = Path.Combine(Parent,"SecurityAgent");
    private static readonly string Previous = Path.Combine(Parent,"SecurityAgent.previous");
    private static readonly string Next = Path.Combine(Parent,"SecurityAgent.next");
    private static readonly string Private = Path.Combine(Parent,"SecurityAgentUpdater","Transactions");
    private static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZennoRio","SecurityAgent","Updates");
    private static readonly string Journal = Path.Combine(Private,"transaction.json");
    private static readonly BinaryImages Images = new(Parent);
    private readonly ServiceController service = new("ZennoRioSecurityAgent");
    public bool CurrentExists => Directory.Exists(Target);
    public bool PreviousExists => Directory.Exists(Previous);
    /// <summary>
    /// The journal is read through BoundedFile with a 4096-byte cap, and a missing journal gives
    /// null.
    /// </summary>
    public Transaction? Read() => File.Exists(Journal) ? JsonSerializer.Deserialize<Transaction>(Release.BoundedFile(Journal, 4096),Release.Json) : null;
    public void Save(Transaction t) => Release.Atomic(Journal,t);
    /// <summary>
    /// Status is refreshed before it is compared, so a cached state can't skip the stop.
    /// WaitForStatus throws if 30 seconds pass first.
    /// </summary>
    public void Stop() { service.Refresh(); if (service.Status != ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30)); } }
    public void Start() { service.Refresh(); if (service.Status != ServiceControllerStatus.Running) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30)); } }
    private static void Remove(string path) => Images.Remove(path);
    public void Preserve() => Images.Preserve();

    public void Activate() => Images.Activate();

    public void Restore() => Images.Restore();
    /// <summary>
    /// Polls ack.json about every 500 ms until the timeout ends. It fails as soon as the service is
    /// not running, and succeeds only when the file names this transaction's release and nonce and
    /// Acknowledgement.Valid accepts it. A missing or unreadable file is retried, so a 30-second
    /// timeout allows about 60 polls.
    /// </summary>
    public async Task<bool> Ack(Transaction t,TimeSpan timeout)
    {
        var until = DateTimeOffset.UtcNow + timeout;
        while (DateTimeOffset.UtcNow < until) { service.Refresh(); if (service.Status != ServiceControllerStatus.Running) return false; try { var ack=JsonSerializer.Deserialize<LocalAck>(Release.BoundedFile(Path.Combine(Updates,"ack.json"),4096),Release.Json); if (ack?.ReleaseId==t.ReleaseId && ack.Nonce==t.Nonce) return Acknowledgement.Valid(t,ack); } catch {} await Task.Delay(500); }
        return false;
    }
    public void Result(Transaction t,string status) => Release.Atomic(Path.Combine(Private,"result.json"),new { ReleaseId=t.ReleaseId,Version=t.ExpectedVersion,Status=status,RecordedAt=DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") });
    public async Task Prepare(UpdateTransaction engine)
    { 
        if (!File.Exists(Path.Combine(Updates,"pending.json"))) return;
        using var locked=new LockedDirectories(Updates);
        var request=JsonSerializer.Deserialize<Pending>(Release.BoundedFile(Path.Combine(Updates,"pending.json"),4096),Release.Json)??throw new InvalidDataException();
        // A request counts only within two minutes of authorization and never when stamped in the
        // future. One authorized 150 seconds ago gives 150 > 120, so pending.json is deleted and
        // nothing is staged.
        if (request.AuthorizedAt>DateTimeOffset.UtcNow || DateTimeOffset.UtcNow-request.AuthorizedAt>TimeSpan.FromMinutes(2))
            { File.Delete(Path.Combine(Updates,"pending.json")); return; }
        var manifestBytes=Release.BoundedFile(Path.Combine(Updates,"manifest.json"),8192); var signature=Release.BoundedFile(Path.Combine(Updates,"manifest.sig"),64);
        var manifest=Release.Verify(manifestBytes,signature,Release.Keys(Path.Combine(Parent,"SecurityAgentUpdater","trusted-keys.json"))); var current=FileVersionInfo.GetVersionInfo(Path.Combine(Target,"ZennoRio.Security.Agent.dll")).ProductVersion??throw new InvalidDataException();
        Release.Installable(manifest,current,Versions.Updater,request.ReleaseId);
        // The package is checked and extracted through the same open stream, and Next is cleared
        // first so no earlier files remain.
        var zip=Path.Combine(Updates,"agent.zip"); Release.RejectLinks(zip); Transaction fresh; using(var archive=new FileStream(zip,FileMode.Open,FileAccess.Read,FileShare.Read)) { Release.Package(archive,manifest); Remove(Next); Release.Extract(archive,Next); }
        // A package can't carry the collector host, so the installed one goes on with the new release.
        var collectorHost=Path.Combine(Target,"CollectorHost"); if (Directory.Exists(collectorHost)) foreach (var file in Directory.EnumerateFiles(collectorHost,"*",SearchOption.AllDirectories)) { var copy=Path.Combine(Next,"CollectorHost",Path.GetRelativePath(collectorHost,file)); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(file,copy); }
        // The nonce is 32 random bytes written as 64 hex characters. The journal is saved only
        // once Next is complete, and pending.json is removed only after that save.
        fresh=new Transaction(manifest.ReleaseId,manifest.Version,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),"STAGED"); Remove(Previous); Save(fresh);
        File.Delete(Path.Combine(Updates,"pending.json")); await engine.Install(fresh);
    }
}
