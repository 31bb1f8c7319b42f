/*
 * Loads the rule contract from a JSON resource embedded in the assembly, rejects it if it is
 * inconsistent, and exposes it once through Current, while EngineOptions supplies run limits with
 * defaults. Property initializers build the key sets during deserialization, so the load check can
 * use them.
 */
using System.Reflection;
using System.Text.Json;
namespace ZennoRio.Security.Engine;
public sealed record EngineFindingContract(string Code, string Family, string Area, string Key, string Severity, int Deduction, string Owner, string Timeframe);
public sealed record SecurityEngineContract(int EngineVersion, string RuleCatalogVersion, string ScoringRuleset, string[] Statuses, EngineAreaContract[] Areas, EngineFindingContract[] Findings)
{
    /// <summary>
    /// Ordinal set of the primary keys of all areas; every finding key must be in it.
    /// </summary>
    public IReadOnlySet<string> PrimaryKeys { get; } = Areas.SelectMany(a => a.Primary).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Adds secondary keys, and a null Secondary counts as empty.
    /// </summary>
    public IReadOnlySet<string> SafeKeys { get; } = Areas.SelectMany(a => a.Primary.Concat(a.Secondary ?? [])).ToHashSet(StringComparer.Ordinal);
    public static SecurityEngineContract Current { get; } = Load();
    static SecurityEngineContract Load()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoRio.Security.Engine.security-engine-v3.json") ?? throw new InvalidOperationException("Engine contract missing.");
        var contract = JsonSerializer.Deserialize<SecurityEngineContract>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Engine contract invalid.");
        // Throws on a version mismatch, a repeated area id or finding code, or a finding key
        // outside PrimaryKeys.
        if (contract.EngineVersion != SecurityEngineV3.Version || contract.RuleCatalogVersion != "wp-engine-v3.0.0" || contract.Areas.Select(a => a.Id).Distinct().Count() != contract.Areas.Length || contract.Findings.Select(f => f.Code).Distinct().Count() != contract.Findings.Length || contract.Findings.Any(f => !contract.PrimaryKeys.Contains(f.Key))) throw new InvalidDataException("Engine contract drift.");
        return contract;
    }
}
public sealed record EngineOptions(TimeSpan? HardDeadline = null, TimeSpan? ProviderTimeout = null, int MaximumConcurrency = 2)
{
    public TimeSpan EffectiveDeadline => HardDeadline ?? TimeSpan.FromSeconds(120);
    public TimeSpan EffectiveProviderTimeout => ProviderTimeout ?? TimeSpan.FromSeconds(35);
    /// <summary>
    /// A 150-second HardDeadline throws, while a null one falls back to 120 seconds and passes.
    /// </summary>
    public void Validate() { if (EffectiveDeadline <= TimeSpan.Zero || EffectiveDeadline > TimeSpan.FromSeconds(120) || EffectiveProviderTimeout <= TimeSpan.Zero || MaximumConcurrency is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(EngineOptions)); }
}
