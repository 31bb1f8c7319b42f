/*
 * Computes heartbeat delays with jitter and exponential backoff, and runs the heartbeat loop.
 * UpdateAuthorization confirms that a repeated update offer matches the original.
 */
namespace ZennoRio.Security.Agent;
public static class HeartbeatSchedule
{
    /// <summary>
    /// On failure the delay is 15·2^min(failures,5) seconds, capped at 300 and scaled by 0.8–1.0;
    /// one failure gives 24–30 s. On success, base 60 gives 60–66 s.
    /// </summary>
    public static TimeSpan Next(bool success, int failures, double random, int baseSeconds=60)
    {
        random=Math.Clamp(random,0,1);
        if(!success)
            return TimeSpan.FromSeconds(Math.Min(300d,15*Math.Pow(2,Math.Min(failures,5)))*(.8+.2*random));
        return TimeSpan.FromSeconds(baseSeconds+Math.Min(10d,baseSeconds*.1)*random);
    }
    public static async Task Run(Func<CancellationToken,Task<bool>> beat,Func<TimeSpan,CancellationToken,Task> delay,Func<double> random,CancellationToken ct,int baseSeconds=60,Func<int>? negotiatedSeconds=null)
    {
        var failures=0;
        while(!ct.IsCancellationRequested)
        {
            var success=false;
            try{success=await beat(ct);}
            catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
            catch{}
            // A success resets the count. The cap of 6 is above the exponent cap of 5 used by
            // Next.
            failures=success?0:Math.Min(6,failures+1);
            try{await delay(Next(success,failures,random(),negotiatedSeconds?.Invoke()??baseSeconds),ct);}
            catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
        }
    }
}
public sealed record UpdateOffer(bool UpdateAvailable,string? ReleaseId=null,string? Manifest=null,string? Signature=null,bool InstallAuthorized=false);
public static class UpdateAuthorization
{
    /// <summary>
    /// The offer must still be available and authorized, with the same release id, manifest and
    /// signature strings.
    /// </summary>
    public static bool Fresh(UpdateOffer original,UpdateOffer fresh)=>fresh.UpdateAvailable&&fresh.InstallAuthorized&&fresh.ReleaseId==original.ReleaseId&&fresh.Manifest==original.Manifest&&fresh.Signature==original.Signature;
}
