/*
 * Checks that CollectorCatalog holds every probe key under the probe's module, and that Validate
 * rejects a candidate whose module, key, value schema or reason does not fit.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Collectors;

public class CollectorCatalogTests
{
    [Fact]
    public void Catalog_HoldsEveryProbeKeyUnderItsModule()
    {
        // Flattens every probe key together with its module; there are 98 pairs in all.
        var probeKeys = ProbeCatalog.All.SelectMany(p => p.Keys.Select(k => (k, p.Module))).ToArray();
        Assert.Equal(98, probeKeys.Length);
        foreach (var (key, module) in probeKeys)
            Assert.Equal(module, Assert.Single(CollectorCatalog.Entries, e => e.Key == key).Module);
        // The NETWORK module holds exactly these three keys.
        Assert.Equal(["network.configuration", "network.devices", "network.topology"], CollectorCatalog.Entries.Where(e => e.Module == "NETWORK").Select(e => e.Key).Order());
        Assert.All(CollectorCatalog.Entries, e => Assert.Contains(e.Module, CollectorCatalog.Modules));
        Assert.Equal(30, CollectorCatalog.Entries.Single(e => e.Key == "windows_update.failure_count").Timeout);
    }

    [Fact]
    public void Validate_ChecksModuleReasonAndSchema()
    {
        // Accepted: a boolean, an integer and an array for network.devices, plus an Unknown with a
        // reason.
        CollectorCatalog.Validate(new("endpoint.tpm.present", JsonValue.Create(true)), "ENDPOINT");
        CollectorCatalog.Validate(new("access.local_user_count", JsonValue.Create(3)), "ACCESS");
        CollectorCatalog.Validate(new("network.devices", new JsonArray()), "NETWORK");
        CollectorCatalog.Validate(ObservationCandidate.Unknown("wifi.connection", SafeReason.NOT_APPLICABLE), "WIFI");
        // Rejected, in order: a wrong module, an unknown key, a string for a boolean key and an
        // array for network.topology. Also rejected: a value with a reason, a null value with no
        // reason, and an undefined reason.
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("endpoint.tpm.present", JsonValue.Create(true)), "ACCESS"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("no.such.key", JsonValue.Create(true)), "ENDPOINT"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("endpoint.tpm.present", JsonValue.Create("yes")), "ENDPOINT"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("network.topology", new JsonArray()), "NETWORK"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("endpoint.tpm.present", JsonValue.Create(true), SafeReason.TIMEOUT), "ENDPOINT"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("endpoint.tpm.present", null), "ENDPOINT"));
        Assert.Throws<InvalidDataException>(() => CollectorCatalog.Validate(new("endpoint.tpm.present", null, (SafeReason)999), "ENDPOINT"));
    }
}
