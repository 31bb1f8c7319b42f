/*
 * Holds the engine's input records and a collector runner that runs one WindowsCollector per
 * module on the thread pool. The runner keeps each module's latest task in a concurrent dictionary
 * so it can refuse overlapping runs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Engine;

public sealed record QuestionnaireAnswer(string QuestionId, string Value);

public sealed record QuestionnaireDefinition(
	string Id,
	string Subject,
	IReadOnlySet<string> AllowedValues,
	string RiskValue,
	string FindingCode);

public sealed record ScopeSelection(bool WebSelected = false, bool EmailSelected = false);

public sealed record ExternalScopeResult(
	string Scope,
	AreaStatus Status,
	double Confidence,
	IReadOnlyList<NormalizedFinding> Findings);

public sealed record NormalizedScoringInputs(IReadOnlyDictionary<string, object?> Inputs);

public sealed class ProviderCollectorRunner : ICollectorRunner
{
	private readonly IWindowsProvider provider;
	private readonly ConcurrentDictionary<string, Task<CollectorResult>> running;

	public ProviderCollectorRunner(IWindowsProvider provider)
	{
		this.provider = provider;
		this.running = new();
	}

	public async Task<CollectorResult> RunAsync(
		string module,
		bool elevated,
		IReadOnlySet<string>? onlyKeys,
		CancellationToken cancellationToken)
	{
		// If an earlier run for the same module has not finished, this call throws
		// TimeoutException. Entries that have completed or faulted are simply replaced.
		if (this.running.TryGetValue(module, out var existing) && !existing.IsCompleted)
		{
			throw new TimeoutException();
		}

		// The collector gets CancellationToken.None, so a cancelled caller stops waiting while
		// collection continues and still blocks that module.
		var task = Task.Run(
			() => new WindowsCollector(module, this.provider, elevated, onlyKeys)
				.CollectAsync(CancellationToken.None),
			CancellationToken.None);

		this.running[module] = task;
		// Reading Exception in a fault-only continuation marks the fault observed even when no
		// caller awaits the task.
		_ = task.ContinueWith(
			t => t.Exception,
			CancellationToken.None,
			TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);

		return await task.WaitAsync(cancellationToken);
	}
}

public sealed record EngineAreaContract(
	string Id,
	string[] Primary,
	string[] Secondary);
