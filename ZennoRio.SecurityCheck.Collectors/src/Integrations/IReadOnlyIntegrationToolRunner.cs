/*
 * Asynchronously reads one integration tool's data for a given hostname, with cancellation.
 */
namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public interface IReadOnlyIntegrationToolRunner
{
    Task<ToolReadResult> Read(IntegrationTool tool, string hostname, CancellationToken ct);
}
