/*
 * Reads one configured backup job from a local backup service's HTTPS API on loopback and turns it
 * into a JSON summary. Read opens a certificate-pinned TLS connection and fetches the job record,
 * then its ten most recent log entries. It passes both to Project, which uses BackupRun to find
 * the newest backup result in the logs. Failures become fixed error codes. A failed log fetch does
 * not fail the read; it is recorded and lowers the status to PARTIAL.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class DuplicatiInventory
{
 /// <summary>
 /// BackupId must be one to ten digits with no leading zero, so "42" passes and "042" fails.
 /// </summary>
 public static bool ValidConfiguration(IntegrationTool t)
  => (t.BackupId is not null && Regex.IsMatch(t.BackupId,"^[1-9][0-9]{0,9}$") && ValidLocalApiConfiguration(t));
 public static bool ValidLocalApiConfiguration(IntegrationTool t)
  => t.Executable == "" && t.Sha256 == "" && t.Repository is null && t.ConfigurationFile is null &&
  !t.DiskNumber.HasValue && t.NetworkAddress is null && t.NetworkInterfaceId is null && t.UpsName is null && t.SnmpProfile is null &&
  !t.SnmpIndex.HasValue && !t.NetworkApproved &&
  t.ApiBase is not null && Regex.IsMatch(t.ApiBase,@"^https://(?:127\.0\.0\.1|\[::1\]):[1-9][0-9]{0,4}/$") && Uri.TryCreate(t.ApiBase,UriKind.Absolute,out var u) && u.Port is > 0 and <= 65535 &&
  t.CertificateSha256 is { Length:64 } p && Regex.IsMatch(p,"^[a-fA-F0-9]{64}$") && p.Any(c=>c!='0') &&
  t.Password is { Length:> 0 and <= 4096 } x && x.All(c=>c is >= '!' and <= '~');
 /// <summary>
 /// Chain errors such as a self-signed certificate are tolerated, but a name mismatch or a missing
 /// certificate is not. Trust comes from the certificate being inside its validity window and from
 /// the SHA-256 of its raw DER bytes matching the pin, compared case-insensitively.
 /// </summary>
 public static bool CertificateMatches(X509Certificate2? certificate,SslPolicyErrors errors,string pin,DateTimeOffset now)
  => certificate is not null && (errors & SslPolicyErrors.RemoteCertificateNameMismatch)==0 &&
  (errors & SslPolicyErrors.RemoteCertificateNotAvailable)==0 &&
  now.UtcDateTime>=certificate.NotBefore.ToUniversalTime() && now.UtcDateTime<=certificate.NotAfter.ToUniversalTime() &&
  string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData)),pin,StringComparison.OrdinalIgnoreCase);
 public static async Task<ToolReadResult> Read(IntegrationTool tool,CancellationToken ct,HttpMessageHandler? testHandler=null)
 {
  // The linked token limits the whole read, both requests included, to eight seconds, and the
  // caller's own cancellation still flows through it.
  if(!tool.Valid()) return new ToolReadResult(null,null,"CONFIG_INVALID"); using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct); linked.CancelAfter(TimeSpan.FromSeconds(8));
  using HttpClient client=new(testHandler??new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,UseCookies=false,ConnectTimeout=TimeSpan.FromSeconds(2),MaxConnectionsPerServer=1,
   SslOptions=new SslClientAuthenticationOptions{EnabledSslProtocols=System.Security.Authentication.SslProtocols.Tls12|System.Security.Authentication.SslProtocols.Tls13,RemoteCertificateValidationCallback=(_,cert,_,errors)=>cert is not null && PinnedMatches(cert,errors)}},true){Timeout=Timeout.InfiniteTimeSpan};
  // Captured before any request and later passed to Project as the latest timestamp it will
  // accept.
  var started=DateTimeOffset.UtcNow;
  // Wraps the callback's certificate in a disposable X509Certificate2 for the duration of the
  // check.
  bool PinnedMatches(X509Certificate cert,SslPolicyErrors errors)
  { using var certificate=new X509Certificate2(cert); return CertificateMatches(certificate,errors,tool.CertificateSha256,DateTimeOffset.UtcNow); }
  async Task<JsonNode?> GetJson(string suffix,CancellationToken token)
  {
   using var req=new HttpRequestMessage(HttpMethod.Get,tool.ApiBase+"api/v1/backup/"+tool.BackupId+suffix);
   req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",tool.Password);
   req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
   using var response=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,token);
   // A 401 or 403 is reported separately so a wrong password is not mistaken for a malformed
   // response.
   if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) throw new InvalidDataException("PERMISSION_REQUIRED");
   if(!response.IsSuccessStatusCode) throw new InvalidDataException("RESPONSE_INVALID");
   // The declared length is rejected early when present; the read loop below still enforces the
   // 256 KiB cap when the length is missing or wrong.
   if (response.Content.Headers.ContentLength > 262_144) throw new InvalidDataException("RESPONSE_LIMIT");
   await using var stream=await response.Content.ReadAsStreamAsync(token);
   using var memory=new MemoryStream();
   var buffer=new byte[4096];
   while(true)
   {
    int read=await stream.ReadAsync(buffer.AsMemory(0,buffer.Length),token);
    if(read==0) break;
    // For example, with 262,000 bytes already buffered, a further 4096-byte read throws.
    if(memory.Length+read>262_144) throw new InvalidDataException("RESPONSE_LIMIT");
    memory.Write(buffer,0,read);
   }
   try
   {
    // GetBuffer avoids a copy, but its capacity can exceed the data, so the span is cut to Length.
    // A body that is the JSON literal null also counts as invalid.
    return JsonNode.Parse(memory.GetBuffer().AsSpan(0,(int)memory.Length),documentOptions:new JsonDocumentOptions{MaxDepth=32}) ?? throw new InvalidDataException("RESPONSE_INVALID");
   }
   finally
   {
    // The raw response bytes are wiped after parsing, whether parsing succeeded or threw.
    System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
    System.Security.Cryptography.CryptographicOperations.ZeroMemory(memory.GetBuffer());
   }
  }
  // Caller cancellation is rethrown and the internal timeout becomes TIMEOUT. Only three
  // InvalidDataException codes pass through; every other one becomes RESPONSE_INVALID. A TLS
  // authentication failure, including a pin mismatch, becomes TOOL_IDENTITY_MISMATCH.
  try
  {
   // A failure fetching the job aborts the read, while log failures only set logError.
   var response=await GetJson("",linked.Token); JsonNode? logResponse=null; string? logError=null;
   try { logResponse=await GetJson("/log?pagesize=10",linked.Token); }
   catch (InvalidDataException p) { logError=p.Message; }
   catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); logError="TIMEOUT"; }
   catch { logError="TOOL_FAILED"; }
   var body=Project(response,logResponse,tool,started,logError);
   return new ToolReadResult(0,JsonSerializer.SerializeToUtf8Bytes(body),null);
  }
  catch(OperationCanceledException){ct.ThrowIfCancellationRequested();return new ToolReadResult(null,null,"TIMEOUT");}
  catch(InvalidDataException e){return new ToolReadResult(null,null,e.Message is "PERMISSION_REQUIRED" or "RESPONSE_LIMIT" or "DEVICE_IDENTITY_MISMATCH"?e.Message:"RESPONSE_INVALID");}
  catch(HttpRequestException e){return new ToolReadResult(null,null,e.InnerException is AuthenticationException?"TOOL_IDENTITY_MISMATCH":"TOOL_FAILED");}
  catch{return new ToolReadResult(null,null,"RESPONSE_INVALID");}
 }
 /// <summary>
 /// Throws InvalidDataException when Backup or Metadata is missing or the job ID differs. Anything
 /// other than a JSON array in logs marks the logs invalid.
 /// </summary>
 public static JsonObject Project(JsonNode? response,JsonNode? logs,IntegrationTool tool,DateTimeOffset now,string? logError=null)
 {
  var backup=(response?["Backup"] as JsonObject)??throw new InvalidDataException("RESPONSE_INVALID");
  if(IntegrationProjection.Text(backup["ID"],10)!=tool.BackupId) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
  var metadata=(backup["Metadata"] as JsonObject)??throw new InvalidDataException("RESPONSE_INVALID");
  var started=Time(metadata["LastBackupStarted"],now); var finished=Time(metadata["LastBackupFinished"],now);
  // A finish time earlier than the start time discards both values.
  if(started.HasValue && finished.HasValue && finished<started){started=null;finished=null;}
  var failed=Time(metadata["LastErrorDate"],now); JsonObject? latest=null; bool logInvalid=logs is not JsonArray; var entries=logs as JsonArray;
  if(entries!=null)
  {
   // More than ten entries rejects the whole projection, which Read reports as RESPONSE_LIMIT.
   if(entries.Count>10) throw new InvalidDataException("RESPONSE_LIMIT");
   foreach(var item in entries)
   {
    if(item?["Type"]?.GetValue<string>()!="Result") continue;
    try
    {
     // Each result entry's Message is itself a JSON document in string form and is parsed a second
     // time.
     var m=item?["Message"]?.GetValue<string>();if(m is null||m.Length>131072) {logInvalid=true;continue;}
     var d=JsonNode.Parse(m,documentOptions:new JsonDocumentOptions{MaxDepth=24});if(d?["MainOperation"]?.GetValue<string>()!="Backup")continue;
     var run=BackupRun(d,now);if(run is null){logInvalid=true;continue;}
     // The run with the latest startedAt wins, and on a tie the earlier entry is kept.
     if(latest is null || DateTimeOffset.Parse(run["startedAt"]!.GetValue<string>(),CultureInfo.InvariantCulture)>DateTimeOffset.Parse(latest["startedAt"]!.GetValue<string>(),CultureInfo.InvariantCulture))latest=run;
    } catch { logInvalid=true; }
   }
  }
  var name=IntegrationProjection.Text(backup["Name"],200);
  // The job name is dropped if it contains the API password.
  if(name?.Contains(tool.Password,StringComparison.Ordinal)==true)name=null;
  // The file count and size are reported only when the job's OperationType is "Backup".
  var api=new JsonObject{["kind"]="BACKUP_JOB",["jobId"]=tool.BackupId,["name"]=name,["lastCompletedStartedAt"]=started?.ToString("O"),["lastCompletedFinishedAt"]=finished?.ToString("O"),["lastErrorAt"]=failed?.ToString("O"),["examinedFileCount"]=backup["OperationType"] is JsonValue op && op.TryGetValue<string>(out var opText) && opText=="Backup"?Count(metadata["SourceFilesCount"]):null,["examinedSizeBytes"]=backup["OperationType"] is JsonValue op2 && op2.TryGetValue<string>(out var opText2) && opText2=="Backup"?Count(metadata["SourceFilesSize"]):null,["latestRun"]=latest,["logErrorCode"]=logError ?? (logInvalid?"RESPONSE_INVALID":null),["scope"]="LOCAL_CONFIGURED_JOB",["restoreVerified"]=null,["source"]="duplicati_local_api"};
  // SUCCESS requires that the logs were fetched and valid, a backup run was found, and its outcome
  // is not UNKNOWN.
  api["status"]=!logInvalid&&logError is null&&latest is not null&&latest["outcome"]?.GetValue<string>()!="UNKNOWN"?"SUCCESS":"PARTIAL";return api;
 }
 static JsonObject? BackupRun(JsonNode? b,DateTimeOffset now)
 {
  var s=Time(b?["BeginTime"],now);var e=Time(b?["EndTime"],now);if(!s.HasValue||!e.HasValue||e<s)return null;
  var parsed=IntegrationProjection.Text(b?["ParsedResult"],16);if(parsed is not("Success" or "Warning" or "Error" or "Fatal"))parsed=null;
  long? errors=Actual(b,"Errors"),warnings=Actual(b,"Warnings"),files=IntegrationProjection.Count(b?["FilesWithError"]),skipped=IntegrationProjection.Count(b?["NotProcessedFiles"]),large=IntegrationProjection.Count(b?["TooLargeFiles"]);
  bool? partial=Bool(b?["PartialBackup"]),dry=Bool(b?["Dryrun"]),interrupted=Bool(b?["Interrupted"]);
  // Outcomes are checked in this order: Error/Fatal, then error counts, then Warning, then any
  // warning signal, then a fully clean Success. For example, ParsedResult "Success" with two
  // warnings gives WARNING. A missing count compares as false, so it never causes ERROR, but it
  // also blocks SUCCESS.
  var outcome=parsed is "Error" or "Fatal"?parsed.ToUpperInvariant():errors>0||files>0?"ERROR":parsed=="Warning"?"WARNING":warnings>0||partial==true||interrupted==true||skipped>0||large>0?"WARNING":parsed=="Success" && errors==0 && warnings==0 && files==0 && skipped==0 && large==0 && partial==false && dry==false && interrupted==false?"SUCCESS":"UNKNOWN";
  if(dry==true&&outcome=="SUCCESS")outcome="UNKNOWN";
  return new JsonObject{["startedAt"]=s.Value.ToString("O"),["finishedAt"]=e.Value.ToString("O"),["reportedResult"]=parsed?.ToUpperInvariant(),["outcome"]=outcome,["errorCount"]=errors,["warningCount"]=warnings,["filesWithError"]=files,["notProcessedFiles"]=skipped,["tooLargeFiles"]=large,["partialBackup"]=partial,["dryRun"]=dry,["interrupted"]=interrupted,["examinedFileCount"]=IntegrationProjection.Count(b?["ExaminedFiles"]),["examinedSizeBytes"]=IntegrationProjection.Count(b?["SizeOfExaminedFiles"]),["source"]="duplicati_result_log"};
 }
 static bool? Bool(JsonNode? n)=>n is JsonValue v && v.TryGetValue<bool>(out var value)?value:null;
 /// <summary>
 /// The ActualLength count is preferred when it is at least the array's length. ActualLength 5 with
 /// a 3-item array gives 5, while ActualLength 2 with 3 items gives null. With no count, the array
 /// size is used; with neither, the result is null.
 /// </summary>
 static long? Actual(JsonNode? run,string name){var count=IntegrationProjection.Count(run?[name+"ActualLength"]);var array=run?[name] as JsonArray;return count.HasValue&&(array==null||count>=array.Count)?count:array==null||count.HasValue?null:array.Count;}
 /// <summary>
 /// Accepts only plain decimal digits without leading zeros, up to 2^53−1, the largest integer a
 /// double holds exactly.
 /// </summary>
 static long? Count(JsonNode? node){var text=IntegrationProjection.Text(node,16);return text is not null && Regex.IsMatch(text,"^(0|[1-9][0-9]*)$") && long.TryParse(text,out var v) && v<=9_007_199_254_740_991?v:null;}
 static DateTimeOffset? Time(JsonNode? node,DateTimeOffset now)
 {
  if(IntegrationProjection.Time(node,now) is DateTimeOffset iso) return iso;
  var text=IntegrationProjection.Text(node,16);
  // Falls back to the compact UTC form yyyyMMddTHHmmssZ and rejects years before 2000 and any time
  // later than now.
  return text is not null && DateTimeOffset.TryParseExact(text,"yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var value) && value.Year>=2000 && value<=now
   ? value.ToUniversalTime():null;
 }
}
