/*
 * Turns responses from hosting-panel and WordPress vendor calls into a fixed set of observations
 * about one domain. A caller makes one mapper per provider and domain, passes each response to
 * Accept, then reads Observations. Accept checks and normalises the vendor fields, then writes
 * them into a shared key-to-node map through Put. Some results depend on earlier calls: PHP
 * end-of-life uses the collected versions, and the DirectAdmin quota uses a usage figure stored by
 * a previous response.
 */
namespace ZennoRio.SecurityCheck.Core.Hosting;
using Contracts;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
internal sealed class HostingMapper(HostingProvider provider,string domain){
 /// <summary>
 /// Serialized value for each observation key. The "_used" entry is scratch state that Observations
 /// never lists.
 /// </summary>
 readonly Dictionary<string,JsonNode?> values=new();
 /// <summary>
 /// Set by the latest PHP response. It is true only when 1 to 20 rows matched and all had valid
 /// versions, which is what lets PhpEol report false.
 /// </summary>
 bool phpComplete;
 /// <summary>
 /// WordPress needs a positive numeric id. cPanel needs the domain as the main domain or in an
 /// addon, sub or parked list. WHM needs exactly one account row for the domain, which is why
 /// Accept can call Single later. Any other provider needs the domain in a top-level array or in
 /// "list".
 /// </summary>
 internal static bool Identity(HostingProvider provider,JsonNode? data,string domain)=>provider==HostingProvider.WORDPRESS?Number(data?["id"])>0:provider==HostingProvider.CPANEL?data is JsonObject&&(Same(data["main_domain"],domain)||new[]{"addon_domains","sub_domains","parked_domains"}.Any(k=>Rows(data[k]).Any(d=>Same(d,domain)))):provider==HostingProvider.WHM?Rows(data?["acct"]).Count(a=>Same(a?["domain"],domain))==1:Rows(data is JsonArray?data:data?["list"]).Any(d=>Same(d,domain));
 static bool Same(JsonNode? value,string domain)=>value is JsonValue&&string.Equals(value.ToString(),domain,StringComparison.OrdinalIgnoreCase);
 static IEnumerable<JsonNode?> Rows(JsonNode? data)=>data is JsonArray a?a:new JsonArray();
 /// <summary>
 /// Only plain non-negative decimals parse, since the style allows just a decimal point. For
 /// example "12.5" gives 12.5, while "-1" and "1e3" give null.
 /// </summary>
 static double? Number(JsonNode? value)=>value is JsonValue&&double.TryParse(value.ToString(),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d)&&double.IsFinite(d)&&d>=0?d:null;
 static bool? Flag(JsonNode? value)=>(value?.ToString())switch{"true"or"ON"or"yes"or"1"=>true,"no"or"OFF"or"false"or"0"=>false,_=>null};
 /// <summary>
 /// One to forty characters after an optional prefix, starting with a digit. For example "ea-php81"
 /// and "8.2.10" pass, but "php8" fails.
 /// </summary>
 static string? Version(JsonNode? value)=>value is JsonValue&&Regex.IsMatch(value.ToString(),@"^(?:ea-php|alt-php)?[0-9][0-9a-zA-Z._+-]{0,39}$")?value.ToString():null;
 /// <summary>
 /// A null value leaves any existing entry untouched, so a failed parse never erases an earlier
 /// result. Rows whose version is null lose the "version" property instead of keeping a null.
 /// </summary>
 void Put(string key,object? value){ if(value!=null)values[key]=JsonSerializer.SerializeToNode(value); if(values.TryGetValue(key,out var node)&&node is JsonArray a)foreach(var row in a.OfType<JsonObject>()) if(row.ContainsKey("version")&&row["version"]==null)row.Remove("version"); }
 /// <summary>
 /// Sets true if any collected version is end-of-life for today's UTC date. It sets false only when
 /// the PHP list was complete and every result is false; otherwise the previous value stays.
 /// </summary>
 void PhpEol(){var a=values.GetValueOrDefault("hosting.php.versions")as JsonArray;if(a==null||a.Count==0)return;var eol=a.Select(v=>PhpLifecycle.Eol(v?["version"]?.ToString()??"",DateOnly.FromDateTime(DateTime.UtcNow))).ToArray();if(eol.Any(v=>v==true))Put("hosting.php.eol",true);else if(phpComplete&&eol.All(v=>v==false))Put("hosting.php.eol",false);}
 void Count(string key,JsonNode? data){if(data is JsonArray a&&a.Count<=100000)Put(key,a.Count);}
 /// <summary>
 /// Whole numbers only. For example "12" stores 12, while "12.5" or anything above 100000 stores
 /// nothing.
 /// </summary>
 void NumericCount(string key,JsonNode? data){if(Number(data)is {} a&&a<=100000&&a==Math.Truncate(a))Put(key,(int)a);}
 /// <summary>
 /// Capped at 100 and rounded to two places. For example used 250 with limit 1000 gives 25, and
 /// 1200 with limit 1000 gives 100. A zero limit stores nothing.
 /// </summary>
 void Percent(string key,JsonNode? used,JsonNode? limit){if(Number(used) is {} a&&Number(limit) is {} b&&b>0)Put(key,Math.Round(Math.Min(100,a/b*100),2));}
 /// <summary>
 /// A failed identity check returns before every later step, including PhpEol, so the response
 /// leaves no trace.
 /// </summary>
 internal void Accept(HostingOperation operation,VendorResponse response){var data=response.Data;if(operation==HostingOperation.Identity){if(!Identity(provider,data,domain))return;Put(provider==HostingProvider.WORDPRESS?"wordpress.context":"hosting.context",new{domain,provider=provider.ToString(),providerScope=provider==HostingProvider.WORDPRESS?"DOMAIN_LEVEL":"ACCOUNT_LEVEL",panelScope=provider==HostingProvider.WHM?"SERVER_LEVEL":"ACCOUNT_LEVEL",wordpressScope=provider==HostingProvider.WHM?"SERVER_LEVEL":"DOMAIN_LEVEL"});if(provider!=HostingProvider.WORDPRESS)Put("hosting.panel",new{kind=provider.ToString(),role=provider==HostingProvider.WHM?"RESELLER":"USER"});if(provider==HostingProvider.WHM)Percent("hosting.quota.percent",(Rows(data?["acct"]).Single(r=>Same(r?["domain"],domain))as JsonObject)?["diskused"],(Rows(data?["acct"]).Single(r=>Same(r?["domain"],domain))as JsonObject)?["disklimit"]);}
 if(provider==HostingProvider.WORDPRESS){WordPress(operation,response);return;}
 // Only exclusion is detectable here, so AutoSSL is only ever set to false.
 if(provider==HostingProvider.CPANEL){if(operation==HostingOperation.AutoSslExcluded&&data is JsonArray b&&b.Any(row=>Same(row,domain)))Put("hosting.ssl.autossl",false);
 // Rows are filtered to this domain's vhost before checking completeness, and at most 20 valid
 // versions are kept.
 if(operation==HostingOperation.Php){var rows=Rows(data).Where(r=>r is JsonObject&&Same(r["vhost"],domain)).ToArray();phpComplete=rows.Length>0&&rows.Length<=20&&rows.All(r=>Version(r?["version"])!=null);var values=rows.Where(r=>Version(r?["version"])!=null).Select(r=>new{type="PHP",version=Version(r?["version"])}).Take(20).ToArray();if(values.Length>0)Put("hosting.php.versions",values);}
 if(operation==HostingOperation.Usage)foreach(var e in Rows(data))if(e is JsonObject)switch(e["id"]?.ToString()){case"disk_usage":Percent("hosting.quota.percent",e["usage"],e["maximum"]);break;case"inodes":Percent("hosting.inode.percent",e["usage"],e["maximum"]);break;}
 if(operation==HostingOperation.Ftp)Count("hosting.ftp_accounts_count",data);
 if(operation==HostingOperation.Email)Count("hosting.email_accounts_count",data);
 // Counts as present when any object row has both "minute" and "hour".
 if(operation==HostingOperation.Cron&&data is JsonArray)Put("hosting.cron.present",data.AsArray().OfType<JsonObject>().Any(r=>r.ContainsKey("minute")&&r.ContainsKey("hour")));
 if(operation==HostingOperation.Databases)Count("hosting.database.count",data);}
 if(provider==HostingProvider.WHM){
 // Replaces the panel entry written at identity time with one that also carries the version.
 if(operation==HostingOperation.Config){var version=Version(data?["version"]);if(version!=null)Put("hosting.panel",new{kind="WHM",version,role="RESELLER"});}
 if(operation==HostingOperation.Php&&data?["versions"] is JsonArray rows){phpComplete=rows.Count>0&&rows.Count<=20&&rows.All(v=>Version(v)!=null);Put("hosting.php.versions",rows.Where(v=>Version(v)!=null).Select(v=>new{type="PHP",version=Version(v)!}).Take(20).ToArray());}}
 // The raw quota is stored straight into the map rather than through Put, so a null is kept too. A
 // later Config response reads it as the used amount against its own quota as the limit, so Usage
 // must arrive first.
 PhpEol();if(provider==HostingProvider.DIRECTADMIN&&data is JsonObject o){if(operation==HostingOperation.Usage){NumericCount("hosting.ftp_accounts_count",o["ftp"]);NumericCount("hosting.email_accounts_count",o["nemails"]);NumericCount("hosting.database.count",o["mysql"]);values["_used"]=o["quota"]?.DeepClone();}
 if(operation==HostingOperation.Config){Put("hosting.ssh.enabled",Flag(o["ssh"]));Percent("hosting.quota.percent",values.GetValueOrDefault("_used"),o["quota"]);}}
}
 /// <summary>
 /// The admin count comes from the response's Total, not from the array length.
 /// </summary>
 void WordPress(HostingOperation operation,VendorResponse response){var data=response.Data;if(operation==HostingOperation.Admins&&data is JsonArray&&response.Total is int t)Put("wordpress.admin_count",t);
 // Takes up to five active themes. The version is read from "version.raw" when present, otherwise
 // from "version".
 if(operation==HostingOperation.Theme&&data is JsonArray)Put("wordpress.theme",Rows(data).Where(r=>r?["status"]?.ToString()=="active").Select(r=>new{name=SafeName(r?["stylesheet"]),version=Version((r?["version"]as JsonObject)?["raw"]??r?["version"])}).Where(t=>t.name!=null).Take(5).ToArray());
 if(operation!=HostingOperation.Plugins||data is not JsonArray)return;
 // Only the first 100 rows are read. Rows without a valid slug are dropped.
 var plugins=Rows(data).Take(100).Select(r=>new{slug=Slug(r?["plugin"]),version=Version(r?["version"]),active=r?["status"]?.ToString()=="active"}).Where(p=>p.slug!=null).ToArray();
 Put("wordpress.plugins",plugins.Select(p=>new{name=p.slug,version=p.version}).ToArray());Put("wordpress.plugin_inventory",plugins.Select(p=>new{component=p.slug,package=p.slug,version=p.version,active=p.active,updateAvailable=(bool?)null}).ToArray());
// True only if there were at most 100 rows and every row gave a slug. For example 101 rows always
// gives false.
Put("wordpress.inventory",new{schemaVersion=1,completeWithinLimits=data.AsArray().Count<=100&&plugins.Length==data.AsArray().Count,hasWooCommerce=plugins.Any(p=>p.slug=="woocommerce"&&p.active)});
 Put("wordpress.security_plugin",plugins.Any(p=>p.active&&new[]{"wordfence","better-wp-security","sucuri-scanner","all-in-one-wp-security-and-firewall"}.Contains(p.slug)));
Put("wordpress.backup_plugin",plugins.Any(p=>p.active&&new[]{"updraftplus","duplicator","wpvivid-backuprestore","backwpup","jetpack"}.Contains(p.slug)));}
 static string? SafeName(JsonNode? value)=>value is JsonValue&&Regex.IsMatch(value.ToString(),@"^[a-z0-9][a-z0-9-]{0,79}$")?value.ToString():null;
 /// <summary>
 /// The slug is the part before the first '/'. For example "akismet/akismet.php" gives "akismet".
 /// </summary>
 static string? Slug(JsonNode? value)=>value is JsonValue?SafeName(JsonValue.Create(value.ToString().Split('/')[0])):null;
 /// <summary>
 /// Each key in the provider's fixed list yields one record. The value is deep-cloned because a
 /// node cannot sit in two trees. Keys never stored get confidence 0 and status UNKNOWN.
 /// </summary>
 internal JsonArray Observations(){bool wp=provider==HostingProvider.WORDPRESS;return new((wp?"wordpress.core.version:STRING wordpress.core.update_available:BOOLEAN wordpress.php.version:STRING wordpress.theme:STRUCTURED wordpress.plugins:STRUCTURED wordpress.admin_count:NUMBER wordpress.backup_plugin:BOOLEAN wordpress.security_plugin:BOOLEAN wordpress.xmlrpc.enabled:BOOLEAN wordpress.debug.enabled:BOOLEAN wordpress.file_editor.enabled:BOOLEAN wordpress.security_config:STRUCTURED wordpress.context:STRUCTURED wordpress.plugin_inventory:STRUCTURED wordpress.inventory:STRUCTURED":"hosting.panel:STRUCTURED hosting.php.versions:STRUCTURED hosting.php.eol:BOOLEAN hosting.ssl.autossl:BOOLEAN hosting.backup.state:ENUM hosting.quota.percent:NUMBER hosting.inode.percent:NUMBER hosting.ssh.enabled:BOOLEAN hosting.ftp_accounts_count:NUMBER hosting.email_security:STRUCTURED hosting.cron.present:BOOLEAN hosting.database.versions:STRUCTURED hosting.wordpress.count:NUMBER hosting.updates.pending:BOOLEAN hosting.security_tooling:STRUCTURED hosting.context:STRUCTURED hosting.email_accounts_count:NUMBER hosting.database.count:NUMBER").Split(' ').Select(k=>{var parts=k.Split(':');JsonNode? value=values.GetValueOrDefault(parts[0]);return new JsonObject{["schemaVersion"]=2,["key"]=parts[0],["module"]=wp?"WORDPRESS":"HOSTING",["valueType"]=parts[1],["value"]=value?.DeepClone(),["collectedAt"]=DateTimeOffset.UtcNow.ToString("O"),["source"]="HOSTING_AUTHENTICATED",["confidence"]=value==null?0.0:0.95,["assessmentStatus"]=value==null?"UNKNOWN":"OBSERVED"};}).ToArray());}
}
/// <summary>
/// Total is the count WordPress admin results rely on; Status is not read by the mapper.
/// </summary>
internal sealed record VendorResponse(string Status,JsonNode? Data=null,int? Total=null);
