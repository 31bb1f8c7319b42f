/*
 * Validates and holds the login details for one hosting panel or WordPress site. The constructor
 * throws HostingFault with UNSUPPORTED_SERVER on any mismatch. A built instance therefore has an
 * HTTPS DNS endpoint at the bare root, an allowed port, well-formed names, and a credential kind
 * its provider accepts. Disposing it wipes the SecretBuffer it holds, and ToString shows none of
 * its fields.
 */
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Core.Hosting;

public enum HostingProvider { CPANEL, WHM, DIRECTADMIN, WORDPRESS }
public enum CredentialKind { API_TOKEN, PASSWORD, LOGIN_KEY, APPLICATION_PASSWORD }
public enum AccessStatus { ACCESS_CONFIRMED, INVALID_CREDENTIAL, INSUFFICIENT_PERMISSIONS, TLS_NOT_TRUSTED, UNSUPPORTED_SERVER, TIMEOUT }

public sealed class HostingCredentials : IDisposable
{
    internal readonly HostingProvider Provider;
    internal readonly CredentialKind Kind;
    internal readonly Uri Endpoint;
    internal readonly string Username;
    internal readonly string Domain;
    internal readonly SecretBuffer Secret;
    public HostingCredentials(HostingProvider provider, CredentialKind kind, string endpoint, string username, string approvedDomain, SecretBuffer secret)
    {
        Provider = provider; Kind = kind; Secret = secret;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not "https" || uri.UserInfo.Length > 0 || uri.AbsolutePath is not "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.HostNameType is not UriHostNameType.Dns) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        // Sets the port each provider may use besides 443. For example, a WHM endpoint on 2087 or
        // 443 passes, one on 2083 fails, and WordPress allows only 443.
        int expected = provider is HostingProvider.CPANEL ? 2083 : provider is HostingProvider.WHM ? 2087 : provider is HostingProvider.DIRECTADMIN ? 2222 : 443;
        if (uri.Port is not 443 && uri.Port != expected) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        // Usernames must be 1 to 80 characters. The domain needs at least one dot and at most 253
        // characters in all.
        if (!Regex.IsMatch(username, "^[a-zA-Z0-9_.@-]{1,80}$") || !Regex.IsMatch(approvedDomain, @"^(?=.{1,253}$)[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)+$")) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        Domain = approvedDomain.ToLowerInvariant().TrimEnd('.'); Username = username; Endpoint = uri;
        if (provider is HostingProvider.WORDPRESS && Canonical(uri.IdnHost) != Canonical(Domain)) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
        // CPANEL takes tokens or passwords, WHM only tokens, DIRECTADMIN passwords or login keys,
        // and WORDPRESS only application passwords.
        bool compatible = provider switch
        {
            HostingProvider.CPANEL => kind is CredentialKind.API_TOKEN or CredentialKind.PASSWORD,
            HostingProvider.WHM => kind is CredentialKind.API_TOKEN,
            HostingProvider.DIRECTADMIN => kind is CredentialKind.PASSWORD or CredentialKind.LOGIN_KEY,
            _ => kind is CredentialKind.APPLICATION_PASSWORD
        };
        if (!compatible) throw new HostingFault(AccessStatus.UNSUPPORTED_SERVER);
    }
    static internal string Canonical(string domain) => domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? domain[4..].ToLowerInvariant() : domain.ToLowerInvariant();
    public override string ToString() => "[HOSTING CREDENTIALS REDACTED]";
    public void Dispose() => Secret.Dispose();
}

internal enum HostingOperation
{
    Identity, Php, Usage, Ftp, Email, Cron, Databases, Config, Plugins, Theme, Admins, AutoSslExcluded
}
