using System.Text.Json;
using ZennoRio.SecurityCheck.Core.Hosting;

namespace ZennoRio.Tests.Core;

public class HostingRulesTests
{
    [Theory]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "http://example.com/", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://user:pass@example.com/", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/cpanel", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/?a=1", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/#top", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://127.0.0.1/", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com:2087/", "user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/", "bad user", "example.com")]
    [InlineData(HostingProvider.CPANEL, CredentialKind.API_TOKEN, "https://example.com/", "user", "localhost")]
    [InlineData(HostingProvider.WORDPRESS, CredentialKind.APPLICATION_PASSWORD, "https://blog.example.com/", "user", "example.com")]
    [InlineData(HostingProvider.WHM, CredentialKind.PASSWORD, "https://example.com:2087/", "user", "example.com")]
    public void CredentialsRejectUnsupportedServers(HostingProvider provider, CredentialKind kind, string endpoint, string username, string domain)
    {
        var fault = Assert.Throws<HostingFault>(() => new HostingCredentials(provider, kind, endpoint, username, domain, new SecretBuffer("secret")));
        Assert.Equal(AccessStatus.UNSUPPORTED_SERVER, fault.Status);
    }

    [Fact]
    public void SecretBufferRules()
    {
        foreach (var value in new[] { "", new string('x', 513), "a\rb", "a\nb", "a\0b" })
            Assert.Equal(AccessStatus.INVALID_CREDENTIAL, Assert.Throws<HostingFault>(() => new SecretBuffer(value)).Status);
        using var secret = new SecretBuffer("hunter2");
        Assert.DoesNotContain("hunter2", secret.ToString());
        Assert.Throws<NotSupportedException>(() => JsonSerializer.Serialize(secret));
    }

    [Fact]
    public void PhpEndOfLife()
    {
        var day = new DateOnly(2026, 10, 1);
        Assert.True(PhpLifecycle.Eol("ea-php74", day));
        Assert.False(PhpLifecycle.Eol("8.3", day));
        Assert.False(PhpLifecycle.Eol("8.2.10", day));
        Assert.Null(PhpLifecycle.Eol("ea-php74", new DateOnly(2026, 9, 13)));
        Assert.Null(PhpLifecycle.Eol("ea-php74", new DateOnly(2026, 12, 15)));
        Assert.Null(PhpLifecycle.Eol("6.0", day));
        Assert.Null(PhpLifecycle.Eol("alt-php74", day));
    }
}
