/*
 * Tests for the integration parsers and projections, each fed an in-memory input: the Restic,
 * smartctl and network-provider argument builders, a Macrium CSV export, Kopia snapshot JSON, the
 * shared text, time and count filters, and a smartctl reply passed through the collector. A
 * smartctl reply is then rewrapped as a bundled snapshot and checked against the cache validation.
 * Refused inputs surface as InvalidDataException, with the error code as the message.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class IntegrationParserTests
{
    [Fact]
    public void ArgumentsAreTheReviewedInvocations()
    {
        // Restic for host "pc-1" gets this exact argument vector, with the host placed after
        // --host and a fixed --latest 8.
        Assert.Equal(["--json", "--no-cache", "--no-lock", "snapshots", "--host", "pc-1", "--latest", "8"], ReadOnlyIntegrationToolRunner.Arguments(Fixtures.Restic, "pc-1"));
        // The configured disk number becomes the last argument: disk 3 gives /dev/pd3.
        Assert.Equal("/dev/pd3", ReadOnlyIntegrationToolRunner.Arguments(Fixtures.Smartctl(3), "pc-1")[^1]);
        // A host value shaped like an option is refused, so it can never be read as a flag.
        Assert.Equal("CONFIG_INVALID", Assert.Throws<InvalidDataException>(() => ReadOnlyIntegrationToolRunner.Arguments(Fixtures.Restic, "--host")).Message);
        // NUT is a network provider with no command line, so asking for its arguments is a
        // configuration error.
        Assert.Equal("CONFIG_INVALID", Assert.Throws<InvalidDataException>(() => ReadOnlyIntegrationToolRunner.Arguments(Fixtures.Network("NUT"), "pc-1")).Message);
    }

    [Fact]
    public void MacriumCsvProjectsAndParsesBack()
    {
        // The header quotes each column name while the rows below do not, so the parser must
        // accept both forms.
        var header = string.Join(",", MacriumExportProjection.Columns.Select(c => "\"" + c + "\""));
        // Only four columns get values; every other column stays empty.
        string Row(string computer, string success) => string.Join(",", MacriumExportProjection.Columns.Select(c => c switch
        {
            "Site Name" => "Office", "Computer" => computer, "Last Backup Success" => success, "Last Backup Fail" => "yesterday", _ => ""
        }));
        var now = DateTimeOffset.UtcNow;
        var success = now.AddHours(-2).ToString("O");
        // Another computer's row comes first and this host's name is upper-cased, so the match has
        // to skip rows and ignore case.
        var csv = header + "\r\n" + Row("other-pc", success) + "\r\n" + Row(Fixtures.Host.ToUpperInvariant(), success) + "\r\n";
        var projected = MacriumExportProjection.Project(csv, "Office", Fixtures.Host, now.AddHours(-1), now);
        // The success time is passed on as the same ISO-8601 string.
        Assert.Equal(success, projected["timestamps"]!["lastBackupSuccessAt"]!["value"]!.GetValue<string>());
        // "yesterday" is not a timestamp, so that field is marked UNSUPPORTED_FORMAT instead of
        // failing the row; one such field makes the whole projection PARTIAL.
        Assert.Equal("UNSUPPORTED_FORMAT", projected["timestamps"]!["lastBackupFailAt"]!["status"]!.GetValue<string>());
        Assert.Equal("PARTIAL", projected["status"]!.GetValue<string>());
        // Parsing the projection back gives a deep-equal result, so projection and parse agree on
        // every field.
        Assert.True(JsonNode.DeepEquals(projected, MacriumExportProjection.Parse(projected, "Office", Fixtures.Host, now)));
        // A stored status that the fields don't support is refused on parse, so a SUCCESS written
        // over PARTIAL throws.
        projected["status"] = "SUCCESS";
        Assert.Throws<InvalidDataException>(() => MacriumExportProjection.Parse(projected, "Office", Fixtures.Host, now));
        // No row names "third-pc", so the projection fails as an identity mismatch; a null fourth
        // argument is accepted.
        Assert.Equal("DEVICE_IDENTITY_MISMATCH", Assert.Throws<InvalidDataException>(() => MacriumExportProjection.Project(csv, "Office", "third-pc", null, now)).Message);
    }

    [Fact]
    public void KopiaSnapshotsKeepThisHostAndDropConflictingCopies()
    {
        var now = DateTimeOffset.UtcNow;
        // Each snapshot started two hours ago and ended one hour ago; only the host, the id and
        // the error count vary.
        JsonObject Snapshot(string id, string host, int errors) => new()
        {
            ["id"] = id, ["source"] = new JsonObject { ["host"] = host }, ["startTime"] = now.AddHours(-2).ToString("O"), ["endTime"] = now.AddHours(-1).ToString("O"),
            ["stats"] = new JsonObject { ["fileCount"] = 3, ["totalSize"] = 100, ["errorCount"] = errors, ["ignoredErrorCount"] = 0 }
        };
        // The other host's snapshot is not counted as observed; it is tallied in
        // otherHostsExcluded.
        var clean = SnapshotBackupInventory.Parse("KOPIA", new JsonArray(Snapshot("k1", Fixtures.Host, 0), Snapshot("k2", "other", 0)), Fixtures.Host, now);
        Assert.Equal(("SUCCESS", 1, 1), (clean["status"]!.GetValue<string>(), clean["observedSnapshotCount"]!.GetValue<int>(), clean["otherHostsExcluded"]!.GetValue<int>()));
        // Zero errors gives a COMPLETE_SNAPSHOT.
        Assert.Equal("COMPLETE_SNAPSHOT", clean["snapshots"]![0]!["state"]!.GetValue<string>());
        // Two rows share id k1 with different error counts, and k3 has one error.
        var conflict = SnapshotBackupInventory.Parse("KOPIA", new JsonArray(Snapshot("k1", Fixtures.Host, 0), Snapshot("k1", Fixtures.Host, 2), Snapshot("k3", Fixtures.Host, 1)), Fixtures.Host, now);
        // Three rows for this host give one observed snapshot and one prevented duplicate, and the
        // result drops to PARTIAL.
        Assert.Equal(("PARTIAL", 1, 1), (conflict["status"]!.GetValue<string>(), conflict["observedSnapshotCount"]!.GetValue<int>(), conflict["duplicatesPrevented"]!.GetValue<int>()));
        Assert.Equal("INCOMPLETE", conflict["snapshots"]![0]!["state"]!.GetValue<string>());
        // An unknown provider name is refused even with an empty list.
        Assert.Throws<InvalidDataException>(() => SnapshotBackupInventory.Parse("BORG", new JsonArray(), Fixtures.Host, now));
    }

    [Fact]
    public void ProjectionRules()
    {
        var now = DateTimeOffset.UtcNow;
        // Text is trimmed at both ends.
        Assert.Equal("Office PC", IntegrationProjection.Text(JsonValue.Create("  Office PC ")));
        // Text shaped like a key assignment is dropped to null instead of being passed on.
        Assert.Null(IntegrationProjection.Text(JsonValue.Create("api_key=abc")));
        Assert.NotNull(IntegrationProjection.Time(JsonValue.Create(now.AddMinutes(-1).ToString("O")), now));
        // A timestamp without a UTC offset is refused.
        Assert.Null(IntegrationProjection.Time(JsonValue.Create("2026-01-01T10:00:00"), now));
        // A time five minutes ahead of now is refused.
        Assert.Null(IntegrationProjection.Time(JsonValue.Create(now.AddMinutes(5).ToString("O")), now));
        Assert.Equal(5, IntegrationProjection.Count(JsonNode.Parse("5")));
        // Count takes only JSON numbers, so the string "5" gives null.
        Assert.Null(IntegrationProjection.Count(JsonValue.Create("5")));
        // 2^53 is refused even though it is a whole JSON number.
        Assert.Null(IntegrationProjection.Count(JsonNode.Parse("9007199254740992")));
        // Counter takes a decimal string and returns it unchanged; 2^128−1 is accepted and 2^128
        // on the next line is not.
        Assert.Equal("340282366920938463463374607431768211455", IntegrationProjection.Counter(JsonValue.Create("340282366920938463463374607431768211455")));
        Assert.Null(IntegrationProjection.Counter(JsonValue.Create("340282366920938463463374607431768211456")));
    }

    [Fact]
    public async Task SmartctlRowPassesTheCacheValidation()
    {
        // A healthy NVMe reply for /dev/pd0 with exit status 0.
        var json = """
            {"smartctl":{"exit_status":0},"device":{"name":"/dev/pd0"},"model_name":"ZR NVMe 1TB","serial_number":"S1","firmware_version":"1.0",
             "nvme_total_capacity":1000204886016,"smart_status":{"passed":true},"temperature":{"current":38},"power_on_time":{"hours":1200},
             "power_cycle_count":80,"nvme_smart_health_information_log":{"critical_warning":0,"available_spare":100,"percentage_used":2,
             "unsafe_shutdowns":3,"media_errors":0,"num_err_log_entries":12}}
            """;
        // The stub runner returns exit code 0 and this JSON for the disk-0 tool.
        var envelope = await new ToolIntegrationCollector(Runner.Returns(0, json)).Collect([Fixtures.Smartctl(0)], Fixtures.Host, CancellationToken.None);
        var row = (JsonObject)envelope["results"]![0]!;
        Assert.Equal("SUCCESS", row["status"]!.GetValue<string>());
        // Power-on hours come out as the string "1200", not as a number.
        Assert.Equal("1200", row["data"]!["powerOnHours"]!.GetValue<string>());
        // The collector's row, wrapped as a bundled snapshot for this host, must pass the same
        // validation that cached snapshots go through.
        var snapshot = new BundledSmartSnapshot(1, Fixtures.Host, DateTimeOffset.UtcNow, [row]);
        Assert.Null(BundledSmartctl.ValidationFailure(snapshot, DateTimeOffset.UtcNow, Fixtures.Host));
        // The reply names /dev/pd0, so parsing it as disk 1 is an identity mismatch.
        Assert.Equal("DEVICE_IDENTITY_MISMATCH", Assert.Throws<InvalidDataException>(() => SmartctlInventory.Parse(JsonNode.Parse(json), 1)).Message);
        // Only the exit status differs from the passing case, and the result drops to PARTIAL.
        Assert.Equal("PARTIAL", SmartctlInventory.Parse(JsonNode.Parse(json.Replace("\"exit_status\":0", "\"exit_status\":4")), 0)["status"]!.GetValue<string>());
    }
}
