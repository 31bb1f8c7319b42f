/*
 * Tests for IntegrationConfiguration.Validate and IntegrationTool.Valid. Tools are built from
 * shared fixtures or inline, and some are shallow copies under new ids. Whole sets are checked for
 * size limits, repeated ids and repeated targets. Each provider family has one accepted and one
 * refused tool, and the SNMP v3 credential rules and derived topology row tools are also checked.
 */
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class IntegrationToolTests
{
    static IntegrationTool Tcp(string id, int port) => new() { Id = id, Provider = "TCP_AVAILABILITY", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", ServicePort = port };
    /// <summary>
    /// Copies only the provider, executable, hash, repository and password under a new id; any
    /// other field is left unset.
    /// </summary>
    static IntegrationTool Copy(IntegrationTool t, string id) => new() { Id = id, Provider = t.Provider, Executable = t.Executable, Sha256 = t.Sha256, Repository = t.Repository, Password = t.Password };

    [Fact]
    public void SetLimits()
    {
        // Sixteen Restic copies pass validation; seventeen, on the first refused set, fail.
        IntegrationConfiguration.Validate([.. Enumerable.Range(0, 16).Select(i => Copy(Fixtures.Restic, "r" + i))]);
        // Four TCP checks on distinct ports pass; five fail.
        IntegrationConfiguration.Validate([.. Enumerable.Range(0, 4).Select(i => Tcp("t" + i, 80 + i))]);
        // Each set must fail as a whole with CONFIG_INVALID: too many tools, two ids aimed at the
        // same address and port, a repeated id, or an empty id.
        IntegrationTool[][] refused =
        [
            [.. Enumerable.Range(0, 17).Select(i => Copy(Fixtures.Restic, "r" + i))],
            [.. Enumerable.Range(0, 5).Select(i => Tcp("t" + i, 80 + i))],
            [Tcp("a", 80), Tcp("b", 80)],
            [Copy(Fixtures.Restic, "same"), Copy(Fixtures.Restic, "same")],
            [Copy(Fixtures.Restic, "")]
        ];
        foreach (var set in refused) Assert.Equal("CONFIG_INVALID", Assert.Throws<InvalidDataException>(() => IntegrationConfiguration.Validate(set)).Message);
    }

    /// <summary>
    /// Each row pairs an accepted tool with one refused tool of the same family, and the refused
    /// tool breaks one rule.
    /// </summary>
    public static TheoryData<string, IntegrationTool, IntegrationTool> Families() => new()
    {
        { "restic", Fixtures.Restic, new() { Id = "r", Provider = "RESTIC", Executable = @"\\server\share\restic.exe", Sha256 = new string('a', 64), Repository = "x", Password = "y" } },
        { "kopia", new() { Id = "k", Provider = "KOPIA", Executable = @"C:\Tools\kopia.exe", Sha256 = new string('a', 64), ConfigurationFile = @"C:\kopia\repository.config" },
            new() { Id = "k", Provider = "KOPIA", Executable = @"C:\Tools\kopia.exe", Sha256 = new string('a', 64), ConfigurationFile = @"C:\kopia\..\x.config" } },
        { "smartctl", Fixtures.Smartctl(3), new() { Id = "s", Provider = "SMARTCTL", Executable = @"C:\Tools\smartctl.exe", Sha256 = new string('a', 64), DiskNumber = 3, Repository = "stray" } },
        { "nut", Fixtures.Network("NUT"), new() { Id = "n", Provider = "NUT", NetworkApproved = true, NetworkAddress = "8.8.8.8", NetworkInterfaceId = "eth0", UpsName = "ups" } },
        { "tcp", Fixtures.Network("TCP_AVAILABILITY"), Tcp("t", 0) },
        { "snmp", Fixtures.Network("SNMP"), new() { Id = "s", Provider = "SNMP", NetworkApproved = false, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", Password = "c" } },
        { "duplicati", Fixtures.Api("DUPLICATI"), new() { Id = "d", Provider = "DUPLICATI", ApiBase = "https://example.org:8200/", CertificateSha256 = Fixtures.Pin, Password = "t", BackupId = "1" } },
        { "veeam", Fixtures.Api("VEEAM_VBR", "6f1d5a34-0c1b-4d2e-9a3f-2b7c8d9e0f11"), Fixtures.Api("VEEAM_VBR", "1") },
        { "netbox", Fixtures.NetBox, Fixtures.Api("NETBOX") },
        { "acronis", Fixtures.Acronis, Fixtures.Api("ACRONIS_TASKS") },
        { "macrium", new() { Id = "m", Provider = "MACRIUM_EXPORT", ConfigurationFile = @"C:\Exports\computers.csv", MacriumSite = "Office" },
            new() { Id = "m", Provider = "MACRIUM_EXPORT", ConfigurationFile = @"C:\Exports\computers.txt", MacriumSite = "Office" } },
        { "unknown provider", Fixtures.Restic, new() { Id = "x", Provider = "BORG" } }
    };

    [Theory]
    [MemberData(nameof(Families))]
    public void ValidAndInvalidPerFamily(string family, IntegrationTool valid, IntegrationTool invalid)
    {
        // The family name is the assertion message, so a failing row names itself.
        Assert.True(valid.Valid(), family);
        Assert.False(invalid.Valid(), family);
    }

    [Fact]
    public void SnmpV3NeedsUserAndPrintablePasswordsOfEight()
    {
        Assert.True(Fixtures.SnmpV3("zrsha256", "zr-auth-256", "zr-priv-256", false).Valid());
        // "short" has five characters, under the eight the passwords need.
        Assert.False(Fixtures.SnmpV3("zrsha256", "short", "zr-priv-256", false).Valid());
        // A user name with a space is refused.
        Assert.False(Fixtures.SnmpV3("zr user", "zr-auth-256", "zr-priv-256", false).Valid());
        // A user name alongside a one-character password is refused.
        Assert.False(new IntegrationTool { Id = "s", Provider = "SNMP", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", Password = "c", SnmpUser = "u" }.Valid());
    }

    [Fact]
    public void TopologyRowToolIsValid()
    {
        var walk = new IntegrationTool { Id = "lldp", Provider = "SNMP", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", Password = "c", SnmpProfile = "LLDP_NEIGHBORS" };
        Assert.True(walk.Valid());
        // The tool derived for LLDP row "0.1.1" must itself pass validation.
        Assert.True(TopologyDiscovery.RowTool(walk, "0.1.1").Valid());
    }
}
