/*
 * Exercises CriticalTransitions, which reads a map of nullable booleans and turns changes into
 * signals posted through the real transport to the fake cloud. Per-family state, including a
 * signal still pending, lives in an in-memory store. The single test walks one family through
 * adverse, a debounced return to healthy, a refused send and its resend.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

public class CriticalTransitionsTests
{
    [Fact]
    public async Task AdverseThenHealthyAfterTwoReads()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        var store = new MemorySignalStore();
        // Captured by the reader lambda, so the test can change the reading between ticks; null
        // stands for an unknown reading.
        bool? realtime = false;
        var clock = new FakeClock();
        var transitions = new CriticalTransitions(store,
            _ => Task.FromResult(new Dictionary<string, bool?> { ["antivirus.enabled"] = true, ["antivirus.realtime"] = realtime, ["firewall.public.enabled"] = null }),
            (agent, signal, token) => transport.Signal(signer, agent, signal, token), clock.Read);
        // Bodies posted to the signals endpoint, in send order.
        List<JsonNode> sent() => [.. cloud.Requests.Where(r => r.Path == "/api/agent/v1/signals").Select(r => r.Body!)];

        await transitions.Tick(id, CancellationToken.None);
        // Only the false realtime reading produces a signal; the true antivirus.enabled and the
        // null firewall reading send nothing.
        Assert.Equal(("ANTIVIRUS_REALTIME_DISABLED", "ADVERSE"), (sent().Single()["family"]!.GetValue<string>(), sent().Single()["state"]!.GetValue<string>()));
        // Repeating the same adverse reading does not resend it.
        await transitions.Tick(id, CancellationToken.None);
        Assert.Single(sent());

        // One healthy read is not enough; a null read resets the count.
        realtime = true;
        await transitions.Tick(id, CancellationToken.None);
        realtime = null;
        await transitions.Tick(id, CancellationToken.None);
        realtime = true;
        await transitions.Tick(id, CancellationToken.None);
        Assert.Single(sent());

        // The healthy signal is refused (503); it stays pending and goes first, unchanged, on the next cycle.
        cloud.FailNext("signals", HttpStatusCode.ServiceUnavailable);
        // The refused healthy signal is kept as Pending in the store, ready for the next cycle.
        await transitions.Tick(id, CancellationToken.None);
        var pending = store.Value!.Families["ANTIVIRUS_REALTIME_DISABLED"].Pending!;
        Assert.Equal("HEALTHY", pending.State);
        realtime = false;
        // This cycle resends the pending HEALTHY first and then raises a new ADVERSE for the false
        // reading.
        await transitions.Tick(id, CancellationToken.None);
        Assert.Equal(["ADVERSE", "HEALTHY", "HEALTHY", "ADVERSE"], sent().Select(s => s["state"]!.GetValue<string>()));
        // The first send and the resend of the healthy signal carry the same SignalId as the
        // stored pending one.
        Assert.All(sent().Skip(1).Take(2), s => Assert.Equal(pending.SignalId, s["signalId"]!.GetValue<string>()));
    }
}
