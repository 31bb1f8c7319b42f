/*
 * Holds fixed collector version strings and reads the agent package version once from assembly
 * metadata; startup throws unless exactly one AgentPackageVersion entry exists.
 */
namespace AgentBuild;
using System.Linq;
using System.Reflection;
internal static class AgentBuildMetadata
{
    public const string Collector = "3.0.0";
    public const string SiteCollector = "1.2.0";
    public static string Current { get; } = typeof(AgentBuildMetadata).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "AgentPackageVersion").Value
        ?? throw new InvalidDataException("AGENT_VERSION_METADATA_MISSING");
}
