/*
 * Sensor telemetry is checked from single readings up. Sanitize filters one sensor, Part builds
 * one provider's result, and Merge joins parts by a fixed source slot. The CPU temperature
 * producer, its cache check, reading selection and the shared-memory parser are driven through
 * injected delegates and byte buffers.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Inventory;

public class SensorTelemetryTests
{
    /// <summary>
    /// A reference NVML GPU sensor that Sanitize accepts unchanged; the cases below each vary one
    /// field of it.
    /// </summary>
    private static readonly HardwareSensor Gpu = new("GeForce RTX 4070 [PCI 01:00.0]", "GPU core · NVML", "TEMPERATURE", 48, "C", "nvidia_nvml");

    [Fact]
    public void SanitizeKeepsOnlyKnownSensors()
    {
        Assert.Equal(Gpu, HardwareTelemetry.Sanitize(Gpu));
        Assert.Equal(Gpu with { Name = "GPU memory load · NVML", Kind = "LOAD", Unit = "%" }, HardwareTelemetry.Sanitize(Gpu with { Name = "GPU memory load · NVML", Kind = "LOAD", Unit = "%" }));
        // Sanitize returns null for an unknown sensor name, a bare hardware name, a source other
        // than NVML, or a unit that does not fit the kind. An out-of-range value of 250 keeps the
        // sensor but nulls its value.
        Assert.Null(HardwareTelemetry.Sanitize(Gpu with { Name = "GPU hotspot · NVML" }));
        Assert.Null(HardwareTelemetry.Sanitize(Gpu with { Hardware = "GeForce" }));
        Assert.Null(HardwareTelemetry.Sanitize(Gpu with { Source = "windows_api" }));
        Assert.Null(HardwareTelemetry.Sanitize(Gpu with { Unit = "%" }));
        Assert.Null(HardwareTelemetry.Sanitize(Gpu with { Value = 250 })!.Value);
    }

    [Fact]
    public void PartsMergeBySourcePosition()
    {
        // SENSORS_UNAVAILABLE maps to NOT_CONFIGURED and NOT_SUPPORTED to UNSUPPORTED. A sensor
        // without a value makes the part PARTIAL, and an unknown source throws ArgumentException.
        var cpu = HardwareTelemetry.Part("windows_api", [], 12.5, null);
        var lhm = HardwareTelemetry.Part("librehardwaremonitor", [], null, "SENSORS_UNAVAILABLE");
        var amd = HardwareTelemetry.Part("amd_adl", [], null, "NOT_SUPPORTED");
        var nvidia = HardwareTelemetry.Part("nvidia_nvml", [Gpu], null, null);
        Assert.Equal("NOT_CONFIGURED", lhm.Value!["status"]!.GetValue<string>());
        Assert.Equal("UNSUPPORTED", amd.Value!["status"]!.GetValue<string>());
        Assert.Equal("SUCCESS", nvidia.Value!["status"]!.GetValue<string>());
        Assert.Equal("PARTIAL", HardwareTelemetry.Part("nvidia_nvml", [Gpu with { Value = null }], null, null).Value!["status"]!.GetValue<string>());
        Assert.Throws<ArgumentException>(() => HardwareTelemetry.Part("other", [], null, null));

        // Merge takes cpuPercent from the windows_api part, gathers the sensors and lists
        // providers in slot order. The status is PARTIAL here because some providers are not
        // SUCCESS.
        var merged = HardwareTelemetry.Merge([cpu, lhm, amd, nvidia]).Value!;
        Assert.Equal(12.5, merged["cpuPercent"]!.GetValue<double>());
        Assert.Equal(48, merged["sensors"]![0]!["value"]!.GetValue<double>());
        Assert.Equal("PARTIAL", merged["status"]!.GetValue<string>());
        Assert.Equal(new[] { "windows_api", "librehardwaremonitor", "amd_adl", "nvidia_nvml" }, merged["providers"]!.AsArray().Select(p => p!["source"]!.GetValue<string>()));
        // A part in another source's slot keeps none of its sensors; missing slots fail.
        var misplaced = HardwareTelemetry.Merge([cpu, nvidia]).Value!;
        Assert.Empty(misplaced["sensors"]!.AsArray());
        Assert.Equal("FAILED", misplaced["providers"]![2]!["status"]!.GetValue<string>());

        // AttachSensors accepts the sensor parts without a windows_api part and exposes their
        // sensors under sensorTelemetry.
        var light = LightEndpointTelemetry.AttachSensors(LightEndpointTelemetry.Empty("agent-1", "COLLECTION_ERROR"), [lhm, amd, nvidia]);
        Assert.Equal("nvidia_nvml", light["sensorTelemetry"]!["sensors"]![0]!["source"]!.GetValue<string>());
    }

    [Fact]
    public async Task CpuTemperatureIsProducedUntilAWriteFailsOrCancel()
    {
        // The clock advances 5 seconds per call, and write returns false on its third call, which
        // ends Produce; each requested wait must be 5 seconds.
        var start = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        var written = new List<AgentCpuTemperatureSnapshot>();
        var tick = 0;
        await AgentCpuTemperatureRuntime.Produce(() => (55.5, null), s => { written.Add(s); return written.Count < 3; }, () => start.AddSeconds(5 * tick++),
            (d, _) => { Assert.Equal(TimeSpan.FromSeconds(5), d); return Task.CompletedTask; }, "HOST", CancellationToken.None);
        Assert.Equal(3, written.Count);
        Assert.Equal(start.AddSeconds(10), written[2].CollectedAt);
        // A snapshot stays valid for 20 seconds after CollectedAt, inclusive, and is never valid
        // when it carries an error.
        Assert.True(AgentCpuTemperatureCache.Valid(written[0], start.AddSeconds(20), "HOST"));
        Assert.False(AgentCpuTemperatureCache.Valid(written[0], start.AddSeconds(21), "HOST"));
        Assert.False(AgentCpuTemperatureCache.Valid(written[0] with { Error = "SENSORS_UNAVAILABLE" }, start, "HOST"));

        using var cancel = new CancellationTokenSource();
        var writes = 0;
        // The delay cancels the token and then waits. Produce returns normally after the single
        // write instead of throwing.
        await AgentCpuTemperatureRuntime.Produce(() => (null, "SENSORS_UNAVAILABLE"), _ => ++writes > 0, () => start,
            async (_, ct) => { cancel.Cancel(); await Task.Delay(Timeout.Infinite, ct); }, "HOST", cancel.Token);
        Assert.Equal(1, writes);
    }

    [Fact]
    public void CpuTemperatureSelectionPrefersThePackageReading()
    {
        // Without a package reading the highest core reading wins and GPU Core is ignored. A CPU
        // Package reading is preferred even over higher core values, and no CPU reading gives
        // null.
        Assert.Equal(67, CpuTemperatureSelection.Select([("Core #0", 61), ("Core #1", 67), ("GPU Core", 90)]));
        Assert.Equal(50, CpuTemperatureSelection.Select([("Core #1", 67), ("CPU Package", 50), ("Core (Tdie)", 160)]));
        Assert.Null(CpuTemperatureSelection.Select([("Core #0", null), ("Fan", 40)]));
    }

    [Fact]
    public void CoreTempSharedMemoryIsParsed()
    {
        // With the values at 1536 and 1540 set, the floats at 1544 and 1548 are read and reduce to
        // one sensor holding the higher value, 61.5.
        var bytes = new byte[CoreTempTelemetry.OriginalBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1536), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1540), 1);
        BitConverter.TryWriteBytes(bytes.AsSpan(1544), 55f);
        BitConverter.TryWriteBytes(bytes.AsSpan(1548), 61.5f);
        var (sensors, availability) = CoreTempTelemetry.Parse(bytes, false);
        Assert.Null(availability);
        Assert.Equal(61.5, Assert.Single(sensors).Value);
        Assert.NotNull(HardwareTelemetry.Sanitize(sensors[0]));

        // Distance to tjMax: 100 - 35 = 65; a second reading past tjMax is dropped.
        bytes[2685] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1024), 100);
        BitConverter.TryWriteBytes(bytes.AsSpan(1544), 35f);
        BitConverter.TryWriteBytes(bytes.AsSpan(1548), 120f);
        (sensors, availability) = CoreTempTelemetry.Parse(bytes, false);
        Assert.Equal(65, Assert.Single(sensors).Value);
        Assert.Equal("SENSOR_VALUES_UNAVAILABLE", availability);

        // Setting byte 2684 makes the data NOT_SUPPORTED, and a true second argument reports
        // SENSOR_PROVIDER_FAILED instead.
        bytes[2684] = 1;
        Assert.Equal("NOT_SUPPORTED", CoreTempTelemetry.Parse(bytes, false).Availability);
        Assert.Equal("SENSOR_PROVIDER_FAILED", CoreTempTelemetry.Parse(bytes, true).Availability);
    }
}
