/*
 * Runs an update as a chain of phases stored through IUpdateMachine, so that Recover can resume
 * from the last saved phase after a restart. Install saves each phase before the step it covers.
 * Any failure, including no acknowledgement within 90 seconds, leads to RollBack. Valid compares
 * an ack with the transaction's release, nonce and expected version.
 */
namespace ZennoRio.Security.Agent.UpdateCore;
public sealed record LocalAck(string ReleaseId,string Nonce,string Version);

public static class Acknowledgement
{
  public static bool Valid(Transaction t, LocalAck ack)
  =>ack!=null && ack.ReleaseId==t.ReleaseId && ack.Nonce==t.Nonce && ack.Version==t.ExpectedVersion;
}

public sealed class UpdateTransaction
{
  readonly IUpdateMachine m;
  public UpdateTransaction(IUpdateMachine machine){m=machine;}

  public async System.Threading.Tasks.Task Recover()
  {
    var t=m.Read();
    if(t==null||t.Phase is"HEALTHY"or"ROLLED_BACK"or"FAILED")return;
    // SWAPPING or SWAPPED means the files may be partly replaced, so this rolls back. Any earlier
    // phase restarts the current install and marks the transaction FAILED.
    if(t.Phase is"SWAPPING"or"SWAPPED")await RollBack(t);
    else{if(!m.CurrentExists)throw new System.InvalidOperationException("RECOVERY_REQUIRED");m.Start();m.Save(t with{Phase="FAILED"});m.Result(t,"FAILED");}
  }

  public async System.Threading.Tasks.Task Install(Transaction t)
  {
    m.Save(t with{Phase="VERIFIED"});
    try
    {
      m.Stop();
      // This is saved before Preserve and Activate, so a crash during either one is recovered by
      // rollback.
      m.Save(t with{Phase="SWAPPING"});
      m.Preserve();
      m.Activate();
      m.Save(t with{Phase="SWAPPED"});
      m.Start();
      if(!await m.Ack(t,System.TimeSpan.FromSeconds(90)))throw new System.InvalidOperationException("ACK_TIMEOUT");
      m.Save(t with{Phase="HEALTHY"});
      m.Result(t,"SUCCEEDED");
    }
    catch{await RollBack(t);}  
  }

  System.Threading.Tasks.Task RollBack(Transaction t)
  {
    m.Stop();
    // With no preserved copy, the current install is started again if it exists. Otherwise this
    // throws before anything starts.
    if(m.PreviousExists)m.Restore();
    else if(!m.CurrentExists)
      throw new System.InvalidOperationException("RECOVERY_REQUIRED");
    m.Start();
    m.Save(t with{Phase="ROLLED_BACK"});
    m.Result(t,"ROLLED_BACK");
    return System.Threading.Tasks.Task.CompletedTask;
  }
}

public interface IUpdateMachine
{
  Transaction Read();void Save(Transaction value);bool CurrentExists{get;}bool PreviousExists{get;}
  void Stop();void Start();void Preserve();void Activate();void Restore();
  System.Threading.Tasks.Task<bool> Ack(Transaction transaction,System.TimeSpan timeout);
  void Result(Transaction transaction,string status);
}
