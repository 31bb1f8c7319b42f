// Stand-in for Lextm.SharpSnmpLib (BER codec): definite-length BER as SNMP uses it, written from the callers in 005 Integrations.
namespace Lextm.SharpSnmpLib;

internal static class Ber
{
    public static void Write(Stream stream, byte tag, byte[] content)
    {
        var encoded = Tlv(tag, content);
        stream.Write(encoded, 0, encoded.Length);
    }

    public static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var length = parts.Sum(p => p.Length);
        using var output = new MemoryStream();
        output.WriteByte(tag);
        if (length < 0x80) output.WriteByte((byte)length);
        else
        {
            var bytes = Unsigned((ulong)length).SkipWhile(b => b == 0).ToArray();
            output.WriteByte((byte)(0x80 | bytes.Length));
            output.Write(bytes);
        }
        foreach (var part in parts) output.Write(part);
        return output.ToArray();
    }

    public static byte[] Of(ISnmpData data)
    {
        using var output = new MemoryStream();
        data.AppendBytesTo(output);
        return output.ToArray();
    }

    public static byte[] Integer(long value) => Tlv(0x02, Signed(value));
    public static byte[] Octets(byte[] value) => Tlv(0x04, value);
    public static byte[] Sequence(params byte[][] parts) => Tlv(0x30, parts);

    public static byte[] Signed(long value)
    {
        var bytes = new List<byte>();
        do { bytes.Insert(0, (byte)value); value >>= 8; }
        while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
        return bytes.ToArray();
    }

    public static byte[] Unsigned(ulong value)
    {
        var bytes = new List<byte>();
        do { bytes.Insert(0, (byte)value); value >>= 8; } while (value != 0);
        if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
        return bytes.ToArray();
    }
}

/// <summary>Reads TLVs from a slice of a buffer and keeps absolute offsets, so a MAC field can be located.</summary>
internal sealed class BerReader
{
    private readonly byte[] buffer;
    private int position;
    private readonly int end;

    public BerReader(byte[] buffer, int index, int length)
    {
        if (index < 0 || length < 0 || index + length > buffer.Length) throw new InvalidDataException("BER range invalid");
        this.buffer = buffer; position = index; end = index + length;
    }

    public bool AtEnd => position == end;

    /// <summary>Where the TLV that Next read last begins.</summary>
    public int LastStart { get; private set; }

    public (byte Tag, int Offset, int Length) Next()
    {
        if (end - position < 2) throw new InvalidDataException("BER truncated");
        LastStart = position;
        var tag = buffer[position++];
        int length = buffer[position++];
        if (length == 0x80) throw new InvalidDataException("BER indefinite length");
        if (length > 0x80)
        {
            var count = length & 0x7F;
            if (count > 3 || end - position < count) throw new InvalidDataException("BER length invalid");
            length = 0;
            for (var i = 0; i < count; i++) length = (length << 8) | buffer[position++];
        }
        if (length > end - position) throw new InvalidDataException("BER truncated");
        var offset = position;
        position += length;
        return (tag, offset, length);
    }

    public (byte Tag, BerReader Content) Enter()
    {
        var (tag, offset, length) = Next();
        return (tag, new BerReader(buffer, offset, length));
    }

    public BerReader Enter(byte expected)
    {
        var (tag, content) = Enter();
        return tag == expected ? content : throw new InvalidDataException("BER unexpected tag");
    }

    public (byte[] Value, int Offset) OctetsAt()
    {
        var (tag, offset, length) = Next();
        if (tag != 0x04) throw new InvalidDataException("BER expected octet string");
        return (buffer.AsSpan(offset, length).ToArray(), offset);
    }

    public byte[] Octets() => OctetsAt().Value;

    public long Integer()
    {
        var (tag, offset, length) = Next();
        if (tag != 0x02) throw new InvalidDataException("BER expected integer");
        return Signed(buffer.AsSpan(offset, length));
    }

    public void Done() { if (!AtEnd) throw new InvalidDataException("BER trailing data"); }

    private static long Signed(ReadOnlySpan<byte> content)
    {
        if (content.Length is 0 or > 8) throw new InvalidDataException("BER integer invalid");
        long value = (sbyte)content[0];
        for (var i = 1; i < content.Length; i++) value = (value << 8) | content[i];
        return value;
    }

    private static ulong Unsigned(ReadOnlySpan<byte> content, ulong maximum)
    {
        if (content.Length == 0 || content.Length > 9 || (content.Length == 9 && content[0] != 0)) throw new InvalidDataException("BER unsigned invalid");
        ulong value = 0;
        foreach (var b in content) value = (value << 8) | b;
        return value <= maximum ? value : throw new InvalidDataException("BER unsigned out of range");
    }

    public ISnmpData Data()
    {
        var (tag, offset, length) = Next();
        var content = buffer.AsSpan(offset, length);
        var signed = tag == 0x02 ? Signed(content) : 0;
        if (signed is < int.MinValue or > int.MaxValue) throw new InvalidDataException("BER integer out of range");
        return (SnmpType)tag switch
        {
            SnmpType.Integer32 => new Integer32((int)signed),
            SnmpType.OctetString => new OctetString(content.ToArray()),
            SnmpType.Null => length == 0 ? new Null() : throw new InvalidDataException("BER null invalid"),
            SnmpType.ObjectIdentifier => ObjectIdentifier.Decode(content),
            SnmpType.IPAddress => new IpAddress(content.ToArray()),
            SnmpType.Counter32 => new Counter32((uint)Unsigned(content, uint.MaxValue)),
            SnmpType.Gauge32 => new Gauge32((uint)Unsigned(content, uint.MaxValue)),
            SnmpType.TimeTicks => new TimeTicks((uint)Unsigned(content, uint.MaxValue)),
            SnmpType.Opaque => new Opaque(content.ToArray()),
            SnmpType.Counter64 => new Counter64(Unsigned(content, ulong.MaxValue)),
            SnmpType.NoSuchObject => length == 0 ? new NoSuchObject() : throw new InvalidDataException("BER exception invalid"),
            SnmpType.NoSuchInstance => length == 0 ? new NoSuchInstance() : throw new InvalidDataException("BER exception invalid"),
            SnmpType.EndOfMibView => length == 0 ? new EndOfMibView() : throw new InvalidDataException("BER exception invalid"),
            _ => throw new InvalidDataException("BER unknown data type")
        };
    }
}
