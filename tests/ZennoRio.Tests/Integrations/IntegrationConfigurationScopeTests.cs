using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class IntegrationConfigurationScopeTests
{
    [Fact]
    public void TheAgentServiceReadsTheMachineConfiguration()
    {
        // Windows gives NT SERVICE\<name> the SID S-1-5-80 plus the SHA-1 of the upper-cased UTF-16 name.
        var digest = SHA1.HashData(Encoding.Unicode.GetBytes(MachineSigner.ServiceName.ToUpperInvariant()));
        // The 20-byte digest, read as five little-endian 32-bit words, gives the sub-authorities.
        var agent = "S-1-5-80-" + string.Join("-", Enumerable.Range(0, 5).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(digest.AsSpan(i * 4, 4))));
        Assert.True(LocalIntegrationInventory.UsesMachineConfiguration(agent));
        // LocalSystem also reads the machine configuration. An ordinary account SID does not.
        Assert.True(LocalIntegrationInventory.UsesMachineConfiguration("S-1-5-18"));
        Assert.False(LocalIntegrationInventory.UsesMachineConfiguration("S-1-5-21-1-2-3-1001"));
    }
}
