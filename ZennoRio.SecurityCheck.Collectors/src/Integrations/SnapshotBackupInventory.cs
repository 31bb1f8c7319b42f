/*
 * Turns a JSON array of restic or kopia snapshot records into one report about the snapshots of a
 * single host. Parse reads each row through IntegrationProjection helpers into a uniform snapshot
 * object. It counts rows from other hosts, skips malformed rows and flags them, then merges
 * duplicate ids. Status is SUCCESS only when nothing was flagged; otherwise it is PARTIAL if any
 * snapshot survived and FAILED if none did.
 */
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class SnapshotBackupInventory
{
    public static JsonObject Parse(string provider, JsonNode document, string hostname, DateTimeOffset now)
    {
        // Unknown providers, non-array input and more than 256 rows throw instead of producing a
        // FAILED report.
        if (provider is not ("RESTIC" or "KOPIA") || document is not JsonArray rows || rows.Count > 256) throw new InvalidDataException("RESPONSE_INVALID");
        var parsed = new List<JsonObject>(); var truncated=false; var others=0;
        foreach (var raw in rows)
        {
            if (raw is not JsonObject row) { truncated=true; continue; }
            var ownerName = provider=="RESTIC"?IntegrationProjection.Text(row["hostname"],200):IntegrationProjection.Text(row["source"]?["host"],200);
            if (ownerName == null) { truncated=true; continue; }
            // Rows for other hosts are only counted, so they never lower the status.
            if (!string.Equals(ownerName,hostname,StringComparison.OrdinalIgnoreCase)) { others++; continue; }
            var started = IntegrationProjection.Time(provider=="RESTIC"?row["time"]:row["startTime"],now);
            var completed = IntegrationProjection.Time(provider=="RESTIC"?row["summary"]?["backup_end"]:row["endTime"],now);
            if (started == null || (completed != null && completed < started)) { truncated=true; continue; }
            var id=IntegrationProjection.Text(row["id"],160);
            if (id == null || !id.All(char.IsAsciiLetterOrDigit)) { truncated=true; continue; }
            var files=IntegrationProjection.Count(provider=="RESTIC"?row["summary"]?["total_files_processed"]:row["stats"]?["fileCount"]);
            var bytes=IntegrationProjection.Count(provider=="RESTIC"?row["summary"]?["total_bytes_processed"]:row["stats"]?["totalSize"]);
            var errors=provider=="KOPIA"?IntegrationProjection.Count(row["stats"]?["errorCount"]):null;
            var ignored=provider=="KOPIA"?IntegrationProjection.Count(row["stats"]?["ignoredErrorCount"]):null;
            var state="SNAPSHOT_PRESENT";
            // For kopia, a non-empty incomplete reason or any error or ignored count gives
            // INCOMPLETE. COMPLETE_SNAPSHOT needs an end time and both counts present and zero.
            // Restic rows stay SNAPSHOT_PRESENT.
            if(provider=="KOPIA"){ if(row["incomplete"] is JsonValue v && v.TryGetValue<string>(out var reason) && reason.Length>0 || (errors.GetValueOrDefault()>0||ignored.GetValueOrDefault()>0)) state="INCOMPLETE"; else if(completed!=null && errors==0 && ignored==0) state="COMPLETE_SNAPSHOT"; }
            parsed.Add(new JsonObject{["snapshotId"]=id,["hostname"]=ownerName,["startedAt"]=started.Value.ToString("O"),["completedAt"]=completed?.ToString("O"),["state"]=state,["fileCount"]=files,["sizeBytes"]=bytes,["errorCount"]=errors,["ignoredErrorCount"]=ignored,["restoreVerified"]=null,["source"]=provider=="RESTIC"?"restic_json":"kopia_json"});
        }
        var distinct=new List<JsonObject>(); var dup=0;
        // Identical copies of one id collapse to one, so three equal rows add 2 to dup. If any
        // copy differs, the id is dropped entirely and the report is flagged.
        foreach(var group in parsed.GroupBy(s=>s["snapshotId"]!.GetValue<string>())){var sample=group.ToArray();dup+=sample.Length-1; if(sample.Skip(1).Any(row=>!JsonNode.DeepEquals(row,sample[0]))) truncated=true; else distinct.Add(sample[0]);}
        if(distinct.Count>64) truncated=true;
        // Snapshots are sorted newest first by their startedAt text and cut to 64, while
        // observedSnapshotCount still reports the full distinct count.
        return new JsonObject{["kind"]="BACKUP_SNAPSHOTS",["status"]=truncated?(distinct.Count>0?"PARTIAL":"FAILED"):"SUCCESS",["observedSnapshotCount"]=distinct.Count,["duplicatesPrevented"]=dup,["otherHostsExcluded"]=others,["snapshots"]=new JsonArray(distinct.OrderByDescending(s=>s["startedAt"]!.GetValue<string>(),StringComparer.Ordinal).Take(64).Select(s=>(JsonNode)s).ToArray()),["scope"]="THIS_HOST",["restoreVerified"]=null};
    }
}
