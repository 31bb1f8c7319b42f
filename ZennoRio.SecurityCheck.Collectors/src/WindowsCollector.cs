/*
 * Collects Windows endpoint observations for one catalog module by running that module's probes
 * through an injected provider and returning a single result. CollectAsync filters the probes,
 * reads each from the provider, turns a failed read or a missing or invalid key into an Unknown
 * fact, raises Observation for each fact, and then passes the list to Result. Result decides
 * between COMPLETED and PARTIAL, and Reason maps provider exceptions to safe reason codes.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors;

public sealed class WindowsCollector(string module, IWindowsProvider provider, bool elevated = false,
 IReadOnlySet<string>? onlyKeys = null) : IWindowsCollector
{
  private IWindowsProvider _provider = provider;
  private bool _elevated = elevated;
  private IReadOnlySet<string>? _onlyKeys = onlyKeys;
  public string CollectorCode => $"WP-{Module}-V1";
  /// <summary>
  /// Throws for "NETWORK" and for any name that is not in CollectorCatalog.Modules.
  /// </summary>
  public string Module { get; } = module != "NETWORK" && CollectorCatalog.Modules.Contains(module) ? module : throw new ArgumentException("Use the scoped network collector for NETWORK.");
  public string RequiredConsent => "ENDPOINT_SCAN";
  public bool RequiresElevation => false;
  public TimeSpan ExpectedDuration => TimeSpan.FromSeconds(2);
  public TimeSpan HardTimeout => TimeSpan.FromSeconds(Module == "WINDOWS_UPDATE" ? 30 : 10);
  public event Action<ObservationCandidate>? Observation;
  public Task<CollectorResult> CollectAsync(CancellationToken cancellationToken)
  {
    var sw = Stopwatch.StartNew(); var facts = new List<ObservationCandidate>();
    // A probe is kept if any one of its keys is in onlyKeys. OrderBy is stable, so Tpm and
    // DiskHealth run last and the other probes keep their catalog order.
    foreach (var probe in ProbeCatalog.All.Where(probe => probe.Module == Module && (_onlyKeys is null || probe.Keys.Any(_onlyKeys.Contains))).OrderBy(p => p.Code is ProbeCode.Tpm or ProbeCode.DiskHealth ? 1 : 0))
    {
      cancellationToken.ThrowIfCancellationRequested(); IReadOnlyList<ObservationCandidate> observed;
      // If the provider throws, each key of the probe becomes Unknown with the reason mapped from
      // the exception.
      try { observed = _provider.Read(probe.Code); } catch (Exception error) { observed = probe.Keys.Select(k => ObservationCandidate.Unknown(k, Reason(error))).ToArray(); }
      foreach (var key in probe.Keys.Where(k => _onlyKeys is null || _onlyKeys.Contains(k)))
      {
        var fact = observed.SingleOrDefault(f => f.Key == key) ?? ObservationCandidate.Unknown(key, SafeReason.PROVIDER_UNAVAILABLE);
        // A fact that fails validation is replaced, so only validated or Unknown facts are
        // emitted.
        try { CollectorCatalog.Validate(fact, Module); } catch { fact = ObservationCandidate.Unknown(key, SafeReason.COLLECTION_ERROR); }
        facts.Add(fact); Observation?.Invoke(fact);
      }
    }
    return Task.FromResult(Result(Module, facts, sw.Elapsed.TotalSeconds, _elevated));
  }
  public static CollectorResult Result(string module, IReadOnlyList<ObservationCandidate> facts, double seconds, bool elevated, SafeReason fallback = SafeReason.NONE)
  {
    // NOT_APPLICABLE nulls are expected, so they do not make the result partial.
    var reasons = facts.Where(f => f.Value is null).Select(f => f.Reason).Where(r => r != SafeReason.NOT_APPLICABLE).Distinct().ToArray();
    if (module == "CLOUD_SYNC")
    {
      var products = facts.FirstOrDefault(f => f.Key == "cloud_sync.products")?.Value as JsonArray;
      // For example, two products, or one product whose syncState is "UNKNOWN", set the fallback
      // to PROVIDER_UNAVAILABLE.
      if (products is not null && (products.Count < 3 || products.Any(p => p?["syncState"]?.GetValue<string>() == "UNKNOWN"))) fallback = SafeReason.PROVIDER_UNAVAILABLE;
    }
    if (module == "NETWORK" && (facts.FirstOrDefault(f => f.Key == "network.configuration")?.Value?["discovery"]?["limitedScope"]?.GetValue<bool>() ?? false)) fallback = SafeReason.TIMEOUT;
    bool partial = reasons.Length != 0 || fallback != SafeReason.NONE;
    // For collected reasons [TIMEOUT, PERMISSION_REQUIRED] the reason is TIMEOUT. With no reasons
    // but a fallback of TIMEOUT, the reason is TIMEOUT.
    return new(module, partial ? "PARTIAL" : "COMPLETED", facts, reasons, seconds, elevated, partial ? reasons.FirstOrDefault(fallback) : SafeReason.NONE, "1.0.0");
  }
  /// <summary>
  /// Arms are tried in order, so a COMException carrying either listed HResult maps to
  /// PERMISSION_REQUIRED before the general COMException arm.
  /// </summary>
  public static SafeReason Reason(Exception e) => e switch
  {
    ManagementException m when m.ErrorCode == ManagementStatus.AccessDenied => SafeReason.PERMISSION_REQUIRED,
    UnauthorizedAccessException => SafeReason.PERMISSION_REQUIRED,
    var x when x.HResult is unchecked((int)0x80041003) or unchecked((int)0x80070005) => SafeReason.PERMISSION_REQUIRED,
    TimeoutException => SafeReason.TIMEOUT,
    ManagementException m when m.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass => SafeReason.PROVIDER_UNAVAILABLE,
    COMException => SafeReason.COLLECTION_ERROR,
    _ => SafeReason.PROVIDER_UNAVAILABLE
  };
}
