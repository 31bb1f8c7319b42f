// Stand-in for Lextm.SharpSnmpLib.Messaging: v2c and v3 (USM) messages, their encoding and parsing, written from the callers in 005 Integrations.
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public interface ISnmpMessage
{
    VersionCode Version { get; }
    Header Header { get; }
    SecurityParameters Parameters { get; }
    Scope Scope { get; }
    byte[] ToBytes();
}

public static class SnmpMessageExtension
{
    public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Scope.Pdu;
    public static SnmpType TypeCode(this ISnmpMessage message) => message.Scope.Pdu.TypeCode;
    public static int RequestId(this ISnmpMessage message) => message.Scope.Pdu.RequestId.ToInt32();
    public static OctetString Community(this ISnmpMessage message) => message.Parameters.UserName;
    public static IList<Variable> Variables(this ISnmpMessage message) => message.Scope.Pdu.Variables;
}

/// <summary>Common state and the wire encoding of every message.</summary>
public abstract class SnmpMessage : ISnmpMessage
{
    private readonly byte[] bytes;

    private protected SnmpMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, byte[] bytes)
    { Version = version; Header = header; Parameters = parameters; Scope = scope; this.bytes = bytes; }

    /// <summary>A v1/v2c request.</summary>
    private protected SnmpMessage(SnmpType type, int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : this(version is VersionCode.V1 or VersionCode.V2 ? version : throw new ArgumentException("community messages are v1 or v2c"),
            Header.Empty, SecurityParameters.Community(community),
            new Scope(OctetString.Empty, OctetString.Empty, new Pdu(type, requestId, 0, 0, variables)), [])
        => bytes = Ber.Sequence(Ber.Integer((int)version), Ber.Octets(community.GetRaw()), Ber.Of(Scope.Pdu));

    /// <summary>A v3 authPriv request bound to the engine a discovery report named.</summary>
    private protected SnmpMessage(SnmpType type, VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        : this(version == VersionCode.V3 ? version : throw new ArgumentException("user messages are v3"),
            new Header(messageId, maxMessageSize, Levels.Authentication | Levels.Privacy | Levels.Reportable),
            new SecurityParameters(report.Parameters.EngineId, report.Parameters.EngineBoots, report.Parameters.EngineTime, userName,
                new OctetString(new byte[privacy.AuthenticationProvider.DigestLength]), new OctetString(privacy.Salt())),
            new Scope(report.Parameters.EngineId, contextName, new Pdu(type, requestId, 0, 0, variables)), [])
        => bytes = EncodeV3(Header, Parameters, Scope, privacy);

    public VersionCode Version { get; }
    public Header Header { get; }
    public SecurityParameters Parameters { get; }
    public Scope Scope { get; }
    public byte[] ToBytes() => (byte[])bytes.Clone();

    internal static byte[] EncodeV3(Header header, SecurityParameters p, Scope scope, IPrivacyProvider? privacy)
    {
        var scoped = Ber.Sequence(Ber.Octets(scope.ContextEngineId.GetRaw()), Ber.Octets(scope.ContextName.GetRaw()), Ber.Of(scope.Pdu));
        var data = (header.SecurityLevel & Levels.Privacy) != 0
            ? Ber.Octets(privacy!.Encrypt(scoped, p.EngineId, p.EngineBoots.ToInt32(), p.EngineTime.ToInt32(), p.PrivacyParameters.GetRaw()))
            : scoped;
        var global = Ber.Sequence(Ber.Integer(header.MessageId), Ber.Integer(header.MaxSize), Ber.Octets([(byte)header.SecurityLevel]), Ber.Integer(3));
        byte[] Message(byte[] authentication) => Ber.Sequence(Ber.Integer(3), global, Ber.Octets(Ber.Sequence(
            Ber.Octets(p.EngineId.GetRaw()), Ber.Integer(p.EngineBoots.ToInt32()), Ber.Integer(p.EngineTime.ToInt32()),
            Ber.Octets(p.UserName.GetRaw()), Ber.Octets(authentication), Ber.Octets(p.PrivacyParameters.GetRaw()))), data);
        if ((header.SecurityLevel & Levels.Authentication) == 0) return Message(p.AuthenticationParameters.GetRaw());
        // The MAC covers the whole message with a zeroed MAC field of the same length.
        var unsigned = Message(new byte[privacy!.AuthenticationProvider.DigestLength]);
        return Message(privacy.AuthenticationProvider.ComputeHash(unsigned, p.EngineId).GetRaw());
    }
}

public sealed class GetRequestMessage : SnmpMessage
{
    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : base(SnmpType.GetRequestPdu, requestId, version, community, variables) { }
    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        : base(SnmpType.GetRequestPdu, version, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report) { }
}

public sealed class GetNextRequestMessage : SnmpMessage
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : base(SnmpType.GetNextRequestPdu, requestId, version, community, variables) { }
    public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        : base(SnmpType.GetNextRequestPdu, version, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report) { }
}

public sealed class ResponseMessage : SnmpMessage
{
    internal ResponseMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, byte[] bytes)
        : base(version, header, parameters, scope, bytes) { }
    public ErrorCode ErrorStatus => (ErrorCode)Scope.Pdu.ErrorStatus.ToInt32();
    public int ErrorIndex => Scope.Pdu.ErrorIndex.ToInt32();
}

public sealed class ReportMessage : SnmpMessage
{
    internal ReportMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, byte[] bytes)
        : base(version, header, parameters, scope, bytes) { }
}

/// <summary>USM engine discovery: reportable, unauthenticated, empty engine and user, no variables.</summary>
public sealed class Discovery
{
    private readonly byte[] bytes;
    public Discovery(int messageId, int requestId, int maxMessageSize)
        => bytes = SnmpMessage.EncodeV3(new Header(messageId, maxMessageSize, Levels.Reportable),
            new SecurityParameters(OctetString.Empty, new Integer32(0), new Integer32(0), OctetString.Empty, OctetString.Empty, OctetString.Empty),
            new Scope(OctetString.Empty, OctetString.Empty, new Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, [])), null);
    public byte[] ToBytes() => (byte[])bytes.Clone();
}

public static class MessageFactory
{
    /// <summary>Parses every message in the range. Malformed input, an unknown user or undecryptable data throws
    /// InvalidDataException; a wrong MAC only sets Parameters.IsInvalid.</summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
    {
        var reader = new BerReader(buffer, index, length);
        var messages = new List<ISnmpMessage>();
        while (!reader.AtEnd)
        {
            var (tag, offset, size) = reader.Next();
            if (tag != 0x30) throw new InvalidDataException("message is not a sequence");
            messages.Add(Parse(buffer, reader.LastStart, offset, size, registry));
        }
        return messages;
    }

    private static ISnmpMessage Parse(byte[] buffer, int start, int offset, int size, UserRegistry registry)
    {
        var message = new BerReader(buffer, offset, size);
        var version = message.Integer();
        var whole = buffer.AsSpan(start, offset + size - start).ToArray();
        if (version is 0 or 1)
        {
            var community = new OctetString(message.Octets());
            var (tag, content) = message.Enter();
            var pdu = Pdu.Decode(tag, content);
            message.Done();
            return Create((VersionCode)version, Header.Empty, SecurityParameters.Community(community), new Scope(OctetString.Empty, OctetString.Empty, pdu), whole);
        }
        if (version != 3) throw new InvalidDataException("unsupported SNMP version");
        var global = message.Enter(0x30);
        long messageId = global.Integer(), maxSize = global.Integer();
        var flags = global.Octets();
        if (global.Integer() != 3 || flags.Length != 1 || messageId is < 0 or > int.MaxValue || maxSize is < 484 or > int.MaxValue) throw new InvalidDataException("unsupported message header");
        global.Done();
        var level = (Levels)(flags[0] & 7);
        if ((level & (Levels.Authentication | Levels.Privacy)) == Levels.Privacy) throw new InvalidDataException("privacy without authentication");
        var (securityBytes, securityOffset) = message.OctetsAt();
        var usm = new BerReader(buffer, securityOffset, securityBytes.Length).Enter(0x30);
        var engineId = new OctetString(usm.Octets());
        long boots = usm.Integer(), time = usm.Integer();
        var user = new OctetString(usm.Octets());
        var (authentication, authenticationOffset) = usm.OctetsAt();
        var salt = usm.Octets();
        usm.Done();
        if (boots is < 0 or > int.MaxValue || time is < 0 or > int.MaxValue) throw new InvalidDataException("engine time out of range");
        var parameters = new SecurityParameters(engineId, new Integer32((int)boots), new Integer32((int)time), user, new OctetString(authentication), new OctetString(salt));
        IPrivacyProvider? privacy = null;
        if ((level & Levels.Authentication) != 0)
        {
            privacy = registry.Find(user) ?? throw new InvalidDataException("unknown user");
            var unsigned = (byte[])whole.Clone();
            Array.Clear(unsigned, authenticationOffset - start, authentication.Length);
            var expected = privacy.AuthenticationProvider.ComputeHash(unsigned, engineId).GetRaw();
            parameters.IsInvalid = authentication.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(expected, authentication);
        }
        BerReader scoped;
        if ((level & Levels.Privacy) != 0)
        {
            var plain = privacy!.Decrypt(message.Octets(), engineId, (int)boots, (int)time, salt);
            // A cipher block may leave padding after the scoped PDU; only the first value counts.
            scoped = new BerReader(plain, 0, plain.Length).Enter(0x30);
        }
        else scoped = message.Enter(0x30);
        message.Done();
        var contextEngineId = new OctetString(scoped.Octets());
        var contextName = new OctetString(scoped.Octets());
        var (pduTag, pduContent) = scoped.Enter();
        var scope = new Scope(contextEngineId, contextName, Pdu.Decode(pduTag, pduContent));
        scoped.Done();
        return Create(VersionCode.V3, new Header((int)messageId, (int)maxSize, level), parameters, scope, whole);
    }

    private static ISnmpMessage Create(VersionCode version, Header header, SecurityParameters parameters, Scope scope, byte[] bytes) => scope.Pdu.TypeCode switch
    {
        SnmpType.ResponsePdu => new ResponseMessage(version, header, parameters, scope, bytes),
        SnmpType.ReportPdu => new ReportMessage(version, header, parameters, scope, bytes),
        _ => throw new InvalidDataException("unsupported PDU type")
    };
}
