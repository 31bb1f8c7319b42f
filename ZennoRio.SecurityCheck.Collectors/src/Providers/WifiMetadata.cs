/*
 * Reports the current Wi-Fi connection's SSID, authentication and cipher as three observations:
 * wifi.connection, wifi.open_or_wep and wifi.strong_auth. Read gates on a wireless adapter being
 * present, Query pulls raw connection attributes from the native WLAN API, and Interpret maps the
 * native codes to labels. Unknown and Interpret both return the same three keys in the same order.
 */
using System.Net.NetworkInformation; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Text;
namespace ZennoRio.SecurityCheck.Collectors.Providers { public static class WifiMetadata { [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint handle); [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(nint handle, nint reserved); [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);[DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(nint handle, ref Guid id, uint op, nint reserved, out uint size, out nint data, out uint type);[DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint value);
 /// <summary>
 /// The adapter check can be injected; failures in it yield PROVIDER_UNAVAILABLE. Exceptions from
 /// Query are not caught here and reach the caller.
 /// </summary>
 public static IReadOnlyList<ObservationCandidate> Read(Func<bool>? hasWirelessAdapter=null){try{var f=hasWirelessAdapter??(()=>NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211)); if(!f())return Unknown(SafeReason.NOT_APPLICABLE);}catch{return Unknown(SafeReason.PROVIDER_UNAVAILABLE);}
 return Query();
 }
 private static IReadOnlyList<ObservationCandidate> Query(){
 // Nested try/finally blocks release the data, the interface list and then the handle, in reverse
 // order of acquisition.
 if(WlanOpenHandle(2,0,out var _,out var h)!=0)throw new IOException("WIFI_UNAVAILABLE");
 try{if(WlanEnumInterfaces(h,0,out var list)!=0)throw new IOException("WIFI_UNAVAILABLE");
 // An interface count outside 0 to 16 is treated as corrupt data.
 try{int c=Marshal.ReadInt32(list);if(c<0||c>16)throw new InvalidDataException();
 // Exactly one interface whose entry reads 1 at the checked offset must exist. Zero such
 // interfaces give NOT_APPLICABLE, and several give NOT_SUPPORTED.
 var connected=Enumerable.Range(0,c).Where(i=>Marshal.ReadInt32(list+8+i*532,528)==1).ToArray();
 if(connected.Length==0)return Unknown(SafeReason.NOT_APPLICABLE);
 if(connected.Length!=1)return Unknown(SafeReason.NOT_SUPPORTED);
 var id=Marshal.PtrToStructure<Guid>(list+8+connected[0]*532);
 uint r=WlanQueryInterface(h,ref id,7,0,out var size,out var data,out var _);
 // A query result of 5 maps to PERMISSION_REQUIRED; any other non-zero result maps to
 // PROVIDER_UNAVAILABLE.
 if(r==5)return Unknown(SafeReason.PERMISSION_REQUIRED);if(r!=0)return Unknown(SafeReason.PROVIDER_UNAVAILABLE);
 try{
  // WLAN_CONNECTION_ATTRIBUTES layout on 64-bit.
  // SSID is at 524 with capacity 32 byte length at 520. auth=596, cipher=600.
  if(size<604||Marshal.ReadInt32(data,0)!=1)throw new InvalidDataException();
  int len=Marshal.ReadInt32(data,520);if(len<0||len>32)throw new InvalidDataException();
  var ssidBytes=new byte[len];Marshal.Copy(data+524,ssidBytes,0,len);
  // The strict decoder throws on invalid UTF-8, and an SSID containing control characters is
  // reported as an empty string.
  var ssidText=new UTF8Encoding(false,true).GetString(ssidBytes);if(ssidText.Any(char.IsControl))ssidText="";
  return Interpret(ssidText,Marshal.ReadInt32(data,596),Marshal.ReadInt32(data,600));
 }finally{WlanFreeMemory(data);}
 }finally{WlanFreeMemory(list);}
 }finally{WlanCloseHandle(h,0);} }
 public static IReadOnlyList<ObservationCandidate> Interpret(string? ssid,int auth,int cipher){
 // Windows native auth/cipher enumerations.
 var c=cipher switch{0=>"NONE",1 or 5 or 257=>"WEP",2=>"TKIP",4 or 10=>"AES",8 or 9=>"GCMP",_=>"UNKNOWN"};
 // Auth 1 reads as WEP only when the cipher is WEP; otherwise it reads as OPEN. For example, auth
 // 7 with cipher 4 gives WPA2, PERSONAL and AES.
 var a=auth switch{1=>c=="WEP"?"WEP":"OPEN",2=>"WEP",3 or 4=>"WPA",6 or 7=>"WPA2",8 or 9 or 11=>"WPA3",_=>"UNKNOWN"};
 var enterprise=auth switch{3 or 6 or 8 or 11=>"ENTERPRISE",4 or 7 or 9=>"PERSONAL",_=>"UNKNOWN"};
 // An unknown auth value makes both derived checks Unknown. Open_or_wep is also true when a WPA
 // auth value is paired with a WEP cipher.
 return [ObservationCandidate.Known("wifi.connection",new{ssid,auth=a,enterprise,cipher=c}),a=="UNKNOWN"?ObservationCandidate.Unknown("wifi.open_or_wep",SafeReason.NOT_SUPPORTED):ObservationCandidate.Known("wifi.open_or_wep",a is "OPEN" or "WEP"||c=="WEP"),a=="UNKNOWN"?ObservationCandidate.Unknown("wifi.strong_auth",SafeReason.NOT_SUPPORTED):ObservationCandidate.Known("wifi.strong_auth",a is "WPA2" or "WPA3")];
 }
 private static IReadOnlyList<ObservationCandidate> Unknown(SafeReason reason)=>new[]{"wifi.connection","wifi.open_or_wep","wifi.strong_auth"}.Select(k=>ObservationCandidate.Unknown(k,reason)).ToArray();
 } }
