/*
 * Tests ScannerDiskPresentation in two parts. Read pulls the physical-disk list out of an
 * inventory's facts array, and Type and Capacity turn one disk into tile text. The Fact helper
 * builds a hardware.physicalDisks fact holding one fully described disk and one whose name, system
 * flag and size are null.
 */
using System.Text.Json.Nodes;
using ZennoRio.Security.Scanner;

namespace ZennoRio.Tests.Scanner;

public class ScannerDiskPresentationTests
{
    static JsonObject Fact(string status) => new()
    {
        ["key"] = "hardware.physicalDisks", ["status"] = status,
        ["value"] = new JsonArray(
            new JsonObject { ["name"] = "Samsung 980", ["isSystemDisk"] = true, ["busType"] = "NVME", ["mediaType"] = "SSD", ["capacityBytes"] = 512110190592 },
            new JsonObject { ["name"] = null, ["isSystemDisk"] = null, ["busType"] = "SATA", ["mediaType"] = "HDD", ["capacityBytes"] = null })
    };

    static JsonObject Inventory(params JsonObject[] facts) => new() { ["facts"] = new JsonArray(facts) };

    [Fact]
    public void ReadsTheOneConfirmedFact()
    {
        // A PARTIAL fact is still read; a null system flag becomes false, while a null name and
        // capacity stay null.
        Assert.Equal([new ScannerPhysicalDisk("Samsung 980", true, "NVME", "SSD", 512110190592), new ScannerPhysicalDisk(null, false, "SATA", "HDD", null)], ScannerDiskPresentation.Read(Inventory(Fact("PARTIAL"))));
        // Two facts with the same key give an empty list even when each is OBSERVED; an UNKNOWN
        // status or a null inventory also gives an empty list.
        Assert.Empty(ScannerDiskPresentation.Read(Inventory(Fact("OBSERVED"), Fact("OBSERVED"))));
        Assert.Empty(ScannerDiskPresentation.Read(Inventory(Fact("UNKNOWN"))));
        Assert.Empty(ScannerDiskPresentation.Read(null));
    }

    /// <summary>
    /// Capacity uses decimal units with the locale's separator: 1,500,000,000,000 bytes is "1,5 TB"
    /// for SRB and "1.5 TB" for ENG. 512,110,190,592 bytes rounds to "512 GB", and zero bytes gives
    /// null. Type shows an NVME bus as "NVMe" and otherwise uses the media type, so USB with no
    /// media type gives null.
    /// </summary>
    [Theory]
    [InlineData("NVME", "SSD", 512110190592L, "MNE", "NVMe", "512 GB")]
    [InlineData("SATA", "SSD", 1_500_000_000_000L, "SRB", "SSD", "1,5 TB")]
    [InlineData("SATA", "HDD", 1_500_000_000_000L, "ENG", "HDD", "1.5 TB")]
    [InlineData("USB", null, 2_000_398_934_016L, "ENG", null, "2 TB")]
    [InlineData("SATA", "HDD", 0L, "MNE", "HDD", null)]
    public void TileText(string bus, string? media, long bytes, string locale, string? type, string? capacity)
    {
        var disk = new ScannerPhysicalDisk("Disk", false, bus, media, bytes);
        Assert.Equal((type, capacity), (ScannerDiskPresentation.Type(disk), ScannerDiskPresentation.Capacity(disk, locale)));
    }
}
