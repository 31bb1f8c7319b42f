using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Desktop;

public class AssociationFrameTests
{
    [Fact]
    public async Task AssociationInputAndResult_CrossThePipeFrameUnchanged()
    {
        var input = new CompanyAssociationInput("", "Glavna lokacija", true, true, null, null,
            new AgentCompanyDetails("Firma d.o.o.", "02345678", "Podgorica", "Ana", "ana@firma.example", "", "ME"));
        var result = new CompanyAssociationResult("ENROLLED", "agent-1", "STANDARD", true, "12345678", "Firma d.o.o.", "Glavna lokacija");
        using var stream = new MemoryStream();
        await CollectorPipe.Write(stream, input, CancellationToken.None);
        await CollectorPipe.Write(stream, result, CancellationToken.None);
        stream.Position = 0;
        Assert.Equal(input, await CollectorPipe.Read<CompanyAssociationInput>(stream, CancellationToken.None));
        Assert.Equal(result, await CollectorPipe.Read<CompanyAssociationResult>(stream, CancellationToken.None));
    }
}
