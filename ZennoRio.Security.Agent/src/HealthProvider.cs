using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Agent;

/// <summary>The Windows provider the agent's health cycle reads through.</summary>
public sealed class HealthProvider(IWindowsProvider inner) : IWindowsProvider
{
    public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) => inner.Read(probe);
}
