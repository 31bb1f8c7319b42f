using System.Security.Cryptography;
using ZennoRio.Cloud;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

/// <summary>A P-256 signer with an exportable software key, standing in for the machine key.</summary>
sealed class TestSigner : IDeviceSigner
{
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKey() => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    public byte[] Sign(byte[] bytes) => key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    public void Dispose() => key.Dispose();
}

sealed class MemoryAssessmentStore : IAssessmentStore
{
    public AssessmentState? Value;
    public Task<AssessmentState?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(AssessmentState s, CancellationToken ct) { Value = s; return Task.CompletedTask; }
}

sealed class MemorySiteStore : ISiteStore
{
    public SiteState? Value;
    public Task<SiteState?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(SiteState state, CancellationToken ct) { Value = state; return Task.CompletedTask; }
}

sealed class MemoryHealthStore : IHealthStateStore
{
    public HealthState? Value;
    public Task<HealthState?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(HealthState state, CancellationToken ct) { Value = state; return Task.CompletedTask; }
}

sealed class MemorySignalStore : ISignalStore
{
    public SignalState? Value;
    public Task<SignalState?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(SignalState state, CancellationToken ct) { Value = state; return Task.CompletedTask; }
}

sealed class MemoryPacketStore : ITelemetryPacketStore
{
    public TelemetryPacketState? Value;
    public Task<TelemetryPacketState?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(TelemetryPacketState state, CancellationToken ct) { Value = state; return Task.CompletedTask; }
}

sealed class FakeClock
{
    public DateTimeOffset Now = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    public DateTimeOffset Read() => Now;
}

static class Cloud
{
    /// <summary>The agent transport over the cloud stand-in, as the service builds it (https origin, its own client).</summary>
    public static (AgentApiStandIn Cloud, AgentTransport Transport) Connect()
    {
        var cloud = new AgentApiStandIn();
        return (cloud, new AgentTransport(new HttpClient(cloud), new Uri("https://127.0.0.1/"), () => true));
    }

    public static async Task<(AgentApiStandIn Cloud, AgentTransport Transport, TestSigner Signer, string Id)> Enrolled(string mode = "ENDPOINT")
    {
        var (cloud, transport) = Connect();
        cloud.AgentMode = mode;
        var signer = new TestSigner();
        var result = await transport.Enroll(signer, new string('a', 64), CancellationToken.None);
        return (cloud, transport, signer, result.AgentId);
    }
}
