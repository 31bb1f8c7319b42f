/*
 * Describes one collector: its codes, the consent it needs, whether it needs elevation, its
 * expected and hard time limits, and an async collect call.
 */
namespace ZennoRio.SecurityCheck.Collectors;

public interface IWindowsCollector
{
    string CollectorCode { get; }
    string Module { get; }
    string RequiredConsent { get; }
    bool RequiresElevation { get; }
    TimeSpan ExpectedDuration { get; }
    TimeSpan HardTimeout { get; }
    Task<CollectorResult> CollectAsync(CancellationToken cancellationToken);
}
