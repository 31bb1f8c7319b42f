/*
 * Exercises SiteSchedule, which binds an agent to a configured site location and chooses a scan
 * scope from network adapters. It runs scans, uploads snapshots with hourly backoff and rechecks
 * services only hourly. Also covered: the transport's stripping of device names until the cloud
 * announces support, and EgressSchedule's binding retries. Both schedules act only when Tick is
 * given the SITE_NETWORK role.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Agent;

public class SiteScheduleTests
{
    static readonly NetworkAdapter Adapter = new("{4d36e972-e325-11ce-bfc1-08002be10318}", "Ethernet", "192.168.1.20", 24, 3, "ETHERNET", "192.168.1.1");

    [Fact]
    public async Task BindScanUploadAndRebind()
    {
        var store = new MemorySiteStore();
        var clock = new FakeClock();
        var config = new SiteConfiguration(true, "loc-1", "rev-1");
        var accept = false;
        var scans = new List<SiteScope>();
        var servicesChecked = true;
        // Scope selection goes through SiteCollector.Choose with the currently pinned scope. Each
        // scan records its scope and returns a snapshot whose servicesChecked follows the test
        // flag, and jitter is fixed at 0.5.
        var schedule = new SiteSchedule(store, (_, _) => Task.FromResult<SiteConfiguration?>(config),
            (pinned, _) => Task.FromResult(SiteCollector.Choose([Adapter], pinned)),
            (scope, _, _) => { scans.Add(scope); return Task.FromResult(new JsonObject { ["devices"] = new JsonArray(), ["status"] = "COMPLETED", ["servicesChecked"] = servicesChecked }); },
            (_, _, _) => Task.FromResult(accept), clock.Read, () => 0.5);

        // Under the ENDPOINT role nothing is bound or stored.
        await schedule.Tick("agent-1", "ENDPOINT", CancellationToken.None);
        Assert.Null(store.Value);

        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        var bound = store.Value!;
        // The binding joins agent id and location id, takes the configured revision and schedules
        // the first scan 90 s out. The salt decodes to 32 bytes.
        Assert.Equal(("agent-1:loc-1", "rev-1", clock.Now.AddSeconds(90)), (bound.Binding, bound.Revision, bound.NextAttempt));
        Assert.Equal(32, Convert.FromBase64String(bound.Salt).Length);

        clock.Now = bound.NextAttempt;
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        // The refused upload keeps the snapshot pending, counts one failure and retries in an
        // hour. The scope is pinned as adapter id, a pipe, then the network in CIDR form.
        Assert.Equal((clock.Now.AddHours(1), 1, $"{Adapter.Id}|192.168.1.0/24"), (store.Value!.NextAttempt, store.Value.Failures, store.Value.PinnedScope));
        Assert.NotNull(store.Value.Pending);
        Assert.True(scans.Single().ScanServices);

        // Disabled: the pending snapshot is dropped; enabled again: bound anew with the same salt.
        config = config with { Enabled = false };
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        // While disabled, Revision holds the marker DISABLED and nothing stays pending.
        Assert.Equal(("DISABLED", (JsonObject?)null), (store.Value!.Revision, store.Value.Pending));
        config = config with { Enabled = true };
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        // Re-enabling reuses the stored salt, resets failures and restarts the 90 s delay.
        Assert.Equal(("rev-1", bound.Salt, clock.Now.AddSeconds(90), 0), (store.Value!.Revision, store.Value.Salt, store.Value.NextAttempt, store.Value.Failures));

        accept = true;
        clock.Now = store.Value.NextAttempt;
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        var done = store.Value!;
        // Success stamps both LastSuccess and LastServiceScan with the tick time, clears Pending
        // and keeps the snapshot. The next scan is 12.5 minutes out at jitter 0.5.
        Assert.Equal((clock.Now, clock.Now, clock.Now.AddMinutes(12.5), (JsonObject?)null), (done.LastSuccess!.Value, done.LastServiceScan!.Value, done.NextAttempt, done.Pending));
        Assert.Equal("COMPLETED", done.LastSnapshot!["status"]!.GetValue<string>());

        // Services are rechecked hourly only.
        servicesChecked = false;
        var serviceScan = done.LastServiceScan;
        clock.Now = done.NextAttempt;
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        Assert.False(scans[^1].ScanServices);
        // Without a service check the previous LastServiceScan is kept.
        Assert.Equal(serviceScan, store.Value!.LastServiceScan);

        config = config with { Revision = "rev-2" };
        // A new revision rebinds on the next Tick with the same salt and a fresh 90 s delay.
        await schedule.Tick("agent-1", "SITE_NETWORK", CancellationToken.None);
        Assert.Equal(("rev-2", bound.Salt, clock.Now.AddSeconds(90)), (store.Value!.Revision, store.Value.Salt, store.Value.NextAttempt));
        // Backoff doubles per failure and is capped at 6 hours.
        Assert.Equal([1, 2, 4, 6, 6], new[] { 0, 1, 2, 3, 4 }.Select(f => SiteSchedule.Backoff(f).TotalHours));
    }

    [Fact]
    public async Task SnapshotCarriesNamesOnlyWhereAnnounced()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled("SITE_NETWORK");
        var payload = new JsonObject
        {
            ["status"] = "COMPLETED",
            ["devices"] = new JsonArray(
                new JsonObject { ["ip"] = "192.168.1.30", ["mdnsHostname"] = "printer.local", ["windowsNetworkName"] = "PRN", ["evidence"] = new JsonArray("ARP", "WINDOWS_NETWORK") },
                new JsonObject { ["ip"] = "192.168.1.31", ["windowsNetworkName"] = "NAS", ["evidence"] = new JsonArray("WINDOWS_NETWORK") })
        };
        // Before name support is announced, device names and the WINDOWS_NETWORK evidence are
        // removed. The device known only through WINDOWS_NETWORK is dropped, while the caller's
        // payload keeps both devices.
        Assert.True(await transport.SiteSnapshot(signer, id, payload, CancellationToken.None));
        var device = cloud.Requests.Last().Body!["devices"]!.AsArray().Single()!.AsObject();
        Assert.Equal(["ip", "evidence"], device.Select(p => p.Key));
        Assert.Equal(["ARP"], device["evidence"]!.AsArray().Select(e => e!.GetValue<string>()));
        Assert.Equal(2, payload["devices"]!.AsArray().Count);

        // Once the heartbeat delivers the flag, mDNS names pass through but windowsNetworkName is
        // still removed.
        cloud.Flags = new JsonObject { ["localNetworkNamesSupported"] = true };
        Assert.True(await transport.Heartbeat(signer, id, "SITE_NETWORK", DateTimeOffset.UtcNow, CancellationToken.None));
        Assert.True(await transport.SiteSnapshot(signer, id, payload, CancellationToken.None));
        Assert.Equal("printer.local", cloud.Requests.Last().Body!["devices"]![0]!["mdnsHostname"]!.GetValue<string>());
        Assert.Null(cloud.Requests.Last().Body!["devices"]![0]!["windowsNetworkName"]);
    }
}

public class EgressScheduleTests
{
    [Fact]
    public async Task BindsOnSiteNetworkOnlyWithBackoff()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled("SITE_NETWORK");
        var store = new MemoryAssessmentStore();
        var clock = new FakeClock();
        // Binding requests go through the real transport to the fake cloud; jitter is fixed at
        // 0.5.
        var egress = new EgressSchedule(store, (agent, token) => transport.EgressBinding(signer, agent, token), clock.Read, () => 0.5);

        // ENDPOINT is ignored; the first SITE_NETWORK Tick schedules the binding a minute out.
        await egress.Tick(id, "ENDPOINT", CancellationToken.None);
        Assert.Null(store.Value);
        await egress.Tick(id, "SITE_NETWORK", CancellationToken.None);
        Assert.Equal(clock.Now.AddMinutes(1), store.Value!.NextAttempt);

        // Each 503 advances the backoff to 1, 2, 4, then 6 hours, holding at 6.
        foreach (var hours in new[] { 1, 2, 4, 6, 6 })
        {
            clock.Now = store.Value!.NextAttempt;
            cloud.FailNext("external/bind", HttpStatusCode.ServiceUnavailable);
            await egress.Tick(id, "SITE_NETWORK", CancellationToken.None);
            Assert.Equal(clock.Now.AddHours(hours), store.Value!.NextAttempt);
        }
        clock.Now = store.Value!.NextAttempt;
        await egress.Tick(id, "SITE_NETWORK", CancellationToken.None);
        // Success resets failures and schedules the next binding 360 minutes out at jitter 0.5,
        // after six requests in all.
        Assert.Equal((clock.Now.AddMinutes(360), 0), (store.Value!.NextAttempt, store.Value.Failures));
        Assert.Equal(6, cloud.Requests.Count(r => r.Path == "/api/agent/v1/external/bind"));
        // Jitter is clamped to 0..1 and spans 330-390 minutes: -1 gives 330 and 2 gives 390.
        Assert.Equal((TimeSpan.FromMinutes(330), TimeSpan.FromMinutes(390)), (EgressSchedule.Next(-1), EgressSchedule.Next(2)));
    }
}
