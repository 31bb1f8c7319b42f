/*
 * Fetches one configured device record and one interface record from a local asset-registry HTTP
 * API and confirms that both match the configured device, interface and tenant ids. It also
 * confirms that the interface's primary MAC belongs to one of this machine's active adapters. Read
 * builds a single client with a pinned certificate and a shared deadline, and its local Fetch
 * applies status, version and size checks to each response. Project then keeps a fixed set of
 * fields and drops any text containing the API token. Parse re-checks a stored projection by
 * rebuilding each field and comparing it.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static
class NetBoxInventory
{
  /// <summary>
  /// Each response's API-Version header must equal this value exactly, and Project and Parse also
  /// stamp and require it.
  /// </summary>
  public const string ApiVersion = "4.4";
  public static
  bool ValidConfiguration(IntegrationTool t)
  {
    // All three registry ids must be non-null and positive, no backup id may be set, and the token
    // must be exactly 40 hex characters.
    return t.RegistryDeviceId is > 0 and int && t.RegistryInterfaceId is > 0 and int && t.RegistryTenantId is > 0 and int
       && t.BackupId is null && t.Password is { } token && Regex.IsMatch(token, "^[a-fA-F0-9]{40}$")
       && DuplicatiInventory.ValidLocalApiConfiguration(t);
  }
  /// <summary>
  /// Accepts 12 bare hex digits, or six pairs split only by colons or only by dashes, and returns
  /// the uppercase colon form. For example, "00-1a-2b-3c-4d-5e" becomes "00:1A:2B:3C:4D:5E". It
  /// returns null for all-zero addresses and for multicast ones, so "01:00:5E:00:00:01" fails
  /// because 0x01 &amp; 1 is 1.
  /// </summary>
  public static
  string? Mac(string? value)
  {
    if(value is null)
      return null;
    if(!Regex.IsMatch(value, "^(?:[a-fA-F0-9]{12}|(?:[a-fA-F0-9]{2}:){5}[a-fA-F0-9]{2}|(?:[a-fA-F0-9]{2}-){5}[a-fA-F0-9]{2})$"))
      return null;
    string digits = value.Replace(":", "").Replace("-", "");
    if(!Regex.IsMatch(digits, "^[0-9a-fA-F]{12}$") || digits.All(static c => c == '0')
       || (Convert.ToByte(digits[..2], 16) & 1) != 0)
      return null;
    return string.Join(":", Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2).ToUpperInvariant()));
  }
  /// <summary>
  /// PhysicalAddress.ToString yields bare hex digits, which Mac accepts. Adapters with no address
  /// yield an empty string, which Mac rejects.
  /// </summary>
  private static
  string[] LocalPhysicalAddresses()
    => NetworkInterface.GetAllNetworkInterfaces()
      .Where(static nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
      .Select(static nic => nic.GetPhysicalAddress().ToString())
      .ToArray();
  /// <summary>
  /// Returns serialized projection bytes on success. On failure it returns a short code instead of
  /// throwing, except when the caller's own token is cancelled.
  /// </summary>
  public static async
  Task<ToolReadResult> Read(IntegrationTool tool, CancellationToken ct, HttpMessageHandler? testHandler = null,
    IEnumerable<string>? testMacs = null)
  {
    if(!tool.Valid())
      return new(null, null, "CONFIG_INVALID");
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // This one eight-second budget covers the connection and both fetches together.
    deadline.CancelAfter(TimeSpan.FromSeconds(8));
    // The client owns the handler and has an infinite timeout, so only the deadline token limits
    // each call. Redirects, proxies and cookies are off, and TLS is restricted to 1.2 or 1.3.
    using var client = new HttpClient(testHandler ?? new SocketsHttpHandler
    {
      AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
      ConnectTimeout = TimeSpan.FromSeconds(2), MaxConnectionsPerServer = 1,
      SslOptions = new() { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        RemoteCertificateValidationCallback = (_, cert, _, errors) =>
        {
          if(cert is null)
            return false;
          // The certificate is judged by CertificateMatches against the configured SHA-256 value
          // at the current UTC time.
          using var certificate = new X509Certificate2(cert);
          return DuplicatiInventory.CertificateMatches(certificate, errors, tool.CertificateSha256, DateTimeOffset.UtcNow);
        } }
    }, true) { Timeout = Timeout.InfiniteTimeSpan };
    async Task<JsonNode> Fetch(string resource, int id)
    {
      // The URL is built by plain concatenation, so ApiBase must end with a slash.
      using var request = new HttpRequestMessage(HttpMethod.Get, $"{tool.ApiBase}api/dcim/{resource}/{id}/");
      request.Headers.Authorization = new AuthenticationHeaderValue("Token", tool.Password);
      request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
      if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        throw new InvalidDataException("PERMISSION_REQUIRED");
      if(!response.IsSuccessStatusCode)
        throw new InvalidDataException("RESPONSE_INVALID");
      // The header must be present with exactly one value, so a duplicate header fails even when
      // it carries the right version.
      if(!response.Headers.TryGetValues("API-Version", out var api) || !api.SequenceEqual([ApiVersion]))
        throw new InvalidDataException("PROVIDER_UNAVAILABLE");
      // 128 << 10 is 131072 bytes. A declared length over that limit is rejected before any body
      // is read.
      if(response.Content.Headers.ContentLength is > (128 << 10))
        throw new InvalidDataException("RESPONSE_LIMIT");
      await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
      using var output = new MemoryStream();
      var buffer = new byte[4096];
      try
      {
        while(true)
        {
          int count = await stream.ReadAsync(buffer, deadline.Token);
          if(count == 0)
            break;
          // The limit is enforced again while streaming, because Content-Length may be absent or
          // may not match the actual body.
          if(output.Length + count > 128 << 10)
            throw new InvalidDataException("RESPONSE_LIMIT");
          output.Write(buffer, 0, count);
        }
        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // parsed.
        var parsed = JsonNode.Parse(output.GetBuffer().AsSpan(0, (int)output.Length), null, new() { MaxDepth = 24 });
        return parsed ?? throw new InvalidDataException("RESPONSE_INVALID");
      }
      finally
      { CryptographicOperations.ZeroMemory(buffer); CryptographicOperations.ZeroMemory(output.GetBuffer()); }
    }
    try
    {
      // Taking 33 distinct normalized addresses is enough to detect more than 32 without
      // enumerating them all.
      string[] localMacs = (testMacs ?? LocalPhysicalAddresses()).Select(Mac).OfType<string>().Distinct(StringComparer.Ordinal).Take(33).ToArray();
      if(localMacs.Length is > 32 or 0)
        return new(null, null, "NETWORK_UNAVAILABLE");
      var device = await Fetch("devices", tool.RegistryDeviceId!.Value);
      // The device is verified before the interface request, so a mismatched device costs no
      // second request.
      VerifyDevice(device, tool);
      var adapter = await Fetch("interfaces", tool.RegistryInterfaceId!.Value);
      return new(0, JsonSerializer.SerializeToUtf8Bytes(Project(device, adapter, tool, localMacs, DateTimeOffset.UtcNow)), null);
    }
    catch(OperationCanceledException)
    { ct.ThrowIfCancellationRequested(); return new(null, null, "TIMEOUT"); }
    catch(InvalidDataException e) when(e.Message is "PERMISSION_REQUIRED" or "RESPONSE_LIMIT" or "DEVICE_IDENTITY_MISMATCH" or "PROVIDER_UNAVAILABLE")
    { return new(null, null, e.Message); }
    catch(HttpRequestException e)
    { return new(null, null, e.InnerException is AuthenticationException ? "TOOL_IDENTITY_MISMATCH" : "TOOL_FAILED"); }
    catch
    { return new(null, null, "RESPONSE_INVALID"); }
  }
  private static
  void VerifyDevice(JsonNode device, IntegrationTool tool)
  {
    // A record without a tenant makes the nested lookup null, which cannot equal the configured
    // tenant id.
    if(device is not JsonObject || IntegrationProjection.Count(device["id"]) != tool.RegistryDeviceId
       || IntegrationProjection.Count(device["tenant"]?["id"]) != tool.RegistryTenantId)
      throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
  }
  public static
  JsonObject Project(JsonNode device, JsonNode adapter, IntegrationTool tool, IEnumerable<string> localMacs, DateTimeOffset now)
  {
    // The device is checked again here so that direct callers of Project get the same identity
    // check as Read.
    VerifyDevice(device, tool);
    if(adapter is not JsonObject || IntegrationProjection.Count(adapter["id"]) != tool.RegistryInterfaceId
       || IntegrationProjection.Count(adapter["device"]?["id"]) != tool.RegistryDeviceId)
      throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
    var matchedMac = Mac(IntegrationProjection.Text(adapter["primary_mac_address"]?["mac_address"], 32));
    var adapterMac = IntegrationProjection.Text(adapter["mac_address"], 32);
    // If the interface also reports a plain mac_address, it must normalize to the same value as
    // the primary MAC. Local addresses are normalized again, so raw adapter strings can be passed
    // in.
    if(matchedMac is null || (adapterMac is not null && Mac(adapterMac) != matchedMac)
       || !localMacs.Select(Mac).Contains(matchedMac, StringComparer.Ordinal))
      throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
    // A missing or unusable timestamp does not fail the projection but marks its status PARTIAL.
    DateTimeOffset? updated = IntegrationProjection.Time(device["last_updated"], now);
    return new()
    {
      ["kind"] = "ASSET_REGISTRY",
      ["deviceId"] = tool.RegistryDeviceId,
      ["interfaceId"] = tool.RegistryInterfaceId,
      ["tenantId"] = tool.RegistryTenantId,
      ["matchedMac"] = matchedMac,
      ["registryName"] = Safe(device["name"]),
      ["serial"] = Safe(device["serial"]),
      ["model"] = Safe(device["device_type"]?["model"]),
      ["site"] = Safe(device["site"]?["name"]),
      ["location"] = Safe(device["location"]?["name"]),
      ["registeredIp4"] = Prefix(device["primary_ip4"]?["address"], 4),
      ["registeredIp6"] = Prefix(device["primary_ip6"]?["address"], 6),
      ["registryUpdatedAt"] = updated?.ToString("O"),
      ["source"] = "netbox_local_api",
      ["apiVersion"] = ApiVersion,
      ["scope"] = "LOCAL_CONFIGURED_DEVICE",
      ["status"] = updated is null ? "PARTIAL" : "SUCCESS"
    };
    string? Safe(JsonNode? node)
    {
      string? value = IntegrationProjection.Text(node, 200);
      // Any text that contains the API token, compared case-insensitively, is replaced by null.
      return value?.Contains(tool.Password, StringComparison.OrdinalIgnoreCase) is true ? null : value;
    }
  }
  private static
  string? Prefix(JsonNode? node, int family)
  {
    // The regex only gates the input's shape. IPAddress parsing, the address-family match and the
    // prefix range (0–32 or 0–128) decide whether it is accepted.
    if(IntegrationProjection.Text(node, 80) is not { } text || !Regex.IsMatch(text, "^[a-fA-F0-9:.]+/[0-9]{1,3}$"))
      return null;
    string[] parts = text.Split('/');
    if(!IPAddress.TryParse(parts[0], out IPAddress? address)
       || address.AddressFamily != (family == 4 ? System.Net.Sockets.AddressFamily.InterNetwork : System.Net.Sockets.AddressFamily.InterNetworkV6)
       || !int.TryParse(parts[1], out int prefix) || prefix < 0 || prefix > (family == 4 ? 32 : 128))
      return null;
    // The address is re-emitted in the form IPAddress produces, so "2001:DB8::1/64" becomes
    // "2001:db8::1/64".
    return $"{address}/{prefix}";
  }
  public static
  JsonObject Parse(JsonNode document, IntegrationTool tool, DateTimeOffset now)
  {
    string[] keys = ["kind", "deviceId", "interfaceId", "tenantId", "matchedMac", "registryName", "serial", "model", "site",
      "location", "registeredIp4", "registeredIp6", "registryUpdatedAt", "source", "apiVersion", "scope", "status"];
    // The object must contain exactly the 17 projected keys with the fixed constants and
    // configured ids. matchedMac must be present and already in the canonical form that Mac
    // produces.
    if(document is not JsonObject root || root.Count != keys.Length || root.Any(p => !keys.Contains(p.Key))
       || root["kind"]?.GetValue<string>() != "ASSET_REGISTRY" || root["source"]?.GetValue<string>() != "netbox_local_api"
       || root["scope"]?.GetValue<string>() != "LOCAL_CONFIGURED_DEVICE" || root["apiVersion"]?.GetValue<string>() != ApiVersion
       || IntegrationProjection.Count(root["deviceId"]) != tool.RegistryDeviceId
       || IntegrationProjection.Count(root["interfaceId"]) != tool.RegistryInterfaceId
       || IntegrationProjection.Count(root["tenantId"]) != tool.RegistryTenantId
       || Mac(IntegrationProjection.Text(root["matchedMac"], 32)) != root["matchedMac"]?.GetValue<string>()
       || root["matchedMac"] is null)
      throw new InvalidDataException("RESPONSE_INVALID");
    foreach(string key in new[] { "registryName", "serial", "model", "site", "location" })
      if(root[key] is not null && (IntegrationProjection.Text(root[key], 200) != root[key]!.GetValue<string>()
        || root[key]!.GetValue<string>().Contains(tool.Password, StringComparison.OrdinalIgnoreCase)))
        throw new InvalidDataException("RESPONSE_INVALID");
    foreach((string key, int family) in new[] { ("registeredIp4", 4), ("registeredIp6", 6) })
      if(root[key] is not null && Prefix(root[key], family) != root[key]!.GetValue<string>())
        throw new InvalidDataException("RESPONSE_INVALID");
    DateTimeOffset? updated = IntegrationProjection.Time(root["registryUpdatedAt"], now);
    // A stored timestamp that no longer reads as a time fails, and status must agree with whether
    // a time was read.
    if(root["registryUpdatedAt"] is not null && updated is null || root["status"]?.GetValue<string>() != (updated is null ? "PARTIAL" : "SUCCESS"))
      throw new InvalidDataException("RESPONSE_INVALID");
    // A deep copy is returned, so changes by the caller do not touch the input document.
    return (JsonObject)root.DeepClone();
  }
}
