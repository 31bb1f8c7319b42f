/*
 * Tests that drive HostingClient against PanelHandler fakes. They cover cPanel token access and
 * collection, WordPress application-password authentication with redaction of data that contains
 * the secret, and how HTTP replies map to access statuses. Each client is built with user "user"
 * and domain example.com, and its callback always grants.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Core.Hosting;

namespace ZennoRio.Tests.Core;

public class HostingClientTests
{
    /// <summary>
    /// Callback passed to every client that always answers true, so tests never wait on it.
    /// </summary>
    static Task<bool> Granted(CancellationToken _) => Task.FromResult(true);
    /// <summary>
    /// Defaults to a cPanel API token at example.com:2083 with secret "token"; the domain
    /// example.com must match the panel's main_domain for access to be confirmed.
    /// </summary>
    static HostingClient Client(PanelHandler handler, HostingProvider provider = HostingProvider.CPANEL, CredentialKind kind = CredentialKind.API_TOKEN, string endpoint = "https://example.com:2083/", string secret = "token") =>
        new(new HostingCredentials(provider, kind, endpoint, "user", "example.com", new SecretBuffer(secret)), Granted, handler, null);
    /// <summary>
    /// Single throws when a key is missing or repeated, so it also asserts that each key appears
    /// exactly once.
    /// </summary>
    static JsonObject Observation(JsonArray observations, string key) => observations.OfType<JsonObject>().Single(o => o["key"]!.GetValue<string>() == key);

    [Fact]
    public async Task CpanelTokenConfirmsAndCollects()
    {
        var handler = PanelHandler.Cpanel();
        using var client = Client(handler);
        Assert.Equal(AccessStatus.ACCESS_CONFIRMED, await client.TestAccessAsync());
        var observations = await client.CollectAsync();
        // The first request carries the cPanel token form "cpanel user:token".
        Assert.Equal("cpanel user:token", handler.Authorizations[0]);
        Assert.All(observations, o => Assert.Equal(("HOSTING", "HOSTING_AUTHENTICATED"), (o!["module"]!.GetValue<string>(), o["source"]!.GetValue<string>())));
        foreach (var key in new[] { "hosting.context", "hosting.panel", "hosting.php.versions" })
            Assert.Equal("OBSERVED", Observation(observations, key)["assessmentStatus"]!.GetValue<string>());
        Assert.Equal("ea-php81", Observation(observations, "hosting.php.versions")["value"]![0]!["version"]!.GetValue<string>());
        // The fake lists one database, so the count is 1.
        Assert.Equal(1, Observation(observations, "hosting.database.count")["value"]!.GetValue<int>());
    }

    [Fact]
    public async Task WordPressApplicationPasswordAndSecretRedaction()
    {
        // Local factory for a WordPress site whose plugin list JSON is injected.
        static PanelHandler Site(string plugins) => new(path =>
            path.Contains("users/me") ? PanelHandler.Json("""{"result":true,"data":{"id":7}}""")
            : path.Contains("plugins") ? PanelHandler.Json("""{"result":true,"data":[""" + plugins + "]}")
            : PanelHandler.Json("{}", HttpStatusCode.NotFound));
        // The second plugin slug contains the secret, so the plugin list must be redacted.
        var handler = Site("""{"plugin":"wordfence/wordfence.php","version":"7.11","status":"active"},{"plugin":"hunter2secret/x.php","status":"inactive"}""");
        using var client = Client(handler, HostingProvider.WORDPRESS, CredentialKind.APPLICATION_PASSWORD, "https://www.example.com/", "hunter2secret");
        Assert.Equal(AccessStatus.ACCESS_CONFIRMED, await client.TestAccessAsync());
        // The application password is sent as Basic auth over base64 of "user:hunter2secret".
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:hunter2secret")), handler.Authorizations[0]);
        var observations = await client.CollectAsync();
        // Detection still works from the wordfence entry even though the plugin list itself is
        // withheld.
        Assert.True(Observation(observations, "wordpress.security_plugin")["value"]!.GetValue<bool>());
        var plugins = Observation(observations, "wordpress.plugins");
        // A list that would leak the secret is reported with a null value, UNKNOWN status and
        // confidence 0.
        Assert.Equal((null, "UNKNOWN", "0"), (plugins["value"], plugins["assessmentStatus"]!.GetValue<string>(), plugins["confidence"]!.ToJsonString()));
        // A secret that JSON escapes ('+' becomes \u002B) is found all the same.
        using var escaped = Client(Site("""{"plugin":"hello/hello.php","version":"1+hunter2","status":"active"}"""), HostingProvider.WORDPRESS, CredentialKind.APPLICATION_PASSWORD, "https://www.example.com/", "1+hunter2");
        Assert.Equal(AccessStatus.ACCESS_CONFIRMED, await escaped.TestAccessAsync());
        Assert.Null(Observation(await escaped.CollectAsync(), "wordpress.plugins")["value"]);
    }

    [Fact]
    public async Task AccessFailures()
    {
        // A fresh cPanel client per case, with every path answered by the same reply.
        static Task<AccessStatus> Access(Func<HttpResponseMessage> reply) => Client(new PanelHandler(_ => reply())).TestAccessAsync();
        Assert.Equal(AccessStatus.INVALID_CREDENTIAL, await Access(() => PanelHandler.Json("{}", HttpStatusCode.Unauthorized)));
        Assert.Equal(AccessStatus.INSUFFICIENT_PERMISSIONS, await Access(() => PanelHandler.Json("{}", HttpStatusCode.Forbidden)));
        // Both a zero result and a main_domain other than example.com count as insufficient
        // permissions.
        Assert.Equal(AccessStatus.INSUFFICIENT_PERMISSIONS, await Access(() => PanelHandler.Json("""{"result":0}""")));
        Assert.Equal(AccessStatus.INSUFFICIENT_PERMISSIONS, await Access(() => PanelHandler.Json("""{"result":1,"data":{"main_domain":"other.example"}}""")));
        // An HTML reply counts as an unsupported server.
        Assert.Equal(AccessStatus.UNSUPPORTED_SERVER, await Access(() => PanelHandler.Json("<html></html>", type: "text/html")));
        // Collecting before TestAccessAsync has confirmed access throws a HostingFault with
        // INVALID_CREDENTIAL.
        using var unconfirmed = Client(PanelHandler.Cpanel());
        Assert.Equal(AccessStatus.INVALID_CREDENTIAL, (await Assert.ThrowsAsync<HostingFault>(() => unconfirmed.CollectAsync())).Status);
    }
}
