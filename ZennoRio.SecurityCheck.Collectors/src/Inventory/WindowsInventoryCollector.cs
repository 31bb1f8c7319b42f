/*
 * Builds one Windows inventory JSON object from an injected inventory source and a list of
 * assessment observations. Collect reads five fixed sections through a local helper that pads each
 * section to the key list in Keys and grades the section, then fills an extensions object from
 * further source calls. The security section is read mostly from the assessment rows rather than
 * the source. Every source call is wrapped so that a throw or a non-object value becomes a
 * fallback placeholder, and the assembled object is passed to OperationalEvidenceBudget.Apply
 * before it is returned.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed class WindowsInventoryCollector
{
    /// <summary>
    /// Fixed key list and order for each section; AddSection emits exactly these keys, in this
    /// order, whatever the reader returned, so any key missing here is silently dropped from the
    /// output.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Keys = new Dictionary<string, string[]>
    {
        ["IDENTITY"] = ["identity.hostname", "identity.agentInstallationId", "identity.manufacturer", "identity.model", "identity.biosSerial", "identity.baseboardSerial", "identity.systemUuid", "identity.domainOrWorkgroup", "identity.loggedInUser"],
        ["OPERATING_SYSTEM"] = ["os.edition", "os.version", "os.buildNumber", "os.architecture", "os.lastBootAt", "os.uptimeSeconds"],
        ["HARDWARE"] = ["hardware.cpuModel", "hardware.physicalCores", "hardware.logicalProcessors", "hardware.totalRamBytes", "hardware.availableRamBytes", "hardware.physicalDisks", "hardware.volumes", "hardware.battery"],
        ["NETWORK_ADAPTERS"] = ["network.adapters", "network.primaryAdapterId"],
        ["SECURITY"] = ["security.firewallService", "security.firewallEnabled", "security.domainFirewallEnabled", "security.privateFirewallEnabled", "security.publicFirewallEnabled", "security.antivirusProducts", "security.antivirusEnabled", "security.antivirusRealtime", "security.bitlockerDrives", "security.secureBootEnabled", "security.tpmPresent", "security.tpmVersion", "security.rdpEnabled", "security.smb1Enabled", "security.windowsUpdateService", "security.lastSecurityUpdate", "security.pendingRestart"]
    };
    private IWindowsInventorySource source;

    public WindowsInventoryCollector(IWindowsInventorySource source) => this.source = source;

    /// <summary>
    /// Produces the inventory; every section and extension entry is filled on each call, except
    /// localIntegrations, which is written only when the integrations call returns an object or
    /// throws.
    /// </summary>
    public JsonObject Collect(string agentId, JsonArray assessmentObservations)
    {
        // Both arrays are filled by the AddSection closure below, so their order follows the order
        // of the AddSection calls.
        var facts = new JsonArray();
        var sections = new JsonArray();
        // A reader that throws is treated as returning nothing, so every key of that section
        // becomes an unknown fact with reason COLLECTION_ERROR rather than failing the whole
        // collection.
        void AddSection(string section, Func<IReadOnlyList<WindowsInventoryFact>> read)
        {
            IReadOnlyList<WindowsInventoryFact> values;
            try { values = read(); }
            catch { values = []; }
            var byKey = values.GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.ToArray());
            // A key returned more than once counts as missing; only a single match is used. Lookup
            // by key also means the reader's own ordering does not matter.
            var completeValues = Keys[section].Select(key => byKey.TryGetValue(key, out var item) && item.Length == 1 ? item[0] : WindowsInventoryFact.Unknown(key, "windows_collector", "COLLECTION_ERROR")).ToArray();
            foreach (var fact in completeValues) facts.Add(JsonSerializer.SerializeToNode(fact, WireJson.Options));
            var observed = completeValues.Count(f => f.Status is "OBSERVED" or "PARTIAL");
            var unsupported = completeValues.Count(f => f.Status == "UNSUPPORTED");
            // Checks run in order: all OBSERVED gives SUCCESS, all UNSUPPORTED gives UNSUPPORTED,
            // no OBSERVED or PARTIAL gives FAILED, otherwise PARTIAL. For example, 6 observed and
            // 2 unknown of the 8 HARDWARE keys gives PARTIAL.
            var status = completeValues.All(f => f.Status == "OBSERVED") ? "SUCCESS" : unsupported == completeValues.Length ? "UNSUPPORTED" : observed == 0 ? "FAILED" : "PARTIAL";
            sections.Add(new JsonObject { ["name"] = section, ["status"] = status });
        }
        // SECURITY is read from the assessment observations; its exceptions, such as a non-string
        // assessmentStatus, are caught by AddSection like any other reader's.
        AddSection("IDENTITY", () => source.Identity(agentId)); AddSection("OPERATING_SYSTEM", source.OperatingSystem); AddSection("HARDWARE", source.Hardware); AddSection("NETWORK_ADAPTERS", source.NetworkAdapters); AddSection("SECURITY", () => SecurityFromAssessment(assessmentObservations));
        WindowsInventoryFact telemetry;
        try { telemetry = source.Telemetry(); } catch { telemetry = WindowsInventoryFact.Unknown("hardware.telemetry", "windows_collector", "COLLECTION_ERROR"); }
        var extensions = new JsonObject();
        // The object is deep-cloned because a System.Text.Json node can have only one parent. The
        // placeholder keeps the telemetry shape with a null cpuPercent and carries the fact's
        // reason, or PROVIDER_UNAVAILABLE, as its single warning.
        if (telemetry.Value is JsonObject telemetryObject) extensions["hardwareTelemetry"] = telemetryObject.DeepClone(); else extensions["hardwareTelemetry"] = new JsonObject { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["status"] = telemetry.Status == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED", ["cpuPercent"] = null, ["cpuSource"] = "windows_api", ["sampleWindowMs"] = 250, ["sensors"] = new JsonArray(), ["warnings"] = new JsonArray(telemetry.Reason ?? "PROVIDER_UNAVAILABLE") };
        WindowsInventoryFact advanced;
        try { advanced = source.Advanced(); }
        catch { advanced = WindowsInventoryFact.Unknown("hardware.advanced", "windows_collector", "COLLECTION_ERROR"); }
        // The placeholder lists the same five subsections, all with one status: UNSUPPORTED when
        // the fact said so, otherwise FAILED.
        if (advanced.Value is JsonObject advancedObject) extensions["advancedHardware"] = advancedObject.DeepClone(); else extensions["advancedHardware"] = new JsonObject { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["sections"] = new JsonArray(new[] { "MEMORY_MODULES", "MEMORY_ARRAYS", "MOTHERBOARD", "GRAPHICS", "STORAGE_HEALTH" }.Select(name => (JsonNode)new JsonObject { ["name"] = name, ["status"] = advanced.Status == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED" }).ToArray()), ["installedRamBytes"] = null, ["installedRamSource"] = "windows_api", ["memoryModules"] = new JsonArray(), ["memoryArrays"] = new JsonArray(), ["motherboards"] = new JsonArray(), ["graphics"] = new JsonArray(), ["storageHealth"] = new JsonArray() };
        // Only a thrown exception produces the fallback envelope, with one FAILED entry per
        // provider; a non-object return leaves the key unset.
        try { if (source.Integrations().Value is JsonObject integrations) extensions["localIntegrations"] = integrations.DeepClone(); }
        catch { extensions["localIntegrations"] = LocalIntegrationInventory.Envelope(LocalIntegrationInventory.Providers.Select(p => LocalIntegrationInventory.Unavailable(p.ToLowerInvariant(), p, "FAILED", "CONFIG_INVALID"))); }
        try { var details = source.Details(); extensions["hardwareDetails"] = details.Value is JsonObject detailsObject ? detailsObject.DeepClone() : HardwareDetails.Empty(details.Status == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED"); }
        catch { extensions["hardwareDetails"] = HardwareDetails.Empty("FAILED"); }
        // Each evidence block falls back to its type's Empty shape through Evidence.
        extensions["operationalEvidence"] = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["performance"] = Evidence(() => source.Performance(), (status, reason) => PerformanceEvidence.Empty(status, reason, default)),
            ["reliability"] = Evidence(() => source.Reliability(), (status, reason) => ReliabilityEvidence.Empty(status, reason, default)),
            ["networkQuality"] = Evidence(() => source.NetworkQuality(), (status, reason) => NetworkQualityEvidence.Empty(status, reason, default))
        };
        var inventory = new JsonObject();
        inventory["schemaVersion"] = 1;
        inventory["collectedAt"] = DateTimeOffset.UtcNow.ToString("O");
        inventory["sections"] = sections;
        inventory["facts"] = facts;
        inventory["extensions"] = extensions;
        // Runs last so it sees the complete inventory, including all extensions.
        OperationalEvidenceBudget.Apply(inventory);
        return inventory;
    }

    /// <summary>
    /// Returns a clone of the fact's object value. Otherwise it calls the fallback with UNSUPPORTED
    /// or FAILED and the fact's reason, defaulting to COLLECTION_ERROR. A throw gives FAILED with
    /// COLLECTION_ERROR.
    /// </summary>
    internal static JsonObject Evidence(Func<WindowsInventoryFact> read, Func<string, string, JsonObject> fallback)
    {
        try
        {
            var fact = read();
            return fact.Value is JsonObject value ? (JsonObject)value.DeepClone() : fallback(fact.Status == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED", fact.Reason ?? "COLLECTION_ERROR");
        }
        catch
        {
            return fallback("FAILED", "COLLECTION_ERROR");
        }
    }

    private IReadOnlyList<WindowsInventoryFact> SecurityFromAssessment(JsonArray observations)
    {
        // A joint assessment is invalid when any declared row is missing or ambiguous, so no member is exposed as a successful collector fact.
        var rows = observations.OfType<JsonObject>().Where(o => o["key"] is JsonValue v && v.TryGetValue<string>(out _)).GroupBy(o => o["key"]!.GetValue<string>()).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

        // A row is usable only when its status is OBSERVED and its value is present and is not the
        // string UNKNOWN; non-string values such as booleans or objects pass the last check.
        static bool valid(JsonObject row) => row["assessmentStatus"]?.GetValue<string>() == "OBSERVED" && row["value"] is not null && (row["value"] is not JsonValue text || !text.TryGetValue<string>(out var value) || value != "UNKNOWN");
        // The parameter named source is the assessment row key and shadows the field inside this
        // function. Missing rows, including keys dropped for appearing twice, give
        // COLLECTION_ERROR; unusable rows keep their safeReason, with NOT_APPLICABLE renamed
        // NOT_SUPPORTED.
        WindowsInventoryFact Read(string key, string provider, string source)
        {
            if (!rows.TryGetValue(source, out var row))
                return WindowsInventoryFact.Unknown(key, provider, "COLLECTION_ERROR", source);
            var reason = row["safeReason"]?.GetValue<string>() ?? "PROVIDER_UNAVAILABLE";
            if (!valid(row))
                return WindowsInventoryFact.Unknown(key, provider, reason is "NOT_APPLICABLE" ? "NOT_SUPPORTED" : reason, source);
            return new WindowsInventoryFact(key, row["value"]!.DeepClone(), provider, "OBSERVED", null, source);
        }
        var firewall = Read("security.firewallService", "wmi_or_windows_api", "firewall.service.state");
        var domain = Read("security.domainFirewallEnabled", "windows_api", "firewall.domain.enabled");
        var priv = Read("security.privateFirewallEnabled", "windows_api", "firewall.private.enabled");
        var publicProfile = Read("security.publicFirewallEnabled", "windows_api", "firewall.public.enabled");
        IReadOnlyList<WindowsInventoryFact> firewallValues = [domain, priv, publicProfile];
        // Known only when all three profiles were observed, and true only if every profile value
        // is true; for example, domain true, private true and public false gives a known false. A
        // non-boolean profile value makes GetValue throw, which empties the whole section through
        // AddSection.
        var firewallEnabled = firewallValues.All(f => f.Status == "OBSERVED")
            ? WindowsInventoryFact.Known("security.firewallEnabled", firewallValues.All(f => f.Value!.GetValue<bool>()), "windows_api", "firewall.domain.enabled+firewall.private.enabled+firewall.public.enabled")
            : WindowsInventoryFact.Unknown("security.firewallEnabled", "windows_api", "PROVIDER_UNAVAILABLE");
        var antivirusProducts = Read("security.antivirusProducts", "windows_security_center_or_registry", "antivirus.products");
        var antivirusEnabled = Read("security.antivirusEnabled", "windows_security_center_or_wmi", "antivirus.enabled");
        var antivirusRealtime = Read("security.antivirusRealtime", "windows_security_center_or_wmi", "antivirus.realtime");
        WindowsInventoryFact bitlocker;
        // BitLocker is the one security fact taken straight from the inventory source instead of
        // the assessment rows.
        try { bitlocker = source.BitLockerDrives(); }
        catch { bitlocker = WindowsInventoryFact.Unknown("security.bitlockerDrives", "wmi", "PROVIDER_UNAVAILABLE"); }
        // This order need not match Keys["SECURITY"], since AddSection reorders facts by key.
        return [firewall, domain, priv, publicProfile, firewallEnabled, antivirusProducts, antivirusEnabled, antivirusRealtime, bitlocker, Read("security.secureBootEnabled", "registry", "endpoint.boot.secure_boot"), Read("security.tpmPresent", "wmi", "endpoint.tpm.present"), Read("security.tpmVersion", "wmi", "endpoint.tpm.version"), Read("security.rdpEnabled", "registry", "access.rdp.enabled"), Read("security.smb1Enabled", "wmi", "access.smb1.enabled"), Read("security.windowsUpdateService", "wmi_or_windows_api", "windows_update.service.state"), Read("security.lastSecurityUpdate", "windows_api", "windows_update.last_security_update"), Read("security.pendingRestart", "registry", "windows_update.pending_reboot")];
    }
}
