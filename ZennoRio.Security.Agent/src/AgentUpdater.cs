/*
 * Checks for signed agent updates, stages them for a separate updater, and reports each step to
 * the server. RunAsync calls Assess once a minute. Assess keeps a per-agent state file that holds
 * the next check time and any undelivered report. Under the shared gate it first sends any saved
 * report, then, when a check is due, verifies the offered manifest, downloads the package,
 * confirms the offer again and writes pending.json last. RecoverTransaction acknowledges a swap
 * the updater has already made to the running version.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoRio.Security.Agent.UpdateCore;
namespace ZennoRio.Security.Agent;
internal sealed record UpdateState(string AgentId,DateTimeOffset NextCheck,string? Report=null);
internal sealed class AgentUpdater
{
    private string data;
    /// <summary>
    /// Invoked on each use; a null result makes Assess skip the cycle.
    /// </summary>
    private Func<IDeviceSigner> signer;
    private Func<string?> identity;
    private AgentTransport transport;
    /// <summary>
    /// Held across report delivery and staging, so other holders of the same semaphore never
    /// overlap with them.
    /// </summary>
    private SemaphoreSlim gate;
    private readonly string updates;
    /// <summary>
    /// Kept outside the Updates directory so Delete leaves the schedule and pending report in
    /// place.
    /// </summary>
    private readonly string statePath;
    public AgentUpdater(string data,Func<IDeviceSigner> signer,Func<string?> identity,AgentTransport transport,SemaphoreSlim gate)
    {
        this.data=data;this.signer=signer;this.identity=identity;this.transport=transport;this.gate=gate;
        updates=Path.Combine(data,"Updates");
        statePath=Path.Combine(data,"update-state.json");
    }
    /// <summary>
    /// These names must match the list in Delete, which clears staged files by name.
    /// </summary>
    string PendingPath=>Path.Combine(updates,"pending.json");
    string ManifestPath=>Path.Combine(updates,"manifest.json");
    string SignaturePath=>Path.Combine(updates,"manifest.sig");
    string ZipPath=>Path.Combine(updates,"agent.zip");
    string TmpPath=>Path.Combine(updates,"agent.zip.tmp");
    /// <summary>
    /// Reads at most 4096 bytes of the updater's transaction file and writes ack.json only for a
    /// SWAPPED transaction whose expected version is the running agent version. Any error is
    /// swallowed.
    /// </summary>
    public static void RecoverTransaction(string data)
    {
        try
        {
            var path=Path.Combine(UpdaterRoot,"Transactions","transaction.json");
            if(!File.Exists(path))return;
            var transaction=JsonSerializer.Deserialize<Transaction>(Release.BoundedFile(path,4096),Release.Json);
            if(transaction?.Phase!="SWAPPED"||transaction.ExpectedVersion!=Versions.Agent)return;
            var root=Path.Combine(data,"Updates");
            Directory.CreateDirectory(root);Release.Atomic(Path.Combine(root,"ack.json"),new LocalAck(transaction.ReleaseId,transaction.Nonce,Versions.Agent));
        }catch{}
    }
    /// <summary>
    /// Acknowledges a swap the updater made to this running version, so it is not rolled back.
    /// </summary>
    internal static void RetireAdoptedProductOwners(string dataDirectory)=>RecoverTransaction(dataDirectory);
    /// <summary>
    /// Shared location of the updater's transaction file, result file and trusted keys.
    /// </summary>
    static readonly string UpdaterRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ZennoRio","SecurityAgentUpdater");
    void Delete()
    {
        // Files that are absent are skipped, so clearing twice is harmless.
        foreach(var name in new[]{"pending.json","manifest.json","manifest.sig","agent.zip","agent.zip.tmp"})
        {
            var path=Path.Combine(updates,name);
            if(File.Exists(path))File.Delete(path);
        }
    }
    /// <summary>
    /// Errors other than cancellation are swallowed so polling continues. The actual check interval
    /// comes from NextCheck, not from this one-minute delay.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while(!cancellationToken.IsCancellationRequested)
        {
            try{await Assess(cancellationToken);}
            catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return;}
            catch{}
            try{await Task.Delay(TimeSpan.FromMinutes(1),cancellationToken);}
            catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return;}
        }
    }
    async Task Assess(CancellationToken cancellationToken)
    {
        var agentId=identity.Invoke();
        if(agentId==null||signer.Invoke()==null)return;
        Directory.CreateDirectory(updates);
        var stored=File.Exists(statePath)?JsonSerializer.Deserialize<UpdateState>(Release.BoundedFile(statePath,16384),Release.Json):null;
        // A missing state file or a changed agent id discards staged files and schedules the first
        // check 330–390 minutes later, without checking now.
        if(stored?.AgentId!=agentId)
        {
            Delete();
            Release.Atomic(statePath,new UpdateState(agentId,DateTimeOffset.UtcNow+UpdateTiming.Next(Random.Shared.NextDouble())));
            return;
        }
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again because identity or signer may have changed while this call waited on
            // the gate.
            if(identity.Invoke()!=agentId||signer.Invoke()==null)return;
            // Deliver a previously saved report before requesting a new manifest.
            var result=Path.Combine(UpdaterRoot,"Transactions","result.json");
            // The updater's result is adopted only when it differs from last-update-report.txt,
            // the last text delivered, so one result is not sent twice.
            if(stored.Report==null&&File.Exists(result))
            {
                var attested=Encoding.UTF8.GetString(Release.BoundedFile(result,8192));
                if(!File.Exists(Path.Combine(data,"last-update-report.txt"))||File.ReadAllText(Path.Combine(data,"last-update-report.txt"))!=attested)
                {
                    stored=stored with{Report=attested};
                    Release.Atomic(statePath,stored);
                }
            }
            // If delivery fails, Report stays set and is retried on the next one-minute pass.
            if(stored.Report!=null)using(var document=JsonDocument.Parse(stored.Report))
                if(await transport.UpdateReport(signer.Invoke()!,agentId,document.RootElement,cancellationToken))
                {
                    File.WriteAllText(Path.Combine(data,"last-update-report.txt"),stored.Report);
                    stored=stored with{Report=null};
                    Release.Atomic(statePath,stored);
                }
            if(stored.NextCheck>DateTimeOffset.UtcNow)return;
            // Rescheduled before the server is contacted, so a failure below still waits a full
            // interval.
            stored=stored with{NextCheck=DateTimeOffset.UtcNow+UpdateTiming.Next(Random.Shared.NextDouble())};
            Release.Atomic(statePath,stored);
            var keys=Release.Keys(Path.Combine(UpdaterRoot,"trusted-keys.json"));
            if(keys.Count==0){Delete();return;}
            var offer=await transport.CheckUpdate(signer.Invoke()!,agentId,cancellationToken);
            if(!offer.UpdateAvailable||!offer.InstallAuthorized)
            {
                Delete();return;
            }
            Delete();
            // A missing manifest or signature decodes to an empty array and is left to Verify.
            var manifestBytes=Convert.FromBase64String(offer.Manifest??"");
            var signatureBytes=Convert.FromBase64String(offer.Signature??"");
            // This runs outside the inner try, so a throw reaches RunAsync's catch and no FAILED
            // report is stored.
            var parsed=Release.Verify(manifestBytes,signatureBytes,keys);
            // When Versions.Compare ranks the required updater version above the literal also
            // passed to Installable, a MANUAL_UPDATER_REQUIRED report is stored and nothing is
            // staged.
            if(Versions.Compare(parsed.MinimumUpdaterVersion,"1.0.1")>0)
            {
                // Do not install with a stale core. A trusted minimum is required.
                Delete();stored=Report(stored,parsed,"MANUAL_UPDATER_REQUIRED","UPDATER_TOO_OLD");return;
            }
            try
            {
                // A throw here or below falls to the catch that stores FAILED with
                // VERIFICATION_FAILED.
                Release.Installable(parsed,Versions.Agent,"1.0.1",offer.ReleaseId??"");
                Delete();
                await transport.DownloadUpdate(signer.Invoke()!,agentId,parsed,TmpPath,cancellationToken);
                stored=Report(stored,parsed,"DOWNLOADED");
                // The DOWNLOADED report must be accepted before staging continues. Otherwise the
                // download is discarded.
                using(var document=JsonDocument.Parse(stored.Report!))
                    if(!await transport.UpdateReport(signer.Invoke()!,agentId,document.RootElement,cancellationToken)){Delete();return;}
                stored=stored with{Report=null};Release.Atomic(statePath,stored);
                // Recheck to detect replacement, revocation, withdrawal, or cancellation.
                UpdateOffer fresh;try{fresh=await transport.CheckUpdate(signer.Invoke()!,agentId,cancellationToken);}catch{Delete();return;}
                if(!UpdateAuthorization.Fresh(offer,fresh))
                {Delete();return;}
                // Manifest, signature and package are placed first and pending.json last, so the
                // marker appears only once the other files exist. The INSTALL_PENDING report goes
                // out on the next pass.
                File.WriteAllBytes(ManifestPath,manifestBytes);File.WriteAllBytes(SignaturePath,signatureBytes);
                File.Move(TmpPath,ZipPath);
                stored=Report(stored,parsed,"INSTALL_PENDING");
                Release.Atomic(PendingPath,new {ReleaseId=parsed.ReleaseId,AgentId=agentId,AuthorizedAt=DateTimeOffset.UtcNow});
            }
            catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){Delete();throw;}
            catch{Delete();stored=Report(stored,parsed,"FAILED","VERIFICATION_FAILED");}
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Nulls are omitted, so error is absent on success. The time is UTC with milliseconds. The
    /// state is persisted, and the caller must keep the returned record.
    /// </summary>
    UpdateState Report(UpdateState stored,ReleaseManifest manifest,string status,string? error=null)
    {
        var report=JsonSerializer.Serialize(new {manifest.ReleaseId,manifest.Version,status,error,informedUtc=DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")},new JsonSerializerOptions(Release.Json){DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull});
        stored=stored with{Report=report};Release.Atomic(statePath,stored);return stored;
    }
}
