using System.IO;
using System.Reflection;

namespace ZennoRio.Security.Versioning;

/// <summary>Release label of the agent package this app ships in, shown in the tray menu.</summary>
public static class AgentProductVersion
{
    public static string Current { get; } =
        typeof(AgentProductVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AgentPackageVersion")
            .Value ?? throw new InvalidDataException("AGENT_VERSION_METADATA_MISSING");
}
