/*
 * Gathers backup state from five product providers over one shared source and folds their results
 * into observations for the catalog's BACKUP keys. Every key starts as unknown. Facts are filled
 * in where providers report them, and a provider failure reason can override whatever stays
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Providers;
public sealed class BackupCollector
{
    private readonly IBackupSource _source;
    public BackupCollector(IBackupSource source) => _source=source;
    /// <summary>
    /// Provider order matters, because ToObservations takes the first undetermined provider's
    /// reason and the first failure reason in this order.
    /// </summary>
    public IReadOnlyList<BackupProviderResult> ReadProviders() => new IBackupProvider[]{new VeeamBackupProvider(_source),new AcronisBackupProvider(_source),new MacriumBackupProvider(_source),new WindowsBackupProvider(_source),new FileHistoryProvider(_source)}.Select(p=>p.Read()).ToArray();
    public IReadOnlyList<ObservationCandidate> Read() => ToObservations(ReadProviders(),DateTimeOffset.UtcNow);
    public static IReadOnlyList<ObservationCandidate> ToObservations(IReadOnlyList<BackupProviderResult> providers,DateTimeOffset now){
        // Seeding every BACKUP catalog key as NOT_SUPPORTED makes each key appear in the output
        // exactly once, even when no provider reports on it.
        var result=CollectorCatalog.Entries.Where(e=>e.Module=="BACKUP").ToDictionary(e=>e.Key,e=>ObservationCandidate.Unknown(e.Key,SafeReason.NOT_SUPPORTED));
        void known(string key,object value)=>result[key]=ObservationCandidate.Known(key,value);
        // The product list is known only when every provider decided detection. A single null
        // makes the whole list unknown, with that provider's reason.
        if(providers.All(p=>p.ProductDetected.HasValue))known("backup.products",new JsonArray(providers.Where(p=>p.ProductDetected==true).Select(p=>(JsonNode)new JsonObject{["product"]=p.Product,["serviceState"]=p.ServiceState,["jobState"]=p.JobState}).ToArray()));
        else result["backup.products"]=ObservationCandidate.Unknown("backup.products",providers.First(p=>!p.ProductDetected.HasValue).SafeReason);
        if(providers.Any(p=>p.JobDetected==true))known("backup.job_detected",true);
        var latest=providers.Where(p=>p.LastRunAt<=now).OrderByDescending(p=>p.LastRunAt).FirstOrDefault();
        // Success times that are in the future, or more than 876,000 hours old, are dropped. The
        // age is rounded to three decimals, so a success 90 minutes ago gives 1.5.
        if(latest!=null){ if(latest.JobState is "SUCCESS" or "FAILED")known("backup.last_job_state",latest.JobState); if(latest.LastSuccessAt is {} success&&success<=now&&(now-success).TotalHours<=876_000){known("backup.last_success",success.ToUniversalTime().ToString("O"));known("backup.last_success_age_hours",Math.Round((now-success).TotalHours,3));} if(latest.LastFailureAt is {} failure&&failure<=now)known("backup.last_failure",failure.ToUniversalTime().ToString("O")); }
        var destinations=providers.Select(p=>p.DestinationClass).Where(d=>d=="EXTERNAL_DISK").Distinct().ToArray(); if(destinations.Length>0)known("backup.destination_class",destinations);
        // If any provider hit one of these four reasons, the first one in provider order replaces
        // the reason on every key whose value is still null.
        var sentinel=providers.Select(p=>p.SafeReason).FirstOrDefault(r=>r is SafeReason.UNSUPPORTED_VERSION or SafeReason.INSUFFICIENT_RIGHTS or SafeReason.TIMEOUT or SafeReason.COLLECTION_ERROR); if(sentinel!=default)foreach(var key in result.Keys.ToArray())if(result[key].Value==null)result[key]=ObservationCandidate.Unknown(key,sentinel);
        return result.Values.ToArray();
    }
}
