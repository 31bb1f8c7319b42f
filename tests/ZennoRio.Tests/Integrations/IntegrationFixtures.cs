using System.Net;
using System.Text;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

/// <summary>Tools as the dialogs save them, a runner built in the test, and an HTTP test handler.</summary>
internal static class Fixtures
{
    // The peers .ci/run starts on 127.0.0.1; the tools keep a private address that only validators read.
    public const int SnmpPort = 16161, NutPort = 13493;
    /// <summary>
    /// Pin is the certificate SHA-256 shared by all the HTTPS API tools.
    /// </summary>
    public const string Community = "zr-community", Pin = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    public static readonly string Host = "zr-host";

    /// <summary>
    /// The hash has the length of a SHA-256 hex digest.
    /// </summary>
    public static IntegrationTool Restic => new() { Id = "restic", Provider = "RESTIC", Executable = @"C:\Tools\restic.exe", Sha256 = new string('a', 64), Repository = @"D:\repo", Password = "secret" };
    /// <summary>
    /// Uses the bundled executable hash so the tool matches the bundle. The id includes the disk
    /// number.
    /// </summary>
    public static IntegrationTool Smartctl(int disk) => new() { Id = "builtin-smartctl-" + disk, Provider = "SMARTCTL", Executable = @"C:\Tools\Smartctl\smartctl.exe", Sha256 = BundledSmartctl.ExecutableHash, DiskNumber = disk };
    /// <summary>
    /// Only the field the provider needs is set: a UPS name for NUT, port 443 for TCP availability,
    /// and the community as password for SNMP.
    /// </summary>
    public static IntegrationTool Network(string provider, string id = "net") => new()
    {
        Id = id, Provider = provider, NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0",
        UpsName = provider == "NUT" ? "zrups" : null, ServicePort = provider == "TCP_AVAILABILITY" ? 443 : null, Password = provider == "SNMP" ? Community : null
    };
    public static IntegrationTool SnmpV3(string user, string auth, string privacy, bool sha1) => new()
    {
        Id = "snmp3", Provider = "SNMP", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0",
        SnmpVersion = "V3_AUTH_PRIV", SnmpAuthentication = sha1 ? "SHA1" : "SHA256", SnmpUser = user, Password = auth, SnmpPrivacyPassword = privacy
    };
    /// <summary>
    /// NETBOX and ACRONIS_TASKS never get a backup id.
    /// </summary>
    public static IntegrationTool Api(string provider, string? backupId = "1") => new()
    {
        Id = provider.ToLowerInvariant(), Provider = provider, ApiBase = "https://127.0.0.1:8443/", CertificateSha256 = Pin, Password = "reader-token",
        BackupId = provider is "NETBOX" or "ACRONIS_TASKS" ? null : backupId
    };
    public static IntegrationTool NetBox => new()
    {
        Id = "netbox", Provider = "NETBOX", ApiBase = "https://127.0.0.1:8443/", CertificateSha256 = Pin, Password = new string('b', 40),
        RegistryDeviceId = 7, RegistryInterfaceId = 8, RegistryTenantId = 3
    };
    public static IntegrationTool Acronis => new()
    {
        Id = "acronis", Provider = "ACRONIS_TASKS", ApiBase = "https://127.0.0.1:8443/", CertificateSha256 = Pin, Password = "reader-token",
        ActivityTenantId = "1001", ActivityTenantUuid = "6f1d5a34-0c1b-4d2e-9a3f-2b7c8d9e0f11", ActivityResourceId = "res-1",
        ActivityPolicyId = "pol-1", ActivityType = "backup"
    };

    /// <summary>
    /// A round-trip timestamp the given number of minutes in the past.
    /// </summary>
    public static string Ago(double minutes) => DateTimeOffset.UtcNow.AddMinutes(-minutes).ToString("O");
}

internal sealed class Runner(Func<IntegrationTool, string, CancellationToken, Task<ToolReadResult>> read) : IReadOnlyIntegrationToolRunner
{
    /// <summary>
    /// Lets a test check whether, and how often, the runner was invoked.
    /// </summary>
    public int Calls;
    public Task<ToolReadResult> Read(IntegrationTool tool, string hostname, CancellationToken ct) { Calls++; return read(tool, hostname, ct); }
    /// <summary>
    /// A null json gives null output bytes, so the tool appears to have written nothing.
    /// </summary>
    public static Runner Returns(int? exit, string? json, string? error = null) => new((_, _, _) => Task.FromResult(new ToolReadResult(exit, json is null ? null : Encoding.UTF8.GetBytes(json), error)));
}

internal sealed class Handler(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer, bool netBoxVersion = true) : HttpMessageHandler
{
    public readonly List<string> Requests = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Records the path and query of each request, in order.
        Requests.Add(request.RequestUri!.PathAndQuery);
        var (status, body) = answer(request);
        var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // Every response carries the API-Version header unless netBoxVersion is false.
        if (netBoxVersion) response.Headers.Add("API-Version", "4.4");
        return Task.FromResult(response);
    }
}
