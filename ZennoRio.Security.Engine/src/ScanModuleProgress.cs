namespace ZennoRio.Security.Engine;

/// <summary>
///     Event payload emitted while a scan is running, reporting per-module lifecycle events.
/// </summary>
/// <param name="Module">Module code that emitted the event (e.g., "ANTIVIRUS", "NETWORK").</param>
/// <param name="Phase">Lifecycle phase: "STARTED" or "FINISHED".</param>
/// <param name="Status">Collector status (e.g., "RUNNING", "COMPLETED", "PARTIAL").</param>
public sealed record ScanModuleProgress(string Module, string Phase, string Status);
