/*
 * Declares an async contract that runs one module's collectors, optionally elevated, with an
 * optional set of keys.
 */
namespace ZennoRio.SecurityCheck.Collectors;

using System.Collections.Generic;

public interface ICollectorRunner
{
    Task<CollectorResult> RunAsync(string module, bool elevated, IReadOnlySet<string>? onlyKeys, CancellationToken cancellationToken);
}
