/*
 * Reports the newest qualifying history entry whose update id maps to a KB article, with its age
 * in days relative to now.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

public sealed record UpdateHistoryRow(string UpdateId,int Operation,int ResultCode,DateTimeOffset At);
public sealed record InstalledSecurityUpdate(string UpdateId,string[] KbArticleIds);
public sealed record SecurityUpdateEvidence(string Identifier,DateTimeOffset InstalledAt,double AgeDays);
public static class UpdateHistoryEvidence
{
    public static SecurityUpdateEvidence? Latest(IEnumerable<UpdateHistoryRow> history,IEnumerable<InstalledSecurityUpdate> metadata,DateTimeOffset now)
    {
        // Ids that are not GUIDs, or that repeat case-insensitively, are dropped. Only 6–8
        // ASCII-digit article ids count, and the lowest sorted one is kept.
        var map=metadata.Where(m=>Guid.TryParse(m.UpdateId,out _)).GroupBy(m=>m.UpdateId,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()==1).Select(g=>g.Single()).ToDictionary(m=>m.UpdateId,m=>m.KbArticleIds.Where(k=>k.Length is >=6 and <=8 && k.All(char.IsAsciiDigit)).Distinct().Order().FirstOrDefault(),StringComparer.OrdinalIgnoreCase);
        // Future-dated entries are skipped. Newest comes first, so an entry without a usable KB
        // falls back to the next older one.
        foreach(var r in history.Where(r=>r.Operation==1&&r.ResultCode==2&&r.At<=now).OrderByDescending(r=>r.At))
            if(map.TryGetValue(r.UpdateId,out var kb)&&kb!=null) return new("KB"+kb,r.At,(now-r.At).TotalDays);
        return null;
    }
}
