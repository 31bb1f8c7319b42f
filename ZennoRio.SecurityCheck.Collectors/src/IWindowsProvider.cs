/*
 * Reads one probe synchronously and returns the observation candidates it produced.
 */
namespace ZennoRio.SecurityCheck.Collectors;

public interface IWindowsProvider
{
    IReadOnlyList<ObservationCandidate> Read(ProbeCode probe);
}
