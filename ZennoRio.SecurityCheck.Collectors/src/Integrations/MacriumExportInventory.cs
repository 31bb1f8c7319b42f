/*
 * Reads a Macrium CSV export named by a tool entry that carries only that path and a site
 * identifier. It runs under a file lock, an 8-second deadline and a 512 KiB cap, then decodes
 * strict UTF-8, projects a summary and returns it serialized. Failures map to fixed error codes,
 * and the read buffer is zeroed afterwards.
 */
using System.Buffers.Binary;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;
public static class MacriumExportInventory {
 /// <summary>
 /// The path must be 1 to 512 characters, local, end in .csv and contain no control characters.
 /// Every field belonging to other providers must be empty, null or false.
 /// </summary>
 public static bool ValidConfiguration(IntegrationTool t)=>t.ConfigurationFile is {Length:>0 and <=512} csv&&IntegrationTool.LocalFile(csv)&&csv.EndsWith(".csv",StringComparison.OrdinalIgnoreCase)&&!csv.Any(char.IsControl)&&MacriumExportProjection.Identifier(t.MacriumSite)&&t.Executable==""&&t.Sha256==""&&t.Repository==null&&t.Password==null&&!t.DiskNumber.HasValue&&t.ApiBase==null&&t.BackupId==null&&t.CertificateSha256==null&&t.NetworkAddress==null&&t.NetworkInterfaceId==null&&t.UpsName==null&&!t.NetworkApproved&&t.SnmpProfile==null&&!t.SnmpIndex.HasValue;
 public static async Task<ToolReadResult> Read(IntegrationTool tool,string hostname,CancellationToken ct) {
  // An invalid entry returns CONFIG_INVALID without touching the file. The deadline is linked to
  // ct, so either one cancels the read.
  if(!tool.Valid())return new(null,null,"CONFIG_INVALID");using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(8));byte[]? bytes=null;
  // The lock is held across the path check and the read. Lengths of 0 or above 524288 are refused
  // before allocating. The throwing decoder turns bad UTF-8 into DecoderFallbackException. Exit
  // code 0 marks success.
  try {using var ident=new ReviewedFileLock(tool.ConfigurationFile!);LocalIntegrationInventory.ValidateServicePaths(tool);using var file=new FileStream(tool.ConfigurationFile!,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.SequentialScan|FileOptions.Asynchronous);var length=file.Length;if(length<=0||length>524_288)return new(null,null,"RESPONSE_LIMIT");bytes=new byte[checked((int)file.Length)];await file.ReadExactlyAsync(bytes,deadline.Token);var text=new System.Text.UTF8Encoding(false,true).GetString(bytes);var collected=DateTimeOffset.UtcNow;var summary=MacriumExportProjection.Project(text,tool.MacriumSite,hostname,File.GetLastWriteTimeUtc(tool.ConfigurationFile!),collected);return new(0,System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(summary),null);}
  catch(OperationCanceledException) when(!ct.IsCancellationRequested){return new(null,null,"TIMEOUT");}
  catch(OperationCanceledException){throw;}
  catch(FileNotFoundException){return new(null,null,"TOOL_UNAVAILABLE");}
  catch(UnauthorizedAccessException e){return new(null,null,e.Message=="TOOL_PERMISSION_UNSAFE"?"TOOL_PERMISSION_UNSAFE":"PERMISSION_REQUIRED");}
  catch(InvalidDataException e){return new(null,null,e.Message is "DEVICE_IDENTITY_MISMATCH" or "RESPONSE_LIMIT" or "TOOL_PERMISSION_UNSAFE"?e.Message:"RESPONSE_INVALID");}
  catch(System.Text.DecoderFallbackException){return new(null,null,"RESPONSE_INVALID");}
  catch{return new(null,null,"TOOL_FAILED");}
  finally{if(bytes is not null)System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);}
 }
}
