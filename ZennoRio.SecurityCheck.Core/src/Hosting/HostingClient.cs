/*
 * Queries a hosting control panel or a WordPress site over HTTP with one set of credentials and
 * turns the JSON replies into observations. TestAccessAsync and CollectAsync share one semaphore,
 * so only one of them runs at a time. CollectAsync refuses to run until a TestAccessAsync call has
 * found that the identity reply matches the credential's domain. Both go through Read, which
 * builds the path with PathFor, adds the provider's authorization header, and reduces the reply to
 * a status and data node or throws a HostingFault carrying an AccessStatus. After collection,
 * observations whose value contains the secret are blanked before being returned.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Core.Hosting;

public sealed class HostingClient : IDisposable
{
    readonly HttpClient http;
    readonly HostingCredentials credentials;
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Awaited only after collection; a false result turns the whole collection into a
    /// cancellation.
    /// </summary>
    readonly Func<CancellationToken, Task<bool>> grant;
    readonly Uri endpoint;
    /// <summary>
    /// Counts 401 replies across all reads; once it reaches 3, Read throws INVALID_CREDENTIAL
    /// without sending anything.
    /// </summary>
    int requests;
    /// <summary>
    /// Set only when an identity read completes, so a later test that faults leaves the earlier
    /// value in place.
    /// </summary>
    bool confirmed;
    /// <summary>
    /// Counts TestAccessAsync calls, including ones that fail, so the fourth and later calls return
    /// INVALID_CREDENTIAL without a request.
    /// </summary>
    int accessAttempts;

    public string ProviderName => credentials.Provider.ToString();
    /// <summary>
    /// The handler sends no cookies, follows no redirects and bypasses proxies, with a 5 second
    /// connect limit and one connection per server; the internal constructor lets a test handler
    /// and endpoint replace these.
    /// </summary>
    public HostingClient(HostingCredentials credentials, Func<CancellationToken, Task<bool>> currentGrant) : this(credentials, currentGrant, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(5), MaxConnectionsPerServer = 1 }, null) { }
    internal HostingClient(HostingCredentials credentials, Func<CancellationToken, Task<bool>> currentGrant, HttpMessageHandler handler, Uri? fixtureEndpoint)
    {
        this.credentials = credentials;
        grant = currentGrant;
        endpoint = fixtureEndpoint ?? credentials.Endpoint;
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }
    /// <summary>
    /// Each supported provider and operation pair maps to a path relative to the endpoint, with
    /// domain and username escaped. Any other pair throws UNSUPPORTED_SERVER, which CollectAsync
    /// uses to skip operations a provider lacks.
    /// </summary>
    internal static string PathFor(HostingProvider provider, HostingOperation operation, string domain, string username = "") => provider switch
    {
        HostingProvider.CPANEL when operation == HostingOperation.AutoSslExcluded => "execute/SSL/get_autossl_excluded_domains",
        HostingProvider.CPANEL when operation == HostingOperation.Identity => "execute/DomainInfo/list_domains",
        HostingProvider.CPANEL when operation == HostingOperation.Php => "execute/LangPHP/php_get_vhost_versions?vhost=" + Uri.EscapeDataString(domain),
        HostingProvider.CPANEL when operation == HostingOperation.Usage => "execute/ResourceUsage/get_usages",
        HostingProvider.CPANEL when operation == HostingOperation.Ftp => "execute/Ftp/list_ftp",
        HostingProvider.CPANEL when operation == HostingOperation.Email => "execute/Email/list_pops?domain=" + Uri.EscapeDataString(domain),
        HostingProvider.CPANEL when operation == HostingOperation.Cron => "json-api/cpanel?cpanel_jsonapi_user=" + Uri.EscapeDataString(username) + "&cpanel_jsonapi_apiversion=2&cpanel_jsonapi_module=Cron&cpanel_jsonapi_func=listcron",
        HostingProvider.CPANEL when operation == HostingOperation.Databases => "execute/Mysql/list_databases",
        HostingProvider.WHM when operation == HostingOperation.Identity => "json-api/listaccts?api.version=1&searchtype=domain&searchmethod=exact&search=" + Uri.EscapeDataString(domain),
        HostingProvider.WHM when operation == HostingOperation.Config => "json-api/version?api.version=1",
        HostingProvider.WHM when operation == HostingOperation.Php => "json-api/php_get_installed_versions?api.version=1",
        HostingProvider.DIRECTADMIN when operation == HostingOperation.Identity => "CMD_API_SHOW_DOMAINS?json=yes",
        HostingProvider.DIRECTADMIN when operation == HostingOperation.Usage => "CMD_API_SHOW_USER_USAGE?json=yes&user=" + Uri.EscapeDataString(username),
        HostingProvider.DIRECTADMIN when operation == HostingOperation.Config => "CMD_API_SHOW_USER_CONFIG?json=yes&user=" + Uri.EscapeDataString(username),
        HostingProvider.WORDPRESS when operation == HostingOperation.Identity => "wp-json/wp/v2/users/me?context=edit&_fields=id",
        HostingProvider.WORDPRESS when operation == HostingOperation.Plugins => "wp-json/wp/v2/plugins?context=edit&_fields=plugin,name,version,status",
        HostingProvider.WORDPRESS when operation == HostingOperation.Theme => "wp-json/wp/v2/themes?status=active&_fields=stylesheet,name,version,status",
        HostingProvider.WORDPRESS when operation == HostingOperation.Admins => "wp-json/wp/v2/users?context=edit&roles=administrator&per_page=1&_fields=id",
        _ => throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER)
    };
    public async Task<AccessStatus> TestAccessAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The counter is raised before the read, so attempts that fault still use up one of
            // the three tries.
            if (++accessAttempts > 3) return AccessStatus.INVALID_CREDENTIAL;
            var result = await Read(HostingOperation.Identity, ct);
            confirmed = HostingMapper.Identity(credentials.Provider, result.Data, credentials.Domain);
            return confirmed ? AccessStatus.ACCESS_CONFIRMED : AccessStatus.INSUFFICIENT_PERMISSIONS;
        }
        catch (HostingFault fault) { return fault.Status; }
        catch (InvalidOperationException) { return AccessStatus.UNSUPPORTED_SERVER; }
        finally { gate.Release(); }
    }
    internal async Task<VendorResponse> Read(HostingOperation operation, CancellationToken ct)
    {
        // A precondition shared by every read: three rejected credentials block all further
        // traffic for this client.
        if (requests >= 3) throw new HostingFault(AccessStatus.INVALID_CREDENTIAL);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, PathFor(credentials.Provider, operation, credentials.Domain, credentials.Username)));
        request.Headers.Accept.ParseAdd("application/json");
        // WHM always gets "WHM user:secret". Other non-WordPress API tokens get "cpanel
        // user:secret". Passwords and all WordPress credentials use Basic auth.
        if (credentials.Provider == HostingProvider.WHM)
            request.Headers.TryAddWithoutValidation("Authorization", "WHM " + credentials.Username + ":" + credentials.Secret.Reveal());
        else if (credentials.Kind == CredentialKind.API_TOKEN && credentials.Provider != HostingProvider.WORDPRESS)
            request.Headers.TryAddWithoutValidation("Authorization", "cpanel " + credentials.Username + ":" + credentials.Secret.Reveal());
        else request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Username + ":" + credentials.Secret.Reveal())));
        using var response = await http.SendAsync(request, ct);
        // Only 401 advances the rejection counter; 403 and other failures do not.
        if (response.StatusCode is HttpStatusCode.Unauthorized) { Interlocked.Increment(ref requests); throw new HostingFault(AccessStatus.INVALID_CREDENTIAL); }
        if (response.StatusCode is HttpStatusCode.Forbidden) throw new HostingFault(AccessStatus.INSUFFICIENT_PERMISSIONS);
        // MediaType excludes parameters, so "application/json; charset=utf-8" passes, but any
        // other type or a non-200 status is treated as an unsupported server.
        if (response.StatusCode is not HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType != "application/json") throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        // A declared body over 1 MiB is rejected before reading; bodies without a declared length
        // are checked during the copy.
        if (response.Content.Headers.ContentLength is long length && length > 1024 * 1024) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This 10 second budget covers only the body read and is separate from the HttpClient
        // timeout.
        budget.CancelAfter(TimeSpan.FromSeconds(10));
        using var raw = await response.Content.ReadAsStreamAsync(budget.Token);
        // The body is copied in 16 KiB chunks and rejected once the total would exceed 1,048,576
        // bytes; for example, 64 full chunks fit exactly and one more byte faults.
        byte[] bytes; await using (var copy = new MemoryStream())
        { var chunk = new byte[16 * 1024]; int read; while ((read = await raw.ReadAsync(chunk, budget.Token)) > 0) { if (copy.Length + read > 1024 * 1024) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER); await copy.WriteAsync(chunk.AsMemory(0, read), budget.Token); } bytes = copy.ToArray(); }
        JsonNode? root; try { root = JsonNode.Parse(bytes); } catch (JsonException) { throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER); }
        // A top-level array or primitive is rejected; only an object can carry the result and data
        // fields.
        var object_ = root as JsonObject ?? throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        static VendorResponse Inspect(JsonObject value)
        {
            // An "errors" member faults unless it is an empty array, so a non-empty list or a
            // string both count as errors.
            if (value["errors"] is JsonNode errors && errors.DeepClone() is not JsonArray { Count: 0 }) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
            // A result of 1 or true becomes "1", any other present result becomes "0", and a
            // missing result gives "" so the caller can look one level deeper.
            string status = value["result"] is { } result ? result is JsonValue flag && ((flag.TryGetValue<int>(out var number) && number == 1) || (flag.TryGetValue<bool>(out var yes) && yes)) ? "1" : "0" : "";
            return new VendorResponse(status, value["data"]);
        }
        var direct = Inspect(object_);
        VendorResponse outcome;
        // A top-level result decides directly; otherwise the object under "data" must carry its
        // own result. For example, {"data":{"result":1,"data":[…]}} yields the inner array.
        if (!string.IsNullOrEmpty(direct.Status))
        {
            if (direct.Status is not "1") throw new HostingFault(AccessStatus.INSUFFICIENT_PERMISSIONS);
            outcome = new VendorResponse("1", Data: direct.Data);
        }
        else
        {
            var wrapped = Inspect(object_["data"] as JsonObject ?? throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER));
            if (wrapped.Status is not "1") throw new HostingFault(AccessStatus.INSUFFICIENT_PERMISSIONS);
            outcome = new VendorResponse("1", Data: wrapped.Data);
        }
        return outcome;
    }
    public async Task<JsonArray> CollectAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct); try
        {
            if (!confirmed) throw new HostingFault(AccessStatus.INVALID_CREDENTIAL);
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 60 second deadline is linked to the caller's token so either one stops the loop.
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            var mapper = new HostingMapper(credentials.Provider, credentials.Domain);
            // Operations are visited in enum declaration order, one request at a time.
            foreach (HostingOperation operation in Enum.GetValues<HostingOperation>())
            {
                // Probing PathFor first skips operations this provider has no path for without
                // spending a request.
                try { _ = PathFor(credentials.Provider, operation, credentials.Domain, credentials.Username); }
                catch (HostingFault) { continue; }
                try
                {
                    var result = await Read(operation, deadline.Token);
                    // An identity mismatch faults, and the filter below lets identity faults
                    // escape and end collection. Faults in other operations only skip that
                    // operation. When the 60 second deadline expires, the loop stops and keeps
                    // what was gathered.
                    if (operation == HostingOperation.Identity && !HostingMapper.Identity(credentials.Provider, result.Data, credentials.Domain)) throw new HostingFault(AccessStatus.INSUFFICIENT_PERMISSIONS);
                    mapper.Accept(operation, result);
                }
                catch (HostingFault) when (operation != HostingOperation.Identity) { continue; }
                catch (InvalidOperationException) { continue; }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            }
            // A caller cancellation that ended the loop surfaces here instead of returning partial
            // results.
            ct.ThrowIfCancellationRequested();
            if (!await grant(ct)) throw new OperationCanceledException(ct);
            var observations = mapper.Observations();
            string secret = credentials.Secret.Reveal();
            // Both search strings are JSON-encoded so they match the escaped form in which
            // ToJsonString writes values; the Basic form catches headers echoed back by the
            // server.
            string revealed = JsonEncodedText.Encode(secret).Value;
            string credentialBasic = JsonEncodedText.Encode(Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Username + ":" + secret))).Value;
            foreach (var observation in observations.OfType<JsonObject>())
            {
                string? text = observation["value"]?.ToJsonString();
                // A value that leaks the secret is dropped, and the observation is marked UNKNOWN
                // with zero confidence instead of being removed.
                if (text is not null && (text.Contains(revealed, StringComparison.Ordinal) || text.Contains(credentialBasic, StringComparison.Ordinal))) { observation["value"] = null; observation["assessmentStatus"] = "UNKNOWN"; observation["confidence"] = 0; }
            }
            return observations;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The client owns the credentials and disposes them along with the HTTP client and the
    /// semaphore.
    /// </summary>
    public void Dispose() { http.Dispose(); credentials.Dispose(); gate.Dispose(); }
}
