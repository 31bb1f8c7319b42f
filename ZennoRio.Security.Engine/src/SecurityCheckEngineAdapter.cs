/*
 * Two thin adapters expose SecurityEngineV2 through ILocalSecurityEngine for different callers.
 * Each builds and keeps its own engine and forwards scans to it unchanged.
 */
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
namespace ZennoRio.Security.Engine;
/// <summary>Buyer SECURITY_CHECK adapter over engine V2.</summary>
public sealed class SecurityCheckEngineAdapter : ILocalSecurityEngine {
 private readonly SecurityEngineV2 engine;
 /// <summary>
 /// The collector runner and optional options pass straight to the engine, which the adapter holds
 /// for its whole lifetime.
 /// </summary>
 public SecurityCheckEngineAdapter(ICollectorRunner collectorRunner,EngineOptions? options=null)=>engine=new(collectorRunner,options);
 public Task<NormalizedSecuritySnapshot> ScanLocalAsync(CancellationToken cancellationToken=default)=>engine.ScanLocalAsync(cancellationToken);
}
/// <summary>Central agent adapter; automatic scheduling and upload are intentionally not implemented.</summary>
public sealed class ManagedAgentEngineAdapter : ILocalSecurityEngine {
 private readonly SecurityEngineV2 engine;
 public ManagedAgentEngineAdapter(ICollectorRunner collectorRunner,EngineOptions? options=null)=>engine=new(collectorRunner,options);
 public Task<NormalizedSecuritySnapshot> ScanLocalAsync(CancellationToken cancellationToken=default)=>engine.ScanLocalAsync(cancellationToken);
}
