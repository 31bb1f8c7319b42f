/*
 * Measures per-adapter network traffic and error counters over a short window and reports them as
 * a versioned JSON document. Read samples every active non-loopback adapter twice, about one
 * second apart, and passes both samples to Project. Project checks the window and adapter ids,
 * pairs the two samples by normalised id and computes a delta for each counter. It marks each
 * adapter, and the whole result, as SUCCESS or PARTIAL. Any rejected input or failure yields the
 * fixed-shape document from Empty instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public sealed record AdapterCounters(string Id, string? Name, string InterfaceType, long? LinkSpeed, Dictionary<string, long?> Counters);
public static class NetworkQualityEvidence
{
    public static readonly string[] CounterKeys = ["bytesReceived","bytesSent","incomingErrors","outgoingErrors","incomingDiscards","outgoingDiscards"];
    /// <summary>
    /// 9007199254740991 is 2^53−1, the largest integer a double holds exactly, so every counter
    /// kept survives a JSON number round trip.
    /// </summary>
    public static long? ValidCount(long value)=>value<0||value>9007199254740991L ? null : value;
    // Missing, negative or decreasing counters yield no delta.
    public static long? Delta(long? previous,long? current)=>previous is >=0 && current is >=0 && current>=previous ? current-previous : null;
    /// <summary>
    /// Start and collection time are the same instant and the window is zero, because no
    /// measurement happened.
    /// </summary>
    public static JsonObject Empty(string status="FAILED",string reason="COLLECTION_ERROR",DateTimeOffset? at=null){var t=at??DateTimeOffset.UtcNow;return new(){["schemaVersion"]=1,["startedAt"]=t.ToString("O"),["collectedAt"]=t.ToString("O"),["windowMs"]=0,["source"]="dotnet_windows_iphelper",["status"]=status,["interfaces"]=new JsonArray(),["warnings"]=new JsonArray(reason)};}
    public static JsonObject Project(AdapterCounters[] before,AdapterCounters[] after,long windowMs,DateTimeOffset start,DateTimeOffset end)
    {
        // The window must be 900–5000 ms and the wall-clock span must cover it within 250 ms,
        // capped at 15 s. For example, windowMs 1003 with a span of 980 ms passes, since 980 ≥
        // 753.
        if(windowMs<900||windowMs>5000||end<start||(end-start).TotalMilliseconds>15000||(end-start).TotalMilliseconds<windowMs-250||before.Length>32||after.Length>32||before.Concat(after).Any(r=>!Guid.TryParse(r.Id,out _)))return Empty("FAILED","COLLECTION_ERROR",end);
        // Ids are rewritten to one GUID text form so that differently formatted ids of the same
        // adapter match across samples; a duplicate inside either sample fails.
        before=before.Select(r=>r with{Id=Guid.Parse(r.Id).ToString("D")}).ToArray();after=after.Select(r=>r with{Id=Guid.Parse(r.Id).ToString("D")}).ToArray();if(before.Select(r=>r.Id).Distinct().Count()!=before.Length||after.Select(r=>r.Id).Distinct().Count()!=after.Length)return Empty("FAILED","COLLECTION_ERROR",end);
        var ids=before.Select(r=>r.Id).Union(after.Select(r=>r.Id)).ToArray();
        // Each sample may hold 32 adapters, yet their union can exceed that, e.g. 20 before plus
        // 20 other after gives 40.
        if(ids.Length>32)return Empty("FAILED","RESPONSE_LIMIT",end);
        if(ids.Length==0)return Empty("UNSUPPORTED","NOT_SUPPORTED",end);
        var interfaces=new JsonArray();var warnings=new HashSet<string>();
        foreach(var id in ids.Order())
        {
            if(!Guid.TryParse(id,out _))return Empty("FAILED","COLLECTION_ERROR",end);
            // The id came from at least one sample, so meta is never null; metadata from the later
            // sample wins.
            var b=before.SingleOrDefault(r=>r.Id==id);var a=after.SingleOrDefault(r=>r.Id==id);var meta=a??b!;var counters=new JsonArray();var interfaceIncomplete=false;
            // previous 500, total 200 gives no delta and COUNTER_RESET; an adapter seen in only
            // one sample gives ADAPTER_SET_CHANGED. The set keeps each warning once.
            foreach(var key in CounterKeys){var p=b?.Counters.GetValueOrDefault(key);var c=a?.Counters.GetValueOrDefault(key);p=p is null?null:ValidCount(p.Value);c=c is null?null:ValidCount(c.Value);var d=Delta(p,c);if(d is null){interfaceIncomplete=true;warnings.Add((p is not null&&c is not null&&c<p)?"COUNTER_RESET":((b is null||a is null)?"ADAPTER_SET_CHANGED":"COUNTERS_UNAVAILABLE"));}counters.Add(new JsonObject{["key"]=key,["previous"]=p,["total"]=c,["delta"]=d});}
            // Link speed comes only from the later sample and must be positive.
            var speed=a?.LinkSpeed is > 0 and var s?ValidCount(s):null;if(speed is null){interfaceIncomplete=true;warnings.Add("COUNTERS_UNAVAILABLE");}
            interfaces.Add(new JsonObject{["interfaceId"]=Guid.Parse(id).ToString("D"),["name"]=meta.Name,["interfaceType"]=meta.InterfaceType,["linkSpeedBitsPerSecond"]=speed,["status"]=interfaceIncomplete?"PARTIAL":"SUCCESS",["counters"]=counters});
        }
        var status=interfaces.All(r=>r!["status"]!.GetValue<string>()=="SUCCESS")?"SUCCESS":"PARTIAL";
        return new JsonObject{["schemaVersion"]=1,["startedAt"]=start.ToString("O"),["collectedAt"]=end.ToString("O"),["windowMs"]=windowMs,["source"]="dotnet_windows_iphelper",["status"]=status,["interfaces"]=interfaces,["warnings"]=new JsonArray(warnings.Order().Select(w=>JsonValue.Create(w)!).ToArray())};
    }
    public static JsonObject Read()
    {
        var start=DateTimeOffset.UtcNow;if(!OperatingSystem.IsWindows())return Empty("UNSUPPORTED","NOT_SUPPORTED",start);
        try
        {
            // Taking 33 lets an oversized adapter list reach Project's limit of 32 and fail there.
            // A failing statistics or speed read leaves nulls for that adapter. Names over 120
            // characters or with control characters become null.
            static AdapterCounters[] Sample()=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).Take(33).Select(n=>{var values=CounterKeys.ToDictionary(k=>k,_=>(long?)null);try{var s=n.GetIPStatistics();long[] all={s.BytesReceived,s.BytesSent,s.IncomingPacketsWithErrors,s.OutgoingPacketsWithErrors,s.IncomingPacketsDiscarded,s.OutgoingPacketsDiscarded};for(var i=0;i<CounterKeys.Length;i++)values[CounterKeys[i]]=ValidCount(all[i]);}catch{}string?name=n.Name.Length>120||n.Name.Any(char.IsControl)?null:n.Name;long? speed=null;try{speed=ValidCount(n.Speed);}catch{}return new AdapterCounters(n.Id,name,n.NetworkInterfaceType.ToString(),speed,values);}).ToArray();
            // The stopwatch times only the sleep between samples; start was taken before the first
            // sample.
            var before=Sample();var sw=Stopwatch.StartNew();Thread.Sleep(1000);var after=Sample();return Project(before,after,sw.ElapsedMilliseconds,start,DateTimeOffset.UtcNow);
        }catch{return Empty("FAILED","COLLECTION_ERROR",start);}
    }
}
