/*
 * Strips data that newer extension versions added out of a JSON evidence inventory, changing it in
 * place, so that a receiver that supports only an older version gets a document it can read. Apply
 * runs a chain of removals from newest to oldest and returns as soon as it reaches the supported
 * version, so a lower version passes through more steps and loses everything added above it.
 * WithoutIntel and WithoutCoreTemp clean the hardwareTelemetry object and are called from that
 * chain. Both turn a SUCCESS status into PARTIAL when the sensor list ends up empty.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>Downgrades an evidence inventory to the extension version a receiver supports, preserving all other data.</summary>
public static class InventoryWireCompatibility
{
    public static void WithoutIntel(JsonObject telemetry)
    {
        var removed = false;
        // The same filter runs over both the sensor readings and the provider descriptions, so a
        // removed source leaves no trace in either list.
        foreach (var key in new[] { "sensors", "providers" })
        {
            // A missing key, or a value that is not an array, is skipped rather than created.
            if (telemetry[key] is not JsonArray values) continue;
            // The loop runs backwards so that RemoveAt never shifts an element that is still to be
            // visited. With five items, removing index 2 moves items 3 and 4 down, but both have
            // already been checked.
            for (var index = values.Count - 1; index >= 0; index--)
                if (values[index]?["source"]?.GetValue<string>() == "intel_igcl")
                {
                    values.RemoveAt(index);
                    removed = true;
                }
        }

        // The status is touched only if this call removed an Intel entry and left the sensor array
        // present and empty. A telemetry object with no sensors array keeps its status.
        if (!removed || telemetry["sensors"] is not JsonArray sensors || sensors.Count != 0) return;
        // Only SUCCESS is downgraded, so a FAILED or PARTIAL status stays as it was.
        if (telemetry["status"]?.GetValue<string>() != "SUCCESS") return;
        telemetry["status"] = "PARTIAL";
        // This replaces any existing warnings array with a single entry rather than appending to
        // it.
        telemetry["warnings"] = new JsonArray("SENSORS_UNAVAILABLE");
    }

    public static void WithoutCoreTemp(JsonObject telemetry)
    {
        foreach (var key in new[] { "sensors", "providers" })
        {
            if (telemetry[key] is not JsonArray values) continue;
            for (var index = values.Count - 1; index >= 0; index--)
                if (values[index]?["source"]?.GetValue<string>() == "core_temp_shmem") values.RemoveAt(index);
        }

        // There is no removal flag here, so a SUCCESS telemetry whose sensor list was already
        // empty is also turned into PARTIAL.
        if (telemetry["sensors"] is not JsonArray sensors || sensors.Count != 0) return;
        if (telemetry["status"]?.GetValue<string>() != "SUCCESS") return;
        telemetry["status"] = "PARTIAL";
        telemetry["warnings"] = new JsonArray("SENSORS_UNAVAILABLE");
    }

    /// <summary>
    /// The inventory is mutated in place. Each step that reads provider, profile, protocol or
    /// source expects a string or nothing there, because GetValue&lt;string&gt; throws on other
    /// JSON value kinds.
    /// </summary>
    public static void Apply(JsonObject inventory, int supportedExtensionVersion)
    {
        // The Core Temp step sits outside the early-return chain: it runs for every version below
        // 31, including 30, and it runs before the return below.
        if (supportedExtensionVersion < 31
            && inventory["extensions"]?["hardwareTelemetry"] is JsonObject coreTempTelemetry)
            WithoutCoreTemp(coreTempTelemetry);

        // Versions 30 and up stop here, so version 30 loses only the Core Temp sensors and version
        // 31 or higher is left untouched.
        if (supportedExtensionVersion >= 30) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray results)
            for (var index = results.Count - 1; index >= 0; index--)
                if (results[index]?["provider"]?.GetValue<string>() == "TCP_AVAILABILITY") results.RemoveAt(index);
        // For example, version 29 loses the Core Temp sensors and the TCP_AVAILABILITY results,
        // then returns here.
        if (supportedExtensionVersion == 29) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old29Results)
            for (var index = old29Results.Count - 1; index >= 0; index--)
                if (old29Results[index]?["provider"]?.GetValue<string>() == "RESTIC_VERIFY") old29Results.RemoveAt(index);
        if (supportedExtensionVersion == 28) return;
        // Version 27 and below lose the whole operationalEvidence object, not just individual
        // results.
        if (inventory["extensions"] is JsonObject old28Extensions)
            old28Extensions.Remove("operationalEvidence");
        if (supportedExtensionVersion == 27) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old27Results)
            for (var index = old27Results.Count - 1; index >= 0; index--)
                if (old27Results[index]?["data"]?["kind"]?.GetValue<string>() == "NETWORK_TOPOLOGY") old27Results.RemoveAt(index);
        if (supportedExtensionVersion == 26) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old26Results)
            for (var index = old26Results.Count - 1; index >= 0; index--)
                if (old26Results[index]?["provider"]?.GetValue<string>() == "MESHCENTRAL") old26Results.RemoveAt(index);
        if (supportedExtensionVersion == 25) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old25Results)
            for (var index = old25Results.Count - 1; index >= 0; index--)
                if (old25Results[index]?["provider"]?.GetValue<string>() == "MACRIUM_EXPORT") old25Results.RemoveAt(index);
        if (supportedExtensionVersion == 24) return;
        // The nvmeDetails field is removed both from each storage row and from that row's sources
        // object. Rows that are not JSON objects are ignored.
        if (inventory["extensions"]?["advancedHardware"]?["storageHealth"] is JsonArray oldStorage)
            foreach (var row in oldStorage.OfType<JsonObject>())
            {
                row.Remove("nvmeDetails");
                if (row["sources"] is JsonObject src) src.Remove("nvmeDetails");
            }
        if (supportedExtensionVersion == 23) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old23Results)
            for (var index = old23Results.Count - 1; index >= 0; index--)
                if (old23Results[index]?["provider"]?.GetValue<string>() == "ACRONIS_TASKS") old23Results.RemoveAt(index);
        if (supportedExtensionVersion == 22) return;
        // Intel sensors and providers are removed for version 21 and below.
        if (inventory["extensions"]?["hardwareTelemetry"] is JsonObject telemetryV22)
            WithoutIntel(telemetryV22);
        if (supportedExtensionVersion == 21) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray old21Results)
            for (var index = old21Results.Count - 1; index >= 0; index--)
                if (old21Results[index]?["provider"]?.GetValue<string>() == "NETBOX") old21Results.RemoveAt(index);
        if (supportedExtensionVersion == 20) return;
        // From this step on, some removals match on data.profile inside a result instead of on the
        // result's provider.
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray printerResults)
            for (var index = printerResults.Count - 1; index >= 0; index--)
            {
                var profile = printerResults[index]?["data"]?["profile"]?.GetValue<string>();
                if (profile is "PRINTER_GENERAL" or "PRINTER_SUPPLY") printerResults.RemoveAt(index);
            }
        if (supportedExtensionVersion == 19) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray neighborResults)
            for (var index = neighborResults.Count - 1; index >= 0; index--)
            {
                var profile = neighborResults[index]?["data"]?["profile"]?.GetValue<string>();
                if (profile is "LLDP_NEIGHBOR" or "CDP_NEIGHBOR") neighborResults.RemoveAt(index);
            }
        if (supportedExtensionVersion == 18) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray veeamResults)
            for (var index = veeamResults.Count - 1; index >= 0; index--)
                if (veeamResults[index]?["provider"]?.GetValue<string>() == "VEEAM_VBR") veeamResults.RemoveAt(index);
        if (supportedExtensionVersion == 17) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray qnapResults)
            for (var index = qnapResults.Count - 1; index >= 0; index--)
            {
                var profile = qnapResults[index]?["data"]?["profile"]?.GetValue<string>();
                if (profile is "QNAP_SYSTEM_EX" or "QNAP_VOLUME") qnapResults.RemoveAt(index);
            }
        if (supportedExtensionVersion == 16) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray forti16Results)
            for (var index = forti16Results.Count - 1; index >= 0; index--)
                if (forti16Results[index]?["data"]?["profile"]?.GetValue<string>() == "FORTIGATE_SYSTEM") forti16Results.RemoveAt(index);
        if (supportedExtensionVersion == 15) return;
        // These two SNMP steps match on data.protocol, dropping the SHA1 variant at version 14 and
        // below and the SHA256 variant at version 12 and below.
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray snmpV3Results)
            for (var index = snmpV3Results.Count - 1; index >= 0; index--)
                if (snmpV3Results[index]?["data"]?["protocol"]?.GetValue<string>() == "SNMP_V3_AUTH_PRIV_SHA1_AES128") snmpV3Results.RemoveAt(index);
        if (supportedExtensionVersion == 14) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray raidResults)
            for (var index = raidResults.Count - 1; index >= 0; index--)
                if (raidResults[index]?["data"]?["profile"]?.GetValue<string>() == "SYNOLOGY_RAID") raidResults.RemoveAt(index);
        if (supportedExtensionVersion == 13) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray snmpResults)
            for (var index = snmpResults.Count - 1; index >= 0; index--)
                if (snmpResults[index]?["data"]?["protocol"]?.GetValue<string>() == "SNMP_V3_AUTH_PRIV_SHA256_AES128") snmpResults.RemoveAt(index);
        if (supportedExtensionVersion == 12) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray diskResults)
            for (var index = diskResults.Count - 1; index >= 0; index--)
                if (diskResults[index]?["data"]?["profile"]?.GetValue<string>() == "SYNOLOGY_DISK") diskResults.RemoveAt(index);
        if (supportedExtensionVersion == 11) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray synologyResults)
            for (var index = synologyResults.Count - 1; index >= 0; index--)
                if (synologyResults[index]?["data"]?["profile"]?.GetValue<string>() == "SYNOLOGY_SYSTEM") synologyResults.RemoveAt(index);
        if (supportedExtensionVersion == 10) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray urBackupResults)
            for (var index = urBackupResults.Count - 1; index >= 0; index--)
                if (urBackupResults[index]?["provider"]?.GetValue<string>() == "URBACKUP") urBackupResults.RemoveAt(index);
        if (supportedExtensionVersion == 9) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray duplicatiResults)
            for (var index = duplicatiResults.Count - 1; index >= 0; index--)
                if (duplicatiResults[index]?["provider"]?.GetValue<string>() == "DUPLICATI") duplicatiResults.RemoveAt(index);
        if (supportedExtensionVersion == 8) return;
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray upsRfc1628Results)
            for (var index = upsRfc1628Results.Count - 1; index >= 0; index--)
                if (upsRfc1628Results[index]?["data"]?["profile"]?.GetValue<string>() == "UPS_RFC1628") upsRfc1628Results.RemoveAt(index);
        if (supportedExtensionVersion == 7) return;

        // Older receivers know neither the provider list nor NVIDIA sensors; an emptied sensor
        // list turns a SUCCESS into PARTIAL.
        if (inventory["extensions"]?["hardwareTelemetry"] is JsonObject telemetry)
        {
            // The provider list is removed as a whole, so the earlier per-source removals from
            // providers matter only to receivers at version 7 or above.
            _ = telemetry.Remove("providers");
            if (telemetry["sensors"] is JsonArray sensors)
            {
                for (var index = sensors.Count - 1; index >= 0; index--)
                    if (sensors[index]?["source"]?.GetValue<string>() == "nvidia_nvml")
                        sensors.RemoveAt(index);
                // Unlike WithoutIntel, the status flips here whenever the list is empty, even if
                // no NVIDIA sensor was removed. The warnings array is replaced.
                if (sensors.Count == 0 && telemetry["status"]?.GetValue<string>() == "SUCCESS")
                {
                    telemetry["status"] = "PARTIAL";
                    telemetry["warnings"] = new JsonArray("SENSORS_UNAVAILABLE");
                }
            }
        }

        if (supportedExtensionVersion == 6) return;
        // Version 5 and below also lose AMD sensors.
        if (inventory["extensions"]?["hardwareTelemetry"] is JsonObject telemetryV6
            && telemetryV6["sensors"] is JsonArray amdSensors)
        {
            var removedAmd = false;
            for (var index = amdSensors.Count - 1; index >= 0; index--)
                if (amdSensors[index]?["source"]?.GetValue<string>() == "amd_adl")
                {
                    amdSensors.RemoveAt(index);
                    removedAmd = true;
                }
            // Only an AMD removal that empties the list changes the status, and it is set to
            // PARTIAL whatever it was before, FAILED included.
            if (removedAmd && amdSensors.Count == 0)
            {
                telemetryV6["status"] = "PARTIAL";
                // Unlike the other telemetry steps, existing warnings are kept: the array is
                // created only when absent, and SENSORS_UNAVAILABLE is appended only if it is not
                // already there.
                JsonArray warnings = telemetryV6["warnings"] as JsonArray ?? new JsonArray();
                if (telemetryV6["warnings"] is null) telemetryV6["warnings"] = warnings;
                if (!warnings.Any(warning => warning?.GetValue<string>() == "SENSORS_UNAVAILABLE")) warnings.Add("SENSORS_UNAVAILABLE");
            }
        }
        if (supportedExtensionVersion == 5) return;

        // Version 4 and below drop every result whose provider is SNMP, which also covers the
        // SNMP-based profiles removed earlier.
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray snmpProviderResults)
            for (var index = snmpProviderResults.Count - 1; index >= 0; index--)
                if (snmpProviderResults[index]?["provider"]?.GetValue<string>() == "SNMP") snmpProviderResults.RemoveAt(index);

        if (supportedExtensionVersion == 4) return;

        // Replace the newer error code with its older equivalent after removing NUT results.
        if (inventory["extensions"]?["localIntegrations"]?["results"] is JsonArray localIntegrationResults)
        {
            // One backward pass both removes NUT results and renames the error code on the
            // remaining results. A result with errorCode TOOL_PERMISSION_UNSAFE leaves with
            // PERMISSION_REQUIRED.
            for (var index = localIntegrationResults.Count - 1; index >= 0; index--)
            {
                var provider = localIntegrationResults[index]?["provider"]?.GetValue<string>();
                if (provider == "NUT") localIntegrationResults.RemoveAt(index);
                else if (localIntegrationResults[index]?["errorCode"]?.GetValue<string>() == "TOOL_PERMISSION_UNSAFE")
                    localIntegrationResults[index]!["errorCode"] = "PERMISSION_REQUIRED";
            }
        }

        if (supportedExtensionVersion == 3) return;
        // Version 2 and below lose localIntegrations and hardwareDetails. By then their contents
        // have already been filtered by the steps above.
        if (inventory["extensions"] is JsonObject extensions)
        {
            _ = extensions.Remove("localIntegrations");
            _ = extensions.Remove("hardwareDetails");
        }

        if (supportedExtensionVersion == 2) return;
        // Version 1 keeps the extensions object but without advancedHardware, and skips the fact
        // rewriting below.
        if (supportedExtensionVersion == 1)
        {
            if (inventory["extensions"] is JsonObject old1Extensions) old1Extensions.Remove("advancedHardware");
            return;
        }

        // This point is reached only for versions of 0 or below, which get no extensions at all
        // and have their hardware facts reshaped.
        inventory.Remove("extensions");
        if (inventory["facts"] is not JsonArray facts) return;
        foreach (var fact in facts.OfType<JsonObject>())
        {
            var key = fact["key"]?.GetValue<string>();
            // Only the physical disk and volume facts are rewritten; every other fact passes
            // through unchanged.
            if (key is not ("hardware.physicalDisks" or "hardware.volumes")) continue;
            // A PARTIAL fact becomes UNKNOWN with a null value and the reason COLLECTION_ERROR,
            // and its items are not trimmed.
            if (fact["status"]?.GetValue<string>() == "PARTIAL")
            {
                // Downgrade a partial fact to an unresolved fact without a value.
                fact["status"] = "UNKNOWN";
                fact["value"] = null;
                fact["reason"] = "COLLECTION_ERROR";
                continue;
            }
            if (fact["value"] is not JsonArray values) continue;
            // Each object in the value array loses its newer fields. A physical disk row keeps its
            // other fields but loses diskNumber, serial, isSystemDisk and mediaSource.
            foreach (var item in values.OfType<JsonObject>())
                foreach (var field in key == "hardware.physicalDisks"
                    ? new[] { "diskNumber", "serial", "isSystemDisk", "mediaSource" }
                    : new[] { "isSystemVolume", "diskNumbers" })
                    item.Remove(field);
        }
        if (inventory["sections"] is not JsonArray sections) return;
        // The hardware facts are selected after the rewrite above, so facts turned to UNKNOWN
        // count in the new status. A fact with no key yields null from StartsWith, and the
        // comparison with true leaves it out.
        var hardwareFacts = facts.OfType<JsonObject>().Where(f => f["key"]?.GetValue<string>().StartsWith("hardware.") == true).ToArray();
        // SingleOrDefault throws if two sections are named HARDWARE. When there is no hardware
        // fact, the section status is left as it was. For example, facts OBSERVED and UNKNOWN give
        // PARTIAL, all UNKNOWN give FAILED, and all UNSUPPORTED give UNSUPPORTED.
        if (sections.OfType<JsonObject>().SingleOrDefault(section => section["name"]?.GetValue<string>() == "HARDWARE") is { } hardwareSection && hardwareFacts.Length > 0)
            // Recompute the HARDWARE status over the remaining hardware facts.
            hardwareSection["status"] = hardwareFacts.All(f => f["status"]?.GetValue<string>() == "OBSERVED") ? "SUCCESS"
                : hardwareFacts.All(f => f["status"]?.GetValue<string>() == "UNSUPPORTED") ? "UNSUPPORTED"
                : hardwareFacts.Any(f => f["status"]?.GetValue<string>() is "OBSERVED" or "PARTIAL") ? "PARTIAL" : "FAILED";
    }
}
