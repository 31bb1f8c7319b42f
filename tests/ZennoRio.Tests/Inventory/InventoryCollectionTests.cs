/*
 * WindowsInventoryCollector runs over a configurable source, and its JSON inventory is read back
 * by section status and fact key. The file also tests the helpers around it: request checks for
 * the isolated worker, the evidence size budget, the elevated endpoint snapshot and its merge, the
 * display projection, and the wire downgrade for each client version. Source's Hardware always
 * throws and its Telemetry throws unless set, so those parts come out FAILED by default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Inventory;

public class InventoryCollectionTests
{
    /// <summary>
    /// Each delegate field has a harmless default, so a test overrides only the parts it checks.
    /// </summary>
    private sealed class Source : IWindowsInventorySource
    {
        public Func<IReadOnlyList<WindowsInventoryFact>> Os = () => [];
        public Func<IReadOnlyList<WindowsInventoryFact>> Adapters = () => [];
        public Func<WindowsInventoryFact> Performance = () => WindowsInventoryFact.Unknown("operations.performance", "windows_collector", "NOT_SUPPORTED");
        public WindowsInventoryFact? Telemetry;
        /// <summary>
        /// Returns every IDENTITY key, with agentId in identity.agentInstallationId and "x"
        /// elsewhere, so that section is complete and SUCCESS.
        /// </summary>
        public IReadOnlyList<WindowsInventoryFact> Identity(string agentId) => WindowsInventoryCollector.Keys["IDENTITY"].Select(k => WindowsInventoryFact.Known(k, k == "identity.agentInstallationId" ? agentId : "x", "wmi")).ToArray();
        public IReadOnlyList<WindowsInventoryFact> OperatingSystem() => Os();
        /// <summary>
        /// This always throws, so the collector must turn the failing call into a FAILED HARDWARE
        /// section rather than an exception.
        /// </summary>
        public IReadOnlyList<WindowsInventoryFact> Hardware() => throw new InvalidOperationException();
        public IReadOnlyList<WindowsInventoryFact> NetworkAdapters() => Adapters();
        public WindowsInventoryFact BitLockerDrives() => WindowsInventoryFact.Known("security.bitlockerDrives", Array.Empty<object>(), "wmi");
        /// <summary>
        /// Telemetry throws unless a test assigns the field.
        /// </summary>
        WindowsInventoryFact IWindowsInventorySource.Telemetry() => Telemetry ?? throw new InvalidOperationException();
        WindowsInventoryFact IWindowsInventorySource.Performance() => Performance();
    }

    /// <summary>
    /// Single throws unless exactly one entry matches, so these lookups also assert that sections
    /// and facts are never duplicated.
    /// </summary>
    private static string Status(JsonObject inventory, string section) => inventory["sections"]!.AsArray().Single(s => s!["name"]!.GetValue<string>() == section)!["status"]!.GetValue<string>();
    private static JsonObject Fact(JsonObject inventory, string key) => inventory["facts"]!.AsArray().Single(f => f!["key"]!.GetValue<string>() == key)!.AsObject();

    [Fact]
    public void WorkerRequestsAreCheckedBySection()
    {
        // 16 bytes in hex make 32 characters, the nonce length that Valid accepts.
        var nonce = Convert.ToHexString(new byte[16]);
        var permit = new IntegrationNetworkPermit("tool-1", "192.168.50.10", "adapter", "192.168.50.2", 24, DateTimeOffset.UtcNow);
        // The accepted shapes are HARDWARE with an agent id, and INTEGRATION with a tool id, a
        // network permit and the flag set.
        Assert.True(IsolatedWindowsInventory.Valid(new(nonce, "HARDWARE", "agent-1")));
        Assert.True(IsolatedWindowsInventory.Valid(new(nonce, "INTEGRATION", "", "tool-1", permit, true)));
        Assert.False(IsolatedWindowsInventory.Valid(null));
        // The rejected requests below are a null request, a 31-character or non-hex nonce, an
        // unknown section, an agent id of 129 characters or one with a newline, INTEGRATION
        // without a tool id or with a 129-character one, and tool fields on a HARDWARE request.
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce[1..], "HARDWARE", "")));
        Assert.False(IsolatedWindowsInventory.Valid(new(new string('g', 32), "HARDWARE", "")));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "SECURITY", "")));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "HARDWARE", new string('a', 129))));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "HARDWARE", "a\nb")));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "INTEGRATION", "")));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "INTEGRATION", "", new string('t', 129))));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "HARDWARE", "", "tool-1")));
        Assert.False(IsolatedWindowsInventory.Valid(new(nonce, "HARDWARE", "", null, permit)));
    }

    [Fact]
    public void CollectFillsEverySectionAndBoundsEvidence()
    {
        var source = new Source
        {
            // One OS key missing, one given twice.
            Os = () => [.. WindowsInventoryCollector.Keys["OPERATING_SYSTEM"].Skip(1).Select(k => WindowsInventoryFact.Known(k, "v", "wmi")), WindowsInventoryFact.Known("os.version", "w", "wmi")],
            Adapters = () => [WindowsInventoryFact.Unknown("network.adapters", "windows_api", "NOT_SUPPORTED"), WindowsInventoryFact.Unknown("network.primaryAdapterId", "windows_api", "NOT_SUPPORTED")],
            Performance = () => WindowsInventoryFact.Known("operations.performance", new JsonObject { ["schemaVersion"] = 1, ["samples"] = new string('x', 30_000) }, "windows_collector")
        };
        // Collect is given no tools, so only the source shapes the sections.
        var inventory = new WindowsInventoryCollector(source).Collect("agent-1", []);

        Assert.Equal("SUCCESS", Status(inventory, "IDENTITY"));
        Assert.Equal("agent-1", Fact(inventory, "identity.agentInstallationId")["value"]!.GetValue<string>());
        Assert.Equal("PARTIAL", Status(inventory, "OPERATING_SYSTEM"));
        // A key the source leaves out and a key it returns twice are both reported as
        // COLLECTION_ERROR; neither is filled by picking a value.
        Assert.Equal("COLLECTION_ERROR", Fact(inventory, "os.edition")["reason"]!.GetValue<string>());
        Assert.Equal("COLLECTION_ERROR", Fact(inventory, "os.version")["reason"]!.GetValue<string>());
        // Hardware() throws and both adapter facts are NOT_SUPPORTED, which gives FAILED and
        // UNSUPPORTED.
        Assert.Equal("FAILED", Status(inventory, "HARDWARE"));
        Assert.Equal("UNSUPPORTED", Status(inventory, "NETWORK_ADAPTERS"));
        Assert.Equal("PARTIAL", Status(inventory, "SECURITY"));
        var extensions = inventory["extensions"]!;
        // Telemetry was not assigned, so the throwing source call comes out as a FAILED extension.
        Assert.Equal("FAILED", extensions["hardwareTelemetry"]!["status"]!.GetValue<string>());
        // With no tools configured, every provider is listed as NOT_CONFIGURED.
        Assert.Equal(LocalIntegrationInventory.Providers.Length, extensions["localIntegrations"]!["results"]!.AsArray().Count);
        Assert.Equal("UNSUPPORTED", extensions["hardwareDetails"]!["wireless"]!["status"]!.GetValue<string>());
        // The 30,000-character performance payload trips the evidence budget and is marked
        // RESPONSE_LIMIT.
        Assert.Equal("RESPONSE_LIMIT", extensions["operationalEvidence"]!["performance"]!["warnings"]![0]!.GetValue<string>());
        Assert.Equal("UNSUPPORTED", extensions["operationalEvidence"]!["reliability"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public void EvidenceBudgetCutsThePartThatPassesTheTotal()
    {
        // There are three 20,000-character parts. The first two fit together; only the third,
        // which pushes the total over, gets the RESPONSE_LIMIT warning, and the earlier parts keep
        // SUCCESS.
        JsonObject Part(int size) => new() { ["status"] = "SUCCESS", ["data"] = new string('x', size) };
        var inventory = new JsonObject { ["extensions"] = new JsonObject { ["operationalEvidence"] = new JsonObject { ["schemaVersion"] = 1, ["performance"] = Part(20_000), ["reliability"] = Part(20_000), ["networkQuality"] = Part(20_000) } } };
        OperationalEvidenceBudget.Apply(inventory);
        var evidence = inventory["extensions"]!["operationalEvidence"]!;
        Assert.Equal("SUCCESS", evidence["performance"]!["status"]!.GetValue<string>());
        Assert.Equal("SUCCESS", evidence["reliability"]!["status"]!.GetValue<string>());
        Assert.Equal("RESPONSE_LIMIT", evidence["networkQuality"]!["warnings"]![0]!.GetValue<string>());
    }

    [Fact]
    public void EndpointSnapshotAcceptsUnknownKeysAndProducerBitLockerRows()
    {
        var now = DateTimeOffset.UtcNow;
        // One plain value among the unknowns: it must still pass the catalog's schema after the file round trip.
        var observations = PrivilegedEndpointInventory.Keys.Select(k => (k == "endpoint.tpm.present" ? ObservationCandidate.Known(k, true) : ObservationCandidate.Unknown(k, SafeReason.COLLECTION_ERROR)) with { CollectedAt = now.AddMinutes(-1) }).ToArray();
        // Rows as WindowsInventorySource.BitLockerDrives writes them.
        WindowsInventoryFact Drives(params object[] rows) => WindowsInventoryFact.Known("security.bitlockerDrives", rows, "wmi");
        // The (string?) and (long?) casts are needed because an anonymous property cannot be set
        // from a bare null; they also give the second row nullable members.
        var drives = Drives(new { driveLetter = "C:", protectionStatus = "ON", conversionStatus = (string?)"ENCRYPTED", encryptionPercentage = (long?)100 }, new { driveLetter = "D:", protectionStatus = "OFF", conversionStatus = (string?)null, encryptionPercentage = (long?)null });
        var snapshot = new PrivilegedEndpointSnapshot(1, "HOST", now, observations, drives);
        // The file round trip of Execute and Read.
        var read = JsonSerializer.Deserialize<PrivilegedEndpointSnapshot>(JsonSerializer.SerializeToUtf8Bytes(snapshot, CollectorPipe.Options), CollectorPipe.Options)!;
        // The round-tripped snapshot must still validate, and an unknown BitLocker fact is
        // accepted in place of rows.
        Assert.True(PrivilegedEndpointInventory.Valid(read, now, "HOST"));
        Assert.True(PrivilegedEndpointInventory.Valid(snapshot with { BitLockerDrives = WindowsInventoryFact.Unknown("security.bitlockerDrives", "wmi", "NOT_SUPPORTED") }, now, "HOST"));
        // The rejected cases are another hostname, a check 16 minutes after the snapshot time, a
        // missing observation, a repeated drive letter, rows with other field names, and an
        // encryption percentage above 100.
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot, now, "OTHER"));
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot, now.AddMinutes(16), "HOST"));
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot with { Observations = observations[1..] }, now, "HOST"));
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot with { BitLockerDrives = Drives(new { driveLetter = "C:", protectionStatus = "ON" }, new { driveLetter = "C:", protectionStatus = "OFF" }) }, now, "HOST"));
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot with { BitLockerDrives = Drives(new { drive = "C:", protectionStatus = "ON", encryptionState = "ENCRYPTED" }) }, now, "HOST"));
        Assert.False(PrivilegedEndpointInventory.Valid(snapshot with { BitLockerDrives = Drives(new { driveLetter = "C:", protectionStatus = "ON", encryptionPercentage = 101 }) }, now, "HOST"));
    }

    [Fact]
    public void EndpointSnapshotFillsOnlyTheUnknownsOfTheUnelevatedRun()
    {
        var now = DateTimeOffset.UtcNow;
        // Only the endpoint.tpm.* keys are known in the elevated snapshot (version "2.0", the rest
        // true); every other key is unknown.
        var observations = PrivilegedEndpointInventory.Keys.Select(k => (k.StartsWith("endpoint.tpm.") ? ObservationCandidate.Known(k, k == "endpoint.tpm.version" ? "2.0" : true) : ObservationCandidate.Unknown(k, SafeReason.COLLECTION_ERROR)) with { CollectedAt = now.AddMinutes(-1) }).ToArray();
        // The snapshot carries the local machine name; with any other hostname Merge returns the
        // unelevated array itself.
        var snapshot = new PrivilegedEndpointSnapshot(1, Environment.MachineName, now, observations, WindowsInventoryFact.Unknown("security.bitlockerDrives", "wmi", "NOT_SUPPORTED"));
        var regular = new[] { ObservationCandidate.Unknown("endpoint.tpm.present", SafeReason.PERMISSION_REQUIRED), ObservationCandidate.Known("endpoint.tpm.ready", false), ObservationCandidate.Unknown("antivirus.enabled", SafeReason.PERMISSION_REQUIRED) };

        // Merge fills only entries the unelevated run left unknown: tpm.present takes the
        // snapshot's true, tpm.ready keeps its own false, and antivirus.enabled, unknown in both,
        // stays the very same object.
        var merged = PrivilegedEndpointInventory.Merge(regular, snapshot);

        Assert.True(merged[0].Value!.GetValue<bool>());
        Assert.False(merged[1].Value!.GetValue<bool>());
        Assert.Same(regular[2], merged[2]);
        Assert.Same(regular, PrivilegedEndpointInventory.Merge(regular, snapshot with { Hostname = "OTHER" }));
    }

    [Fact]
    public void DisplayShowsTheCollectedInventory()
    {
        // The source has one adapter with a gateway, and telemetry merged from a single
        // windows_api part carrying 20% CPU.
        var source = new Source
        {
            Adapters = () => [WindowsInventoryFact.Known("network.adapters", new[] { new { id = "a1", name = "Ethernet", gateways = new[] { "192.168.1.1" } } }, "windows_api"), WindowsInventoryFact.Known("network.primaryAdapterId", "a1", "windows_api")],
            Telemetry = HardwareTelemetry.Merge([HardwareTelemetry.Part("windows_api", [], 20, null)])
        };
        var inventory = new WindowsInventoryCollector(source).Collect("agent-1", []);
        var view = EndpointDisplayProjection.Inventory(inventory);
        // Rows are looked up by the projection's own labels, which are compared exactly.
        Assert.Equal("192.168.1.1", view.Configuration.Single(r => r.Label == "Mrežni prolaz").Value);
        Assert.Equal(20, view.Meters.Cpu);

        var disk = new PhysicalStorageDisk(0, "Disk", "S1", 100, "SSD", "NVME", true, "wmi");
        // A minimal inventory with only collectedAt and one physical-disk fact, serialized with
        // WireJson.Options to match the wire shape; its NVME bus value is shown as NVMe.
        var hardware = new JsonObject { ["collectedAt"] = inventory["collectedAt"]!.DeepClone(), ["facts"] = new JsonArray(JsonSerializer.SerializeToNode(WindowsInventoryFact.Known("hardware.physicalDisks", new[] { disk }, "wmi"), ZennoRio.SecurityCheck.Contracts.WireJson.Options)) };
        Assert.Equal("NVMe", EndpointDisplayProjection.Inventory(hardware).Configuration.Single(r => r.Label == "Tip diska").Value);

        // C: with capacity 500 and 125 free gives (500 - 125) / 500 = 75% used. D: with capacity 0
        // gets a null capacity instead of a percentage computed from zero.
        var volumes = JsonSerializer.SerializeToNode(new { volumes = new[] { new StorageVolume("C:\\", 500, 125, true, [0]), new StorageVolume("D:\\", 0, 0, false, []) } }, ZennoRio.SecurityCheck.Contracts.WireJson.Options)!.AsObject();
        var shown = EndpointDisplayProjection.Volumes(volumes);
        Assert.Equal(75, shown[0].UsedPercent);
        Assert.Null(shown[1].CapacityBytes);
    }

    [Fact]
    public void WireDowngradeDropsWhatEachVersionLacks()
    {
        // The inventory holds one sample of each feature that some wire version lacks. It is
        // parsed fresh for every version because Apply changes it in place.
        JsonObject Inventory() => JsonNode.Parse("""
            {"facts":[{"key":"hardware.physicalDisks","status":"OBSERVED","value":[{"name":"D","diskNumber":0,"serial":"S","isSystemDisk":true,"mediaSource":"wmi"}]}],
             "sections":[{"name":"HARDWARE","status":"SUCCESS"}],
             "extensions":{"hardwareTelemetry":{"status":"SUCCESS","providers":[{"source":"core_temp_shmem"},{"source":"nvidia_nvml"}],
               "sensors":[{"source":"core_temp_shmem"},{"source":"nvidia_nvml"},{"source":"intel_igcl"},{"source":"librehardwaremonitor"}]},
               "operationalEvidence":{},"hardwareDetails":{},"advancedHardware":{},
               "localIntegrations":{"results":[{"provider":"TCP_AVAILABILITY"},{"provider":"MESHCENTRAL"},{"provider":"NUT"},{"provider":"RESTIC","errorCode":"TOOL_PERMISSION_UNSAFE"}]}}}
            """)!.AsObject();
        // Each assertion pins the first version that keeps a feature: core_temp_shmem 31,
        // TCP_AVAILABILITY 30, operationalEvidence 28, MESHCENTRAL 26, intel_igcl 22, nvidia_nvml
        // 7, NUT 4, hardwareDetails 3, advancedHardware 2, and both extensions and diskNumber 1.
        for (var version = 0; version <= 31; version++)
        {
            var inventory = Inventory();
            InventoryWireCompatibility.Apply(inventory, version);
            var extensions = inventory["extensions"];
            var sensors = extensions?["hardwareTelemetry"]?["sensors"]?.AsArray().Select(s => s!["source"]!.GetValue<string>()).ToArray() ?? [];
            var providers = extensions?["localIntegrations"]?["results"]?.AsArray().Select(r => r!["provider"]!.GetValue<string>()).ToArray() ?? [];
            Assert.Equal(version >= 31, sensors.Contains("core_temp_shmem"));
            Assert.Equal(version >= 30, providers.Contains("TCP_AVAILABILITY"));
            Assert.Equal(version >= 28, extensions?["operationalEvidence"] is not null);
            Assert.Equal(version >= 26, providers.Contains("MESHCENTRAL"));
            Assert.Equal(version >= 22, sensors.Contains("intel_igcl"));
            Assert.Equal(version >= 7, sensors.Contains("nvidia_nvml"));
            Assert.Equal(version >= 4, providers.Contains("NUT"));
            Assert.Equal(version >= 3, extensions?["hardwareDetails"] is not null);
            Assert.Equal(version >= 2, extensions?["advancedHardware"] is not null);
            Assert.Equal(version >= 1, extensions is not null);
            // At version 3, TCP_AVAILABILITY, MESHCENTRAL and NUT are gone, which leaves RESTIC
            // first, and its TOOL_PERMISSION_UNSAFE code is rewritten to PERMISSION_REQUIRED.
            if (version == 3) Assert.Equal("PERMISSION_REQUIRED", extensions!["localIntegrations"]!["results"]![0]!["errorCode"]!.GetValue<string>());
            Assert.Equal(version >= 1, inventory["facts"]![0]!["value"]![0]!["diskNumber"] is not null);
        }
    }
}
