/*
 * Holds three stateless helpers that work only on normalized data. QuestionnaireContract checks
 * organizational answers against a fixed question list, turns risky answers into findings via
 * Msp.FromLegacyCode, and produces one ORGANIZATIONAL area. ScoringContract bundles endpoint
 * areas, that area and any selected web or email results into keyed scoring inputs.
 * DiagnosticOutput prints a plain-text report of a snapshot's areas, recognized inventory facts
 * and finding families.
 */
using System.Text.Json.Nodes;
namespace ZennoRio.Security.Engine;
/// <summary>Reusable questionnaire evaluation without user/customer/session identity.</summary>
public static class QuestionnaireContract {
 /// <summary>
 /// Every answer set accepts YES, NO and UNKNOWN. Extra values widen the set for a single question,
 /// as PARTIAL does below.
 /// </summary>
 private static IReadOnlySet<string> Values(params string[] extra)=>new HashSet<string>(["YES","NO","UNKNOWN",..extra]);
 /// <summary>
 /// Each entry holds the id, subject, allowed values, the one answer that counts as risky, and the
 /// finding code raised for it. Only shared_accounts is risky on YES. PARTIAL is allowed for backup
 /// coverage and MFA but never matches a risk value, so it raises nothing.
 /// </summary>
 public static readonly QuestionnaireDefinition[] Questions={new("backup_coverage","Organized backup coverage",Values("PARTIAL"),"NO","ORG-NO-BACKUP"),new("restore_test","Restore testing",Values(),"NO","ORG-NO-RESTORE-TEST"),new("isolated_copy","Offline or immutable copy",Values(),"NO","ORG-NO-ISOLATED-COPY"),new("important_services_mfa","MFA on important services",Values("PARTIAL"),"NO","ORG-NO-MFA"),new("shared_accounts","Shared accounts",Values(),"YES","ORG-SHARED-ACCOUNTS"),new("offboarding","Former employee offboarding",Values(),"NO","ORG-NO-OFFBOARDING"),new("third_party_access","Third-party and remote access policy",Values(),"NO","ORG-NO-THIRD-PARTY-POLICY"),new("security_owner","IT/security responsibility",Values(),"NO","ORG-NO-OWNER"),new("critical_systems","Critical business systems identified",Values(),"NO","ORG-CRITICAL-SYSTEMS-UNKNOWN"),new("outage_tolerance","Tolerated downtime documented",Values(),"NO","ORG-NO-RTO"),new("data_loss_tolerance","Tolerated data loss documented",Values(),"NO","ORG-NO-RPO"),new("incident_procedure","Incident/ransomware procedure",Values(),"NO","ORG-NO-INCIDENT-PROCEDURE")};
 /// <summary>
 /// Answers are keyed by question id with ordinal comparison, so a repeated id makes ToDictionary
 /// throw ArgumentException. Each supplied answer must name a known question and use one of its
 /// allowed values; otherwise the call fails before any finding is built.
 /// </summary>
 public static NormalizedArea Normalize(IEnumerable<QuestionnaireAnswer> answers,DateTimeOffset? at=null){var supplied=answers.ToDictionary(a=>a.QuestionId,StringComparer.Ordinal);foreach(var answer in supplied.Values){var q=Questions.SingleOrDefault(q=>q.Id==answer.QuestionId)??throw new ArgumentException("Unknown questionnaire item.");if(!q.AllowedValues.Contains(answer.Value))throw new ArgumentException("Invalid questionnaire value.");}
 // A finding is raised only where the answer equals the question's risk value. The ORG- codes fall
 // to the default branch of FromLegacyCode, so the subject-based detail built here is kept.
 var findings=Questions.Where(q=>q.RiskValue is not null&&supplied.TryGetValue(q.Id,out var a)&&a.Value==q.RiskValue).Select(q=>Msp.FromLegacyCode(q.FindingCode,"Organizacija",$"{q.Subject} — rizičan odgovor je potvrđen.")).ToArray();
 // Unanswered questions and explicit UNKNOWN answers are treated alike as missing evidence.
 var unknown=Questions.Where(q=>!supplied.TryGetValue(q.Id,out var a)||a.Value=="UNKNOWN").Select(q=>q.Id).ToArray();
 // Any finding makes the area Warn even when answers are missing. Unknown appears only when there
 // are no findings and at least one answer is missing. A PARTIAL answer counts as observed.
 var observed=Questions.Length-unknown.Length;var status=findings.Any()?AreaStatus.Warn:(unknown.Length>0?AreaStatus.Unknown:AreaStatus.Ok);
 // Confidence is the observed share rounded to three places: 7 of 12 observed gives 0.583, and an
 // empty answer list gives 0.
 return new("ORGANIZATIONAL",status,at??DateTimeOffset.UtcNow,Math.Round(observed/(double)Questions.Length,3),Questions.Select(q=>q.Id).ToArray(),unknown,findings,Array.Empty<SafeInventoryFact>(),true,0);}
}
/// <summary>Common scoring, which consumes normalized results and does not read scanners directly.</summary>
public static class ScoringContract {
 /// <summary>
 /// Selecting web or email without a matching result throws; a null result makes web?.Scope null,
 /// which differs from WEB. EVIDENCE_CONFIDENCE averages only primary endpoint areas, so the
 /// organizational confidence is left out. For example, areas of 0.8 and 0.6 give 0.7, and no
 /// primary area gives 0. Unselected web or email results are dropped even when passed.
 /// </summary>
 public static NormalizedScoringInputs Build(NormalizedSecuritySnapshot endpoint,NormalizedArea organizational,ScopeSelection selection,ExternalScopeResult? web=null,ExternalScopeResult? email=null){if(((selection.WebSelected&&web?.Scope!="WEB")||(selection.EmailSelected&&email?.Scope!="EMAIL")))throw new ArgumentException("Selected external scope requires its normalized result.");var values=new Dictionary<string,object?>{["ENDPOINT_TECHNICAL"]=endpoint.Areas,["ORGANIZATIONAL"]=organizational,["EVIDENCE_CONFIDENCE"]=endpoint.Areas.Where(a=>a.Primary).Select(a=>a.Confidence).DefaultIfEmpty(0).Average()};if(selection.WebSelected)values["WEB"]=web;if(selection.EmailSelected)values["EMAIL"]=email;return new NormalizedScoringInputs(values);}
}
/// <summary>Diagnostics-only expanded output with safe detected summaries.</summary>
public static class DiagnosticOutput {
 /// <summary>
 /// OBSERVED for each area is its control count minus its unknown count. Inventory facts from all
 /// areas are summarized in order, and finding families are listed once each, sorted.
 /// </summary>
 public static string Render(NormalizedSecuritySnapshot snapshot){var s=new System.Text.StringBuilder();s.AppendLine($"TOTAL SCAN TIME: {(snapshot.CompletedAt-snapshot.StartedAt).TotalSeconds:F1}s");foreach(var area in snapshot.Areas){s.AppendLine();s.AppendLine($"AREA: {area.Area}");s.AppendLine($"STATUS: {area.Status}");s.AppendLine($"OBSERVED: {area.ControlIds.Count-area.UnknownEvidence.Count}");s.AppendLine($"UNKNOWN: {area.UnknownEvidence.Count}");s.AppendLine($"DURATION: {area.DurationSeconds:F1}s");}s.AppendLine();s.AppendLine("SAFE DETECTED SUMMARIES:");foreach(var info in snapshot.Areas.SelectMany(a=>a.Inventory)){var line=Summarize(info);if(line is not null)s.AppendLine(line);} s.AppendLine($"CONFIRMED FINDINGS COUNT: {snapshot.ConfirmedFindings.Count}");foreach(var family in snapshot.ConfirmedFindings.Select(f=>f.Family).Distinct().Order())s.AppendLine($"FINDING FAMILY: {family}");s.AppendLine($"UNKNOWN COUNT: {snapshot.UnknownCount}");return s.ToString();}
 /// <summary>
 /// Returns one line per recognized evidence id and null for any other, which Render skips. The
 /// list-style facts call AsArray, which throws InvalidOperationException when the value is not a
 /// JSON array.
 /// </summary>
 private static string? Summarize(SafeInventoryFact fact){var value=fact.Value;return fact.EvidenceId switch{
  "endpoint.os.snapshot"=>$"Windows edition/version/build: {value["edition"]} / {value["version"]} / {value["build"]}",
  "antivirus.products"=>"AV product/version: "+JoinRows(value.AsArray(),["name","version"]),
  "antivirus.realtime" or "antivirus.enabled" or "antivirus.definitions_age_hours"=>$"{fact.EvidenceId}: {value}",
  "firewall.service.state" or "firewall.domain.enabled" or "firewall.public.enabled" or "firewall.private.enabled"=>$"Firewall state: {fact.EvidenceId}={value}",
  "office.inventory"=>"Office/version: "+JoinRows(value.AsArray(),["edition","release","version"]),
  "software.inventory"=>"Software/version: "+JoinRows(value.AsArray(),["name","version","classification"]),
  "software.remote_tools"=>"Remote tools: "+JoinRows(value.AsArray(),["name","version"]),
  "backup.products"=>"Backup product/job state: "+JoinRows(value.AsArray(),["product","serviceState","jobState"]),
  "backup.last_job_state" or "backup.job_detected" or "backup.last_success" or "backup.last_success_age_hours"=>$"{fact.EvidenceId}: {value}",
  "databases.engines"=>"Databases: "+JoinRows(value.AsArray(),["engine","version","serviceState","exposure"]),
  "endpoint.tpm.present" or "endpoint.tpm.ready" or "endpoint.boot.secure_boot"=>$"Device context: {fact.EvidenceId}={value}",
  "encryption.bitlocker.enabled"=>$"Secondary disk-encryption context: {value}",
  _=>null};}
 /// <summary>
 /// Skips rows that are not JSON objects, keeps at most the first 100, and drops fields that are
 /// missing or blank. With fields name and version, a row with name A and no version renders as A;
 /// rows are joined with semicolons.
 /// </summary>
 internal static string JoinRows(JsonArray rows,string[] fields)=>string.Join("; ",rows.OfType<JsonObject>().Take(100).Select(row=>string.Join(" / ",fields.Select(k=>row[k]?.ToString()).Where(v=>!string.IsNullOrWhiteSpace(v)))));
}
