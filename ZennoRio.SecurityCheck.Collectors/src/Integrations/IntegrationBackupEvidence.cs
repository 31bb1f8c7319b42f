/*
 * Folds backup evidence from local integration results into a BACKUP collector result. Detected
 * UrBackup host data only marks a job as detected, while each usable Duplicati run log yields a
 * finish time and an outcome. One run is then chosen, and unless existing observations are newer
 * or already failed, it replaces the four last-job observations. Each rebuilt set is validated
 * against the BACKUP catalog and keeps the original duration, elevation flag and partial reason.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Core;
namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class IntegrationBackupEvidence
{
 public static CollectorResult Apply(CollectorResult original,JsonObject inventory,DateTimeOffset now)
 {
  // Keyed by observation key, so later assignments replace existing entries; a duplicate key in
  // the original makes ToDictionary throw.
  var rows=original.Observations.ToDictionary(o=>o.Key);
  var states=new List<(DateTimeOffset at,string? outcome)>();
  bool present=false;
  // Without a results array nothing is changed and the original object itself is returned.
  if(inventory["extensions"]?["localIntegrations"]?["results"] is not JsonArray nodes)return original;
  // The try is the whole loop body, so a malformed node, such as one whose provider is not a JSON
  // string, is skipped alone and the loop goes on.
  foreach(JsonNode? node in nodes)try
 {
  bool urBackupLocal=node?["provider"]?.GetValue<string>()=="URBACKUP"&&
   node["data"]?["scope"]?.GetValue<string>()=="THIS_HOST"&&
   node["data"]?["source"]?.GetValue<string>()=="urbackup_local_api"&&
   (node["status"]?.GetValue<string>()=="SUCCESS"||node["status"]?.GetValue<string>()=="PARTIAL");
  if(urBackupLocal){JsonNode? d=node!["data"];
   if(new[]{"completedFile","completedImage"}.Any(k=>d?[k] is JsonObject))
   {rows["backup.job_detected"]=ObservationCandidate.Known("backup.job_detected",true);present=true;}
   continue;
  }
  if(node?["provider"]?.GetValue<string>()!="DUPLICATI" ||
  node["data"]?["scope"]?.GetValue<string>()!="LOCAL_CONFIGURED_JOB" ||
  (node["status"]?.GetValue<string>()!="SUCCESS"&&node["status"]?.GetValue<string>()!="PARTIAL"))continue;
  JsonNode? run=node!["data"]?["latestRun"];
  // A run is skipped only when dryRun is a boolean true; a missing or non-boolean flag does not
  // exclude it here, though it still blocks SUCCESS below.
  if(run is not JsonObject || run["source"]?.GetValue<string>()!="duplicati_result_log" ||
   run["dryRun"] is JsonValue dry && dry.TryGetValue(out bool isDry) && isDry)continue;
  DateTimeOffset? finished=IntegrationProjection.Time(run["finishedAt"],now);
  if(finished is null)continue;
  bool successMetrics=run["reportedResult"]?.GetValue<string>()=="SUCCESS" &&
   new[]{"errorCount","warningCount","filesWithError","notProcessedFiles","tooLargeFiles"}.All(k=>IntegrationProjection.Count(run[k])==0) &&
   new[]{"partialBackup","dryRun","interrupted"}.All(key=>run[key] is JsonValue flag && flag.TryGetValue(out bool value) && !value);
  // FAILED takes precedence. SUCCESS needs reported and outcome values of SUCCESS, all five counts
  // at zero and all three flags explicitly false. Anything else stays null, an unknown state.
  string? outcome=run["reportedResult"]?.GetValue<string>()is "ERROR"or"FATAL"||IntegrationProjection.Count(run["errorCount"])>0||
   IntegrationProjection.Count(run["filesWithError"])>0?"FAILED":run["outcome"]?.GetValue<string>()==
   "SUCCESS"&&successMetrics?"SUCCESS":null;
  states.Add((finished.Value,outcome));
 }catch{}
  if(states.Count==0)return Result(rows,original,present);
  // An existing FAILED state is kept untouched, whatever the runs show.
  if(rows.GetValueOrDefault("backup.last_job_state")?.Value?.GetValue<string>()=="FAILED")return Result(rows,original,present);
  var failures=states.Where(c=>c.outcome=="FAILED").OrderByDescending(c=>c.at).ToArray();
  // Any failure beats a newer success: a success 2 hours ago and a failure 5 hours ago yield the
  // failure.
  var chosen=failures.Length==0?states.OrderByDescending(c=>c.at).First():failures[0];
  DateTimeOffset priorTimes=rows.Where(p=>p.Key=="backup.last_success"||p.Key=="backup.last_failure")
   .Select(p=>IntegrationProjection.Time(p.Value.Value,now)).Where(t=>t.HasValue).Select(t=>t!.Value)
   .DefaultIfEmpty(DateTimeOffset.MinValue).Max();
  // A non-failed choice yields to newer existing timestamps, or, when there are none, to any
  // existing state value.
  if(chosen.outcome!="FAILED"&&(priorTimes>chosen.at||priorTimes==DateTimeOffset.MinValue&&rows.GetValueOrDefault("backup.last_job_state")?.Value is not null))return Result(rows,original,present);
  // Reset to unknown first so no stale success or failure time survives beside the new state.
  foreach(string key in new[]{"backup.last_job_state","backup.last_success","backup.last_failure","backup.last_success_age_hours"})
   rows[key]=ObservationCandidate.Unknown(key,SafeReason.PROVIDER_UNAVAILABLE);
  rows["backup.job_detected"]=ObservationCandidate.Known("backup.job_detected",true);
  if(chosen.outcome!=null)rows["backup.last_job_state"]=ObservationCandidate.Known("backup.last_job_state",chosen.outcome);
  if(chosen.outcome=="FAILED")rows["backup.last_failure"]=ObservationCandidate.Known("backup.last_failure",
   chosen.at.ToString("O",CultureInfo.InvariantCulture));
  if(chosen.outcome=="SUCCESS"){rows["backup.last_success"]=ObservationCandidate.Known("backup.last_success",
   chosen.at.ToString("O",CultureInfo.InvariantCulture));
   // Ages beyond 100 years (876,000 hours) are left unknown; a success 10 h 30 min ago gives 10.5.
   if((now-chosen.at).TotalHours<=100L*365*24)rows["backup.last_success_age_hours"]=
    ObservationCandidate.Known("backup.last_success_age_hours",Math.Round((now-chosen.at).TotalHours,3));
  }
  foreach(ObservationCandidate candidate in rows.Values)CollectorCatalog.Validate(candidate,"BACKUP");
  return WindowsCollector.Result("BACKUP",rows.Values.ToArray(),original.DurationSeconds,
   original.WasElevated,original.PartialReason);
 }
 /// <summary>
 /// Returns the untouched original unless UrBackup evidence was found, even if rows were read.
 /// </summary>
 static CollectorResult Result(Dictionary<string,ObservationCandidate> rows,CollectorResult original,bool present)
  =>present==false?original: WindowsCollector.Result("BACKUP",rows.Values.ToArray(),original.DurationSeconds,
   original.WasElevated,original.PartialReason);
}
