// Stand-in for Lextm.SharpSnmpLib (SNMP data types): the BER-encoded SNMP values, written from the callers in 005 Integrations.
using System.Globalization;
using System.Text;

namespace Lextm.SharpSnmpLib;

public enum SnmpType
{
    Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
    IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
    NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
    GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3,
    GetBulkRequestPdu = 0xA5, InformRequestPdu = 0xA6, TrapV2Pdu = 0xA7, ReportPdu = 0xA8
}

public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

public enum ErrorCode
{
    NoError = 0, TooBig = 1, NoSuchName = 2, BadValue = 3, ReadOnly = 4, GenError = 5, NoAccess = 6, WrongType = 7,
    WrongLength = 8, WrongEncoding = 9, WrongValue = 10, NoCreation = 11, InconsistentValue = 12,
    ResourceUnavailable = 13, CommitFailed = 14, UndoFailed = 15, AuthorizationError = 16, NotWritable = 17,
    InconsistentName = 18
}

[Flags]
public enum Levels { None = 0, Authentication = 1, Privacy = 2, Reportable = 4 }

public interface ISnmpData
{
    SnmpType TypeCode { get; }
    void AppendBytesTo(Stream stream);
}

/// <summary>Value types carry their content bytes; the tag and length are added by Ber.</summary>
public abstract class SnmpValue : ISnmpData
{
    public abstract SnmpType TypeCode { get; }
    internal abstract byte[] Content();
    public void AppendBytesTo(Stream stream) => Ber.Write(stream, (byte)TypeCode, Content());
}

public sealed class OctetString : SnmpValue, IEquatable<OctetString>
{
    private readonly byte[] raw;
    public static readonly OctetString Empty = new(Array.Empty<byte>());
    public OctetString(string text) : this(Encoding.ASCII.GetBytes(text)) { }
    public OctetString(byte[] raw) => this.raw = (byte[])raw.Clone();
    public override SnmpType TypeCode => SnmpType.OctetString;
    public byte[] GetRaw() => (byte[])raw.Clone();
    internal override byte[] Content() => raw;
    public bool Equals(OctetString? other) => other is not null && raw.AsSpan().SequenceEqual(other.raw);
    public override bool Equals(object? obj) => Equals(obj as OctetString);
    public override int GetHashCode() { var h = new HashCode(); h.AddBytes(raw); return h.ToHashCode(); }
    public static bool operator ==(OctetString? left, OctetString? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(OctetString? left, OctetString? right) => !(left == right);
}

public sealed class ObjectIdentifier : SnmpValue
{
    private readonly uint[] arcs;
    public ObjectIdentifier(string dotted) : this(Parse(dotted)) { }
    public ObjectIdentifier(uint[] arcs)
    {
        if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] > 39)) throw new ArgumentException("invalid object identifier");
        this.arcs = (uint[])arcs.Clone();
    }
    private static uint[] Parse(string dotted)
    {
        var parts = dotted.TrimStart('.').Split('.');
        return parts.Select(p => uint.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : throw new ArgumentException("invalid object identifier")).ToArray();
    }
    public override SnmpType TypeCode => SnmpType.ObjectIdentifier;
    public override string ToString() => string.Join('.', arcs);
    internal override byte[] Content()
    {
        var output = new List<byte>();
        void Arc(ulong value)
        {
            var chunk = new Stack<byte>();
            chunk.Push((byte)(value & 0x7F));
            for (value >>= 7; value > 0; value >>= 7) chunk.Push((byte)(0x80 | (value & 0x7F)));
            output.AddRange(chunk);
        }
        Arc(arcs[0] * 40UL + arcs[1]);
        foreach (var arc in arcs.Skip(2)) Arc(arc);
        return output.ToArray();
    }
    internal static ObjectIdentifier Decode(ReadOnlySpan<byte> content)
    {
        if (content.Length == 0 || content.Length > 512) throw new InvalidDataException("invalid object identifier");
        var values = new List<ulong>();
        ulong current = 0;
        for (var i = 0; i < content.Length; i++)
        {
            if (current == 0 && content[i] == 0x80) throw new InvalidDataException("invalid object identifier");
            current = (current << 7) | (uint)(content[i] & 0x7F);
            if (current > uint.MaxValue + 80UL) throw new InvalidDataException("invalid object identifier");
            if ((content[i] & 0x80) == 0) { values.Add(current); current = 0; }
            else if (i == content.Length - 1) throw new InvalidDataException("invalid object identifier");
        }
        var first = values[0] < 80 ? values[0] / 40 : 2;
        var arcs = new List<uint> { (uint)first, checked((uint)(values[0] - first * 40)) };
        arcs.AddRange(values.Skip(1).Select(v => v <= uint.MaxValue ? (uint)v : throw new InvalidDataException("invalid object identifier")));
        return new ObjectIdentifier(arcs.ToArray());
    }
}

public sealed class Integer32 : SnmpValue
{
    private readonly int value;
    public Integer32(int value) => this.value = value;
    public override SnmpType TypeCode => SnmpType.Integer32;
    public int ToInt32() => value;
    internal override byte[] Content() => Ber.Signed(value);
}

/// <summary>Unsigned application types share one minimal big-endian encoding.</summary>
public abstract class UnsignedValue : SnmpValue
{
    private protected readonly ulong value;
    private protected UnsignedValue(ulong value) => this.value = value;
    internal override byte[] Content() => Ber.Unsigned(value);
}

public sealed class Counter32 : UnsignedValue
{
    public Counter32(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.Counter32;
    public uint ToUInt32() => (uint)value;
}

public sealed class Gauge32 : UnsignedValue
{
    public Gauge32(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.Gauge32;
    public uint ToUInt32() => (uint)value;
}

public sealed class TimeTicks : UnsignedValue
{
    public TimeTicks(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.TimeTicks;
    public uint ToUInt32() => (uint)value;
}

public sealed class Counter64 : UnsignedValue
{
    public Counter64(ulong value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.Counter64;
    public ulong ToUInt64() => value;
}

public sealed class IpAddress : SnmpValue
{
    private readonly byte[] address;
    public IpAddress(byte[] address) => this.address = address.Length == 4 ? (byte[])address.Clone() : throw new InvalidDataException("invalid IP address");
    public override SnmpType TypeCode => SnmpType.IPAddress;
    internal override byte[] Content() => address;
}

public sealed class Opaque : SnmpValue
{
    private readonly byte[] raw;
    public Opaque(byte[] raw) => this.raw = (byte[])raw.Clone();
    public override SnmpType TypeCode => SnmpType.Opaque;
    internal override byte[] Content() => raw;
}

public sealed class Null : SnmpValue
{
    public override SnmpType TypeCode => SnmpType.Null;
    internal override byte[] Content() => [];
}

public sealed class NoSuchObject : SnmpValue
{
    public override SnmpType TypeCode => SnmpType.NoSuchObject;
    internal override byte[] Content() => [];
}

public sealed class NoSuchInstance : SnmpValue
{
    public override SnmpType TypeCode => SnmpType.NoSuchInstance;
    internal override byte[] Content() => [];
}

public sealed class EndOfMibView : SnmpValue
{
    public override SnmpType TypeCode => SnmpType.EndOfMibView;
    internal override byte[] Content() => [];
}

public sealed class Variable
{
    public Variable(ObjectIdentifier id, ISnmpData? data = null) { Id = id; Data = data ?? new Null(); }
    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
}
