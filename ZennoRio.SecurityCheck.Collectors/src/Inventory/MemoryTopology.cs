/*
 * Reads the raw SMBIOS table through the Windows firmware-table API and turns it into a JSON
 * inventory of memory arrays and their slots. Read fetches the buffer and hands it to Parse. Parse
 * splits the buffer into structures and keeps type 16 arrays whose use byte is 3. It then maps the
 * type 17 devices that belong to those arrays into slot objects and summarises each array from its
 * slots. Any failure in Read becomes the FAILED shape built by Empty.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class MemoryTopology { const uint Rsmb=0x52534D42;
[DllImport("kernel32.dll", SetLastError=true)] static extern uint GetSystemFirmwareTable(uint provider,uint id,byte[]? buffer,uint size);
/// <summary>
/// The first call, with a null buffer, returns the needed size, and the second call must fill
/// exactly that many bytes. Every exception, including the InvalidDataException thrown by Parse, is
/// turned into Empty("FAILED").
/// </summary>
public static JsonObject Read(){ try { var size=GetSystemFirmwareTable(Rsmb,0,null,0); if(size is <8 or >1_048_576) throw new InvalidDataException(); var buf=new byte[size]; return GetSystemFirmwareTable(Rsmb,0,buf,size)!=size?throw new InvalidDataException():Parse(buf);}catch{return Empty("FAILED");}}
public static JsonObject Empty(string status)=>new(){["status"]=status,["arrays"]=new JsonArray(),["slots"]=new JsonArray(),["source"]="windows_smbios"};
/// <summary>
/// The first 8 bytes are a header, and bytes 4–7 must equal the length of the rest. Each structure
/// is a formatted area of raw[offset+1] bytes, followed by strings that end with a double zero. The
/// scan stops at type 127 or at the end of the buffer, and caps of 1024 structures, 64 strings and
/// 200 characters per string bound the work.
/// </summary>
public static JsonObject Parse(byte[] raw){if(raw.Length is <8 or >1_048_576 || BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4,4))!=raw.Length-8)throw new InvalidDataException("SMBIOS_INVALID");var structures=new List<Structure>();int offset=8;while(offset<raw.Length){if(structures.Count>=1024 || offset+4>raw.Length)throw new InvalidDataException("SMBIOS_INVALID");var length=raw[offset+1];if(length<4 || offset+length>raw.Length)throw new InvalidDataException("SMBIOS_INVALID");var end=offset+length;while(end+1<raw.Length && !(raw[end]==0 && raw[end+1]==0))end++;if(end+1>=raw.Length)throw new InvalidDataException("SMBIOS_INVALID");var strings=new List<string>();for(int p=offset+length;p<end;){int z=Array.IndexOf(raw,(byte)0,p,end-p);if(z<0)z=end;if(z-p>200||strings.Count>=64)throw new InvalidDataException("SMBIOS_INVALID");strings.Add(Encoding.ASCII.GetString(raw,p,z-p));p=z+1;}structures.Add(new(raw[offset],BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(offset+2,2)),raw.AsSpan(offset,length).ToArray(),strings.ToArray()));offset=end+2;if(structures[^1].Type==127)break;}
if(structures.Select(s=>s.Handle).Distinct().Count()!=structures.Count)throw new InvalidDataException("SMBIOS_DUPLICATE_HANDLE");
var arrays=structures.Where(s=>s.Type==16 && s.Data.Length>=15 && s.Data[5]==3).ToArray();
if(arrays.Length>16)throw new InvalidDataException("SMBIOS_LIMIT");
var slots=new JsonArray();
// Devices shorter than 21 bytes, or pointing at an array that was not kept above, are skipped.
foreach(var device in structures.Where(s=>s.Type==17)){var d=device.Data;if(d.Length<21)continue;var array=U16(d,4);if(!arrays.Any(a=>a.Handle==array))continue;if(slots.Count>=64)throw new InvalidDataException("SMBIOS_LIMIT");
// 0xFFFF means unknown, and 0x7FFF defers to the 32-bit megabyte field at offset 28. Otherwise bit
// 15 selects kilobytes instead of megabytes, so 0x2000 gives 8192 × 1048576 bytes (8 GiB) and
// 0x8400 gives 1024 KB.
var size=U16(d,12);long? bytes=size==0xffff?null:size==0x7fff?(d.Length>=32 && U32(d,28) is > 0 and < 0x8000_0000 ? U32(d,28)*1048576L : null):(size&0x7fff)*(long)((size&0x8000)!=0?1024:1048576);
// A raw size of 0 marks an empty socket, and a known positive capacity marks it occupied.
var state=size==0?"EMPTY":bytes is > 0?"OCCUPIED":"UNKNOWN";
var form=d[14] switch{9=>"DIMM",12=>"RIMM",13=>"SODIMM",14=>"SRIMM",15=>"FBDIMM",17=>"CAMM",5=>"CHIP",11=>"ROW_OF_CHIPS",16=>"DIE",_=>null};
// Socketed form factors count as replaceable and soldered ones as not, while unlisted codes stay
// null.
bool? replaceable=form is "DIMM" or "RIMM" or "SODIMM" or "SRIMM" or "FBDIMM" or "CAMM"?true:form is "CHIP" or "ROW_OF_CHIPS" or "DIE"?false:null;
slots.Add(new JsonObject{["handle"]=device.Handle,["arrayHandle"]=array,["locator"]=Text(device,16),["bank"]=Text(device,17),["state"]=state,["capacityBytes"]=bytes,["formFactor"]=form,["replaceable"]=replaceable,["memoryType"]=d[18] switch{24=>"DDR3",26=>"DDR4",27=>"LPDDR",28=>"LPDDR2",29=>"LPDDR3",30=>"LPDDR4",34=>"DDR5",35=>"LPDDR5",_=>null},["manufacturer"]=Text(device,23),["partNumber"]=Text(device,26),["serial"]=Text(device,24),["source"]="windows_smbios"});}
var outArrays=new JsonArray();
foreach(var entry in arrays){var data=entry.Data;var count=U16(data,13);var observed=slots.OfType<JsonObject>().Where(s=>s["arrayHandle"]!.GetValue<ushort>()==entry.Handle).ToArray();
// The 32-bit maximum is in kilobytes, and 0x80000000 defers to the 64-bit byte field at offset 15.
// That field is accepted only up to 2^53−1, so the value stays exact as a JSON number.
long? max=U32(data,7)==0x8000_0000 ? (data.Length>=23 && U64(data,15) is > 0 and <= 9007199254740991) ? (long)U64(data,15) : null : U32(data,7)>0 ? U32(data,7)*1024L : null;
// Free sockets are counted only when every reported device was seen, none has an unknown state and
// every empty one is replaceable; otherwise the count is null.
int? free= count>0 && observed.Length==count && observed.All(s=>s["state"]!.GetValue<string>() != "UNKNOWN") && observed.Where(s=>s["state"]!.GetValue<string>() == "EMPTY").All(s=>s["replaceable"]?.GetValue<bool>()==true) ? observed.Count(s=>s["state"]!.GetValue<string>() == "EMPTY") : null;
outArrays.Add(new JsonObject{["handle"]=entry.Handle,["reportedMemoryDevices"]=count==0?null:count,["firmwareMaximumBytes"]=max,["observedEntries"]=observed.Length,["occupiedEntries"]=observed.Count(s=>s["state"]!.GetValue<string>()=="OCCUPIED"),["emptyEntries"]=observed.Count(s=>s["state"]!.GetValue<string>()=="EMPTY"),["unknownEntries"]=observed.Count(s=>s["state"]!.GetValue<string>()=="UNKNOWN"),["freeReplaceableSockets"]=free,["source"]="windows_smbios"});}
// SUCCESS needs a free-socket count on every array, and no arrays at all gives UNSUPPORTED.
return new JsonObject{["status"]=arrays.Length==0?"UNSUPPORTED":outArrays.OfType<JsonObject>().All(a=>a["freeReplaceableSockets"]!=null)?"SUCCESS":"PARTIAL",["arrays"]=outArrays,["slots"]=slots,["source"]="windows_smbios"};}
/// <summary>
/// String indices are 1-based, and 0 means no string. Placeholder text, control characters and
/// credential-like key/value text all yield null.
/// </summary>
static string? Text(Structure s,int i){if(i>=s.Data.Length)return null;int idx=s.Data[i];if(idx==0||idx>s.Strings.Length)return null;var v=s.Strings[idx-1].Trim();return v.Length==0||v.Any(char.IsControl)||new[]{"unknown","none","not specified","default string","to be filled by o.e.m."}.Contains(v,StringComparer.OrdinalIgnoreCase)||Regex.IsMatch(v,@"(?:password|passphrase|api.?key|access.?token|cookie|credential)\s*[:=]",RegexOptions.IgnoreCase)?null:v;}
static ushort U16(byte[] b,int o)=>BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o,2));
static uint U32(byte[] b,int o)=>BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o,4));
static ulong U64(byte[] b,int o)=>BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(o,8));
private sealed record Structure(byte Type,ushort Handle,byte[] Data,string[] Strings);}
