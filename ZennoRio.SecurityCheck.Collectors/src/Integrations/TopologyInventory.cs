/*
 * Defines a fixed set of SNMP objects for reading LLDP and CDP neighbor table rows, and separately
 * checks raw bytes for text that looks like a credential. ValidRow checks every row index. Fields
 * builds the per-row field list only after that check passes. Definition goes the other way: it
 * matches an OID against four patterns, rebuilds a row index, checks it with ValidRow, and picks
 * the single field with that exact OID from Fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>Fixed-shape passive LLDP and CDP inventory profiles.</summary>
public static class TopologyInventory
{
    public static bool CredentialText(byte[] bytes)
    {
        // The decoder is strict, so invalid UTF-8 throws instead of being replaced. The pattern
        // needs a keyword followed by optional whitespace and then ':' or '='. Because of the '.?'
        // pattern, "api_key=" and "apikey:" both match.
        try
        {
            return Regex.IsMatch(new UTF8Encoding(false, true).GetString(bytes),
                @"(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\s*[:=]",
                RegexOptions.IgnoreCase);
        }
        catch (DecoderFallbackException)
        {
            // Bytes that are not valid UTF-8 are reported as not credential text rather than
            // raising an error.
            return false;
        }
    }

    public static bool ValidRow(string profile, string? row)
    {
        if (profile != "LLDP_NEIGHBOR" && profile != "CDP_NEIGHBOR")
        {
            // Any other profile is valid only when it has no row index.
            return row is null;
        }

        int components = profile == "LLDP_NEIGHBOR" ? 3 : 2;
        // The regex allows only dotted decimals with no leading zeros and at least two parts, so
        // "0.05.1" fails. The 32-character cap keeps the string short, and a part too big for
        // ulong fails TryParse below.
        if (row is null || row.Length > 32 || !Regex.IsMatch(row, @"\A(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*))+\z"))
        {
            return false;
        }

        string[] parts = row.Split('.');
        if (parts.Length != components)
        {
            return false;
        }

        for (int i = 0; i < parts.Length; i++)
        {
            // Limits for LLDP are: first part up to 4294967295 and zero allowed, second part
            // 1..4096, third part 1..2147483647. For CDP both parts are 1..2147483647. For
            // example, LLDP "0.5.1" passes, but "0.0.1" and CDP "3.0" fail.
            if (!ulong.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out ulong value) ||
                value > ((i == 0 && components == 3) ? 4294967295UL : (i == 1 && components == 3) ? 4096UL : 2147483647UL) ||
                (i != 0 || components != 3) && value == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Field definitions for one validated LLDP or CDP table row.</summary>
    public static IReadOnlyList<SnmpInventory.Field> Fields(string profile, string? row)
    {
        // An unknown profile with a null row passes ValidRow, so the null check rejects it here.
        if (!ValidRow(profile, row) || row is null)
        {
            throw new InvalidDataException("CONFIG_INVALID");
        }

        if (profile == "LLDP_NEIGHBOR")
        {
            // The local-port columns are keyed only by the second index part. For row "0.5.1", the
            // local OIDs end in ".5" and the remote OIDs end in ".0.5.1".
            string key = row.Split('.')[1];
            return Array.AsReadOnly(new[]
            {
                new SnmpInventory.Field("lldpLocalPortSubtype", "1.0.8802.1.1.2.1.3.7.1.2." + key, "INTEGER", 1, 7, 200),
                new("lldpLocalPortId", "1.0.8802.1.1.2.1.3.7.1.3." + key, "OCTETS", 1, 255, 200),
                new("lldpLocalPortDescription", "1.0.8802.1.1.2.1.3.7.1.4." + key, "TEXT", 0, int.MaxValue, 200),
                new("lldpRemoteChassisSubtype", "1.0.8802.1.1.2.1.4.1.1.4." + row, "INTEGER", 1, 7, 200),
                new("lldpRemoteChassisId", "1.0.8802.1.1.2.1.4.1.1.5." + row, "OCTETS", 1, 255, 200),
                new("lldpRemotePortSubtype", "1.0.8802.1.1.2.1.4.1.1.6." + row, "INTEGER", 1, 7, 200),
                new("lldpRemotePortId", "1.0.8802.1.1.2.1.4.1.1.7." + row, "OCTETS", 1, 255, 200),
                new("lldpRemotePortDescription", "1.0.8802.1.1.2.1.4.1.1.8." + row, "TEXT", 0, int.MaxValue, 200),
                new("lldpRemoteSystemName", "1.0.8802.1.1.2.1.4.1.1.9." + row, "TEXT", 0, int.MaxValue, 200),
                new("lldpRemoteSystemDescription", "1.0.8802.1.1.2.1.4.1.1.10." + row, "TEXT", 0, int.MaxValue, 200),
                new("lldpRemoteSupportedCapabilities", "1.0.8802.1.1.2.1.4.1.1.11." + row, "OCTETS", 1, 2, 200),
                new("lldpRemoteEnabledCapabilities", "1.0.8802.1.1.2.1.4.1.1.12." + row, "OCTETS", 1, 2, 200)
            });
        }

        if (profile == "CDP_NEIGHBOR")
        {
            // The interface description is keyed by the first index part alone, so row "3.1" reads
            // ifIndex 3.
            string ifIndex = row.Split('.')[0];
            return Array.AsReadOnly(new[]
            {
                new SnmpInventory.Field("cdpLocalInterfaceDescription", "1.3.6.1.2.1.2.2.1.2." + ifIndex, "TEXT", 0, int.MaxValue, 200),
                new("cdpRemoteDeviceId", "1.3.6.1.4.1.9.9.23.1.2.1.1.6." + row, "TEXT", 0, int.MaxValue, 200),
                new("cdpRemotePort", "1.3.6.1.4.1.9.9.23.1.2.1.1.7." + row, "TEXT", 0, int.MaxValue, 200),
                new("cdpRemotePlatform", "1.3.6.1.4.1.9.9.23.1.2.1.1.8." + row, "TEXT", 0, int.MaxValue, 200),
                new("cdpRemoteCapabilities", "1.3.6.1.4.1.9.9.23.1.2.1.1.9." + row, "OCTETS", 1, 4, 200),
                new("cdpRemoteSystemName", "1.3.6.1.4.1.9.9.23.1.2.1.1.17." + row, "TEXT", 0, int.MaxValue, 200),
                new("cdpRemoteObjectId", "1.3.6.1.4.1.9.9.23.1.2.1.1.18." + row, "OID", 0, int.MaxValue, 200)
            });
        }

        throw new InvalidDataException("CONFIG_INVALID");
    }

    /// <summary>Finds the field definition for an LLDP or CDP object identifier.</summary>
    public static SnmpInventory.Field? Definition(string oid)
    {
        // Each pattern lists exactly the column numbers that Fields builds, so Single finds
        // exactly one match. Index parts with leading zeros match the regex but fail ValidRow, and
        // such OIDs fall through to null.
        Match lldp = Regex.Match(oid, @"\A1\.0\.8802\.1\.1\.2\.1\.4\.1\.1\.(?:[4-9]|1[012])\.([0-9]+\.[0-9]+\.[0-9]+)\z");
        if (lldp.Success && ValidRow("LLDP_NEIGHBOR", lldp.Groups[1].Value))
        {
            return Fields("LLDP_NEIGHBOR", lldp.Groups[1].Value).Single(f => f.Oid == oid);
        }

        Match local = Regex.Match(oid, @"\A1\.0\.8802\.1\.1\.2\.1\.3\.7\.1\.[234]\.([0-9]+)\z");
        // A local-port OID has only a port number. Wrapping it as "0.<port>.1" lets ValidRow apply
        // the 1..4096 port range and makes Fields produce the local entries keyed by that port.
        if (local.Success && ValidRow("LLDP_NEIGHBOR", "0." + local.Groups[1].Value + ".1"))
        {
            return Fields("LLDP_NEIGHBOR", "0." + local.Groups[1].Value + ".1").Single(f => f.Oid == oid);
        }

        Match cdp = Regex.Match(oid, @"\A1\.3\.6\.1\.4\.1\.9\.9\.23\.1\.2\.1\.1\.(?:[6-9]|17|18)\.([0-9]+\.[0-9]+)\z");
        if (cdp.Success && ValidRow("CDP_NEIGHBOR", cdp.Groups[1].Value))
        {
            return Fields("CDP_NEIGHBOR", cdp.Groups[1].Value).Single(f => f.Oid == oid);
        }

        Match cdpName = Regex.Match(oid, @"\A1\.3\.6\.1\.2\.1\.2\.2\.1\.2\.([0-9]+)\z");
        // The interface index is wrapped as "<ifIndex>.1" to form a valid CDP row. An OID that
        // matches none of the four patterns returns null.
        return cdpName.Success && ValidRow("CDP_NEIGHBOR", cdpName.Groups[1].Value + ".1")
            ? Fields("CDP_NEIGHBOR", cdpName.Groups[1].Value + ".1").Single(f => f.Oid == oid)
            : null;
    }
}
