namespace ZennoRio.Security.Engine;

/// <summary>
///     Event payload emitted while a scan is running, reporting per-module lifecycle events.
/// </summary>
/// <param name="Module">Collector id that emitted the event (e.g., "dns", "http").</param>
/// <param name="Phase">Lifecycle phase: start, complete, error, or skipped.</param>
/// <param name="Status">Short human-readable detail (e.g., "Collecting from 8.8.8.8", error message).</param>
public sealed record ScanModuleProgress(string Module, string Phase, string Status);
