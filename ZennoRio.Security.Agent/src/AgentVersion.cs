using System.Linq;using System.Reflection;using System.IO;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Human-facing release label. The EXE assembly version intentionally remains
/// client/API/security-protocol version 1.0; adding this field does not make
/// mixed agents and servers negotiate through an unimplemented protocol.
/// </summary>
internal static class AgentVersion
{
    public const string Collector="3.0.0";
    // Independent observation semantics. It advances only for a bounded
    // replacement, never merely because the release number changes.
    public const string SiteCollector="1.2.0";

    /// <summary>
    /// Evaluated once at type initialization; a missing, duplicated or null AgentPackageVersion
    /// entry throws there, so first access fails rather than yielding a version.
    /// </summary>
    public static string Current { get; } =
        typeof(AgentVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AgentPackageVersion")
            .Value ?? throw new InvalidDataException("AGENT_VERSION_METADATA_MISSING");
}
