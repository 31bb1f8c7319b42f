using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Providers;

internal static class ProviderAssert
{
    /// <summary>Every candidate passes the collector catalog of its module, each key once.</summary>
    public static Dictionary<string, ObservationCandidate> Valid(IEnumerable<ObservationCandidate> candidates, string module)
    {
        var all = candidates.ToArray();
        foreach (var c in all) CollectorCatalog.Validate(c, module);
        return all.ToDictionary(c => c.Key);
    }
}
