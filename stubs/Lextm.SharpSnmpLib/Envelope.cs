// Stand-in for Lextm.SharpSnmpLib (message parts): header, USM security parameters, scope and PDU, written from the callers in 005 Integrations.
namespace Lextm.SharpSnmpLib;

/// <summary>v3 msgGlobalData: SecurityLevel holds the msgFlags bits.</summary>
public sealed class Header
{
    public static readonly Header Empty = new(0, 0, Levels.None);
    public Header(int messageId, int maxSize, Levels securityLevel) { MessageId = messageId; MaxSize = maxSize; SecurityLevel = securityLevel; }
    public int MessageId { get; }
    public int MaxSize { get; }
    public Levels SecurityLevel { get; }
}

/// <summary>USM parameters; for v1/v2c messages UserName carries the community.</summary>
public sealed class SecurityParameters
{
    public SecurityParameters(OctetString engineId, Integer32 engineBoots, Integer32 engineTime, OctetString userName,
        OctetString authenticationParameters, OctetString privacyParameters)
    {
        EngineId = engineId; EngineBoots = engineBoots; EngineTime = engineTime; UserName = userName;
        AuthenticationParameters = authenticationParameters; PrivacyParameters = privacyParameters;
    }
    internal static SecurityParameters Community(OctetString community) =>
        new(OctetString.Empty, new Integer32(0), new Integer32(0), community, OctetString.Empty, OctetString.Empty);
    public OctetString EngineId { get; }
    public Integer32 EngineBoots { get; }
    public Integer32 EngineTime { get; }
    public OctetString UserName { get; }
    public OctetString AuthenticationParameters { get; }
    public OctetString PrivacyParameters { get; }
    /// <summary>True when an authenticated message failed its MAC check.</summary>
    public bool IsInvalid { get; internal set; }
}

public interface ISnmpPdu : ISnmpData
{
    Integer32 RequestId { get; }
    Integer32 ErrorStatus { get; }
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

internal sealed class Pdu : ISnmpPdu
{
    public Pdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
    {
        TypeCode = type; RequestId = new Integer32(requestId); ErrorStatus = new Integer32(errorStatus);
        ErrorIndex = new Integer32(errorIndex); Variables = variables.ToList().AsReadOnly();
    }
    public SnmpType TypeCode { get; }
    public Integer32 RequestId { get; }
    public Integer32 ErrorStatus { get; }
    public Integer32 ErrorIndex { get; }
    public IList<Variable> Variables { get; }
    public void AppendBytesTo(Stream stream)
    {
        var bindings = Ber.Sequence(Variables.Select(v => Ber.Sequence(Ber.Of(v.Id), Ber.Of(v.Data))).ToArray());
        Ber.Write(stream, (byte)TypeCode, [.. Ber.Integer(RequestId.ToInt32()), .. Ber.Integer(ErrorStatus.ToInt32()), .. Ber.Integer(ErrorIndex.ToInt32()), .. bindings]);
    }
    internal static Pdu Decode(byte tag, BerReader content)
    {
        if (tag is < 0xA0 or > 0xA8 or 0xA4) throw new InvalidDataException("unknown PDU type");
        int Int(long value) => value is >= int.MinValue and <= int.MaxValue ? (int)value : throw new InvalidDataException("PDU integer out of range");
        var requestId = Int(content.Integer()); var status = Int(content.Integer()); var index = Int(content.Integer());
        var bindings = content.Enter(0x30); content.Done();
        var variables = new List<Variable>();
        while (!bindings.AtEnd)
        {
            var binding = bindings.Enter(0x30);
            var id = binding.Data() as ObjectIdentifier ?? throw new InvalidDataException("variable name is not an object identifier");
            variables.Add(new Variable(id, binding.Data()));
            binding.Done();
        }
        return new Pdu((SnmpType)tag, requestId, status, index, variables);
    }
}

/// <summary>v3 scopedPDU; v1/v2c messages get an empty context around their PDU.</summary>
public sealed class Scope
{
    public Scope(OctetString contextEngineId, OctetString contextName, ISnmpPdu pdu) { ContextEngineId = contextEngineId; ContextName = contextName; Pdu = pdu; }
    public OctetString ContextEngineId { get; }
    public OctetString ContextName { get; }
    public ISnmpPdu Pdu { get; }
}
