/*
 * Static mappings that turn raw states, enum values and description strings from system queries
 * into fixed labels or tri-state booleans, where null means the input was not recognised.
 * Installed products are filtered to one vendor's antivirus names and de-duplicated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class Normalize
{
    public static string Architecture(System.Runtime.InteropServices.Architecture a)=>a switch{System.Runtime.InteropServices.Architecture.X64=>"X64",System.Runtime.InteropServices.Architecture.X86=>"X86",System.Runtime.InteropServices.Architecture.Arm64=>"ARM64",_=>"UNKNOWN"};
    /// <summary>
    /// 2, 3 and 6 all map to GRACE; null, 4 and any other value give UNKNOWN.
    /// </summary>
    public static string Activation(Nullable<int> state)=>state switch{0=>"NOT_ACTIVATED",1=>"ACTIVATED",2 or 3 or 6=>"GRACE",5=>"NOTIFICATION",_=>"UNKNOWN"};
    /// <summary>
    /// Checks run in order, so a description containing both KMS and VOLUME yields KMS.
    /// </summary>
    public static string Channel(string? description)=>description?.ToUpperInvariant() switch{null=>"UNKNOWN",var x when x.Contains("KMS")=>"KMS",var x when x.Contains("VOLUME")=>"VOLUME",var x when x.Contains("OEM")=>"OEM",var x when x.Contains("RETAIL")=>"RETAIL",_=>"UNKNOWN"};
    /// <summary>
    /// Any 0 gives true; otherwise false only when the list is non-empty and every state is 1 to 3,
    /// e.g. [1,3] is false while [1,7] and [] are null.
    /// </summary>
    public static bool? AnyProtection(IEnumerable<int> states){var array=states.ToArray();if(array.Any(s=>s==0))return true;return array.Length==0||!array.All(s=>s is >=1 and <=3)?null:false;}
    /// <summary>
    /// Never returns false: any nonzero code or health gives null.
    /// </summary>
    public static bool? AggregateAntivirusActive(int hresult,int health)=>hresult==0&&health==0?true:null;
    public static bool? SignaturesUpToDate(int status)=>status switch{0=>false,1=>true,_=>null};
    /// <summary>
    /// A row counts as on only with state 0 and half false; failing that, defenderRealtime is
    /// returned as given when defenderActive, and otherwise the 1-to-3 rule decides.
    /// </summary>
    public static bool? SecurityCenterRealtime(IEnumerable<(bool half,int state)>rows,bool defenderActive,bool? defenderRealtime)
    {var all=rows.ToArray();if(all.Any(p=>!p.half&&p.state==0))return true;if(defenderActive)return defenderRealtime;return all.Length!=0&&all.All(p=>p.state is >=1 and <=3)?false:null;}
    /// <summary>
    /// Keeps the vendor's product names, optionally followed by a dotted version, from a matching
    /// publisher; outputs trimmed names with normalized versions, keeps the first of each
    /// name-and-version pair, and stops at 10.
    /// </summary>
    public static IReadOnlyList<InstalledProduct> InstalledAntivirus(IEnumerable<InstalledProduct>products)=>products.Where(p=>{var n=ProductRegistry.NormalizeName(p.Name);var pub=ProductRegistry.NormalizeName(p.Publisher);return System.Text.RegularExpressions.Regex.IsMatch(n,@"^KASPERSKY (?:ENDPOINT SECURITY(?: FOR WINDOWS)?|SMALL OFFICE SECURITY|ANTI-VIRUS|INTERNET SECURITY|TOTAL SECURITY|SECURITY CLOUD|STANDARD|PLUS|PREMIUM|SECURITY FOR WINDOWS SERVER)(?: \d+(?:\.\d+)*)?$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)&&(pub.Contains("KASPERSKY")||pub.Contains("AO KASPERSKY LAB"));}).Select(p=>new InstalledProduct(p.Name.Trim(),ProductRegistry.NormalizeVersion(p.Version),p.Publisher,"UNKNOWN")).DistinctBy(p=>(ProductRegistry.NormalizeName(p.Name),p.Version)).Take(10).ToArray();
}
