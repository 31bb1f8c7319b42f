/*
 * Tests for DnsSdInventory, which takes raw mDNS response packets through Accept and later lists
 * the devices that fall inside a NetworkScope. A local builder writes PTR, SRV and A records with
 * DNS name compression. The tests use it to feed whole service announcements, goodbyes with a zero
 * TTL and malformed packets, then check what Devices returns.
 */
using System.Net;
using System.Text;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Collectors;

public class DnsSdInventoryTests
{
    /// <summary>
    /// A directly attached /24 that holds every printer address below except 10.1.1.1.
    /// </summary>
    private static readonly NetworkScope Scope = new(new("{A1}", "Ethernet", "192.168.10.20", 24, 7, "ETHERNET", ""), new("{A1}", "192.168.10.20", 24, true));

    // An mDNS response; names are compressed against every suffix already written.
    private static byte[] Response(params (string Owner, int Type, uint Ttl, string Data)[] records)
    {
        // The header has the response bit set and the answer count in its eighth byte, so at most
        // 255 records fit in one packet.
        var bytes = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, (byte)records.Length, 0, 0, 0, 0 };
        // Maps each name suffix already in the packet, compared case-insensitively, to its byte
        // offset, so a later name can point back to it.
        var written = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void Name(string name)
        {
            var labels = name.Split('.');
            for (var i = 0; i < labels.Length; i++)
            {
                var suffix = string.Join('.', labels[i..]);
                // A compression pointer is two bytes with the top two bits set and a 14-bit
                // offset. Once a suffix matches, the pointer ends the name, so no zero terminator
                // follows.
                if (written.TryGetValue(suffix, out var at)) { bytes.AddRange([(byte)(0xC0 | at >> 8), (byte)at]); return; }
                written[suffix] = bytes.Count;
                var label = Encoding.UTF8.GetBytes(labels[i]);
                bytes.Add((byte)label.Length); bytes.AddRange(label);
            }
            // Reached only when no suffix matched; it ends the name with the root label.
            bytes.Add(0);
        }
        foreach (var (owner, type, ttl, data) in records)
        {
            Name(owner);
            // Writes the type, the class with its top bit set and a big-endian TTL. The zero
            // RDLENGTH is patched once the data is written.
            bytes.AddRange([0, (byte)type, 0x80, 1, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, 0, 0]);
            var start = bytes.Count;
            if (type == 1) bytes.AddRange(IPAddress.Parse(data).GetAddressBytes());
            else { if (type == 33) bytes.AddRange([0, 0, 0, 0, 0x02, 0x77]); Name(data); }
            var length = bytes.Count - start;
            // start - 2 and start - 1 are the two RDLENGTH bytes that were left at zero above.
            bytes[start - 2] = (byte)(length >> 8); bytes[start - 1] = (byte)length;
        }
        return [.. bytes];
    }

    /// <summary>
    /// One announcement: a service PTR to the instance, the instance's SRV to the host, and the
    /// host's A record to the address. For example, "Office Printer._ipp._tcp.local" compresses its
    /// tail against the PTR owner written first.
    /// </summary>
    private static (string, int, uint, string)[] Printer(string instance, string host, string address, uint ttl = 120) =>
        [("_ipp._tcp.local", 12, ttl, instance + "._ipp._tcp.local"), (instance + "._ipp._tcp.local", 33, ttl, host), (host, 1, ttl, address)];

    [Fact]
    public void Accept_ReadsCompressedRecordsIntoOneDevice()
    {
        var inventory = new DnsSdInventory();
        Assert.True(inventory.Accept(Response(Printer("Office Printer", "printer1.local", "192.168.10.40"))));
        var device = Assert.Single(inventory.Devices(Scope));
        Assert.Equal(new DnsSdDevice(IPAddress.Parse("192.168.10.40"), "printer1.local", "Office Printer", "_ipp._tcp.local"), device);
    }

    [Fact]
    public void Goodbye_RemovesTheAddressOrTheInstance()
    {
        var address = new DnsSdInventory();
        address.Accept(Response(Printer("Office Printer", "printer1.local", "192.168.10.40")));
        // A zero TTL on the A record is a goodbye that drops the address; a zero TTL on the PTR
        // drops the instance.
        address.Accept(Response(("printer1.local", 1, 0, "192.168.10.40")));
        Assert.Empty(address.Devices(Scope));
        var instance = new DnsSdInventory();
        instance.Accept(Response(Printer("Office Printer", "printer1.local", "192.168.10.40")));
        instance.Accept(Response(("_ipp._tcp.local", 12, 0, "Office Printer._ipp._tcp.local")));
        Assert.Empty(instance.Devices(Scope));
    }

    [Fact]
    public void Devices_SkipsTwoSrvHostsAndAddressesOutOfScope()
    {
        var inventory = new DnsSdInventory();
        // "Shared" gets a second SRV target, which makes Devices skip it, and "Outside" resolves
        // to an address beyond the scope. Neither yields a device.
        inventory.Accept(Response([.. Printer("Shared", "one.local", "192.168.10.41"), ("Shared._ipp._tcp.local", 33, 120, "two.local"), ("two.local", 1, 120, "192.168.10.42")]));
        inventory.Accept(Response(Printer("Outside", "far.local", "10.1.1.1")));
        Assert.Empty(inventory.Devices(Scope));
    }

    [Fact]
    public void Accept_RefusesLoopsMalformedPacketsAndQueries()
    {
        var inventory = new DnsSdInventory();
        // The header announces one question whose name is a pointer to offset 12, the name itself,
        // so following it would never end.
        byte[] loop = [0, 0, 0x84, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 12, 0, 1];
        Assert.False(inventory.Accept(loop));
        var valid = Response(Printer("Office Printer", "printer1.local", "192.168.10.40"));
        // Cuts the last two bytes of the final A record's address data.
        Assert.False(inventory.Accept(valid[..^2]));
        // Clearing the flags byte turns the otherwise valid packet into a query, which Accept
        // refuses.
        var query = (byte[])valid.Clone(); query[2] = 0;
        Assert.False(inventory.Accept(query));
        Assert.Empty(inventory.Devices(Scope));
    }

    [Fact]
    public void Devices_AreCappedAt64()
    {
        var inventory = new DnsSdInventory();
        // All seventy distinct printers are accepted; the cap applies only to what Devices
        // returns.
        for (var i = 1; i <= 70; i++) Assert.True(inventory.Accept(Response(Printer($"Printer {i}", $"p{i}.local", $"192.168.10.{100 + i}"))));
        Assert.Equal(64, inventory.Devices(Scope).Count);
    }
}
