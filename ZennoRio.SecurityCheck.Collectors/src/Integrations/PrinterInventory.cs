/*
 * Builds and recognizes the exact SNMP OIDs read from a printer for two profiles: general columns
 * for a single row index, and supply columns for a two-part index. ValidRow checks an index
 * against its profile, and Fields appends it to fixed column prefixes with each field's type and
 * limits. Definition maps a returned OID back to its field by matching the prefix and rechecking
 * the index, and ValidEnum narrows two supply values further.
 */
namespace ZennoRio.SecurityCheck.Collectors.Integrations;

using System.Text.RegularExpressions;

/// <summary>Printer/print/MFP rows come from mixed physical tables.</summary>
public static class PrinterInventory
{
    public static bool IsProfile(string? profile) => profile is "PRINTER_GENERAL" or "PRINTER_SUPPLY";

    /// <summary>
    /// Non-printer profiles must have no row. General rows take one part up to int.MaxValue, and
    /// supply rows take two parts, the second up to 65535. Zero and leading zeros fail the pattern,
    /// so "1.3" suits only supply and "01" suits neither.
    /// </summary>
    public static bool ValidRow(string? profile, string? row)
    {
        if (!IsProfile(profile)) return row is null;
        if (row is null || row.Length > 22
            || !Regex.IsMatch(row, @"\A[1-9][0-9]*(?:\.[1-9][0-9]*)?\z")) return false;
        var parts = row.Split('.');
        return parts.Length == (profile == "PRINTER_GENERAL" ? 1 : 2)
            && parts.Select((s,i) => ulong.TryParse(s,System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
                && n <= (i == 0 ? (ulong)int.MaxValue : 65535UL)).All(v => v);
    }

    /// <summary>
    /// Reads standard host-resources and printer-MIB columns at one exact index; an invalid row
    /// throws CONFIG_INVALID.
    /// </summary>
    public static IReadOnlyList<SnmpInventory.Field> Fields(string? profile, string? row)
    {
        if (!ValidRow(profile, row) || row is null)
            throw new InvalidDataException("CONFIG_INVALID");
        // The row follows the column number, so row 1 gives 1.3.6.1.2.1.25.3.2.1.2.1 for the
        // device type.
        if (profile == "PRINTER_GENERAL") return Array.AsReadOnly<SnmpInventory.Field>(
        [
            new("printerDeviceType", "1.3.6.1.2.1.25.3.2.1.2." + row, "OID", 0, int.MaxValue, 200),
                new("printerDeviceDescription", "1.3.6.1.2.1.25.3.2.1.3." + row, "TEXT", 0, int.MaxValue, 200),
                new("printerDeviceStatus", "1.3.6.1.2.1.25.3.2.1.5." + row, "INTEGER", 1, 5, 200),
                // Exact scalar OIDs rather than walks.
                new("printerStatus", "1.3.6.1.2.1.25.3.5.1.1." + row, "INTEGER", 1, 5, 200),
                new("printerDetectedErrors", "1.3.6.1.2.1.25.3.5.1.2." + row, "OCTETS", 1, 16, 200),
                new("printerName", "1.3.6.1.2.1.43.5.1.1.16." + row, "TEXT", 0, int.MaxValue, 127),
                new("printerSerial", "1.3.6.1.2.1.43.5.1.1.17." + row, "TEXT", 0, int.MaxValue, 200)
        ]);
        // Supply row "1.3" gives 1.3.6.1.2.1.43.11.1.1.9.1.3 for the supply level.
        return Array.AsReadOnly<SnmpInventory.Field>(
        [
            new("printerSupplyMarkerIndex", "1.3.6.1.2.1.43.11.1.1.2." + row, "INTEGER", 0, 65535, 200),
            new("printerSupplyClass", "1.3.6.1.2.1.43.11.1.1.4." + row, "INTEGER", 1, 4, 200),
            new("printerSupplyType", "1.3.6.1.2.1.43.11.1.1.5." + row, "INTEGER", 1, 34, 200),
            new("printerSupplyDescription", "1.3.6.1.2.1.43.11.1.1.6." + row, "OCTETS", 1, 200, 200),
            new("printerSupplyUnit", "1.3.6.1.2.1.43.11.1.1.7." + row, "INTEGER", 1, 19, 200),
            new("printerSupplyCapacity", "1.3.6.1.2.1.43.11.1.1.8." + row, "SIGNED_INTEGER", -2, int.MaxValue, 200),
                new("printerSupplyLevel", "1.3.6.1.2.1.43.11.1.1.9." + row, "SIGNED_INTEGER", -3, int.MaxValue, 200)
        ]);
    }

    /// <summary>
    /// This is narrower than the ranges in Fields: class 2 and units 5, 6, 9 and 10 are refused,
    /// and other keys always pass.
    /// </summary>
    public static bool ValidEnum(string key, long value) => key switch
    {
        "printerSupplyClass" => value is 1 or 3 or 4,
        "printerSupplyUnit" => value is >= 1 and <= 4 or >= 7 and <= 8 or >= 11 and <= 19,
        _ => true
    };

    public static SnmpInventory.Field? Definition(string oid)
    {
        // Columns 2 and 4 to 9 are exactly the seven supply fields. If the pattern matches but the
        // row fails ValidRow, the general pattern below cannot match either, so the result is
        // null.
        var supply = Regex.Match(oid,
            @"\A1\.3\.6\.1\.2\.1\.43\.11\.1\.1\.(?:2|[4-9])\.([0-9]+\.[0-9]+)\z");
        if (supply.Success && ValidRow("PRINTER_SUPPLY", supply.Groups[1].Value))
            return Fields("PRINTER_SUPPLY", supply.Groups[1].Value).Single(f => f.Oid == oid);
        var value = Regex.Match(oid,
            @"\A(?:1\.3\.6\.1\.2\.1\.25\.3\.2\.1\.[235]|1\.3\.6\.1\.2\.1\.25\.3\.5\.1\.[12]|1\.3\.6\.1\.2\.1\.43\.5\.1\.1\.1[67])\.([0-9]+)\z");
        // Unrecognized OIDs, or indexes like 0 that the pattern allows but ValidRow refuses,
        // return null; a match finds exactly one field.
        if (!value.Success || !ValidRow("PRINTER_GENERAL", value.Groups[1].Value)) return null;
        return Fields("PRINTER_GENERAL", value.Groups[1].Value).Single(f => f.Oid == oid);
    }
}
