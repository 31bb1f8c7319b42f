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

/// <summary>Keeps the last saved state in memory; each agent store interface below is this shape.</summary>
class MemoryStateStore<T> where T : class
{
    public T? Value;
    public Task<T?> Load(CancellationToken ct) => Task.FromResult(Value);
    public Task Save(T state, CancellationToken ct) { Value = state; return Task.CompletedTask; }
}

sealed class MemoryAssessmentStore : MemoryStateStore<AssessmentState>, IAssessmentStore;
sealed class MemorySiteStore : MemoryStateStore<SiteState>, ISiteStore;
sealed class MemoryHealthStore : MemoryStateStore<HealthState>, IHealthStateStore;
sealed class MemorySignalStore : MemoryStateStore<SignalState>, ISignalStore;
sealed class MemoryPacketStore : MemoryStateStore<TelemetryPacketState>, ITelemetryPacketStore;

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
