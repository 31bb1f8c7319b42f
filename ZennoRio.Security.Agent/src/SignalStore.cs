/*
 * Records describe the per-family signal state for one agent. SignalStore passes Load and Save
 * straight to a ProtectedAgentState<SignalState> created over the given file path.
 */
namespace ZennoRio.Security.Agent;

public sealed record CriticalSignal(string SignalId,string Family,string State,DateTimeOffset ObservedAt,string CollectorVersion=AgentVersion.Collector);
public sealed record FamilyState(bool? Confirmed=null,int HealthyCount=0,CriticalSignal? Pending=null);
public sealed record SignalState(string AgentId,Dictionary<string,FamilyState> Families);
public sealed class SignalStore : ISignalStore
{
    private readonly ProtectedAgentState<SignalState> inner;
    public SignalStore(string path) => inner = new(path);
    public Task<SignalState> Load(CancellationToken ct)=>inner.Load(ct);
    public Task Save(SignalState state,CancellationToken ct)=>inner.Save(state,ct);
}
