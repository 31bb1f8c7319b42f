/*
 * Runs SNMPv3 inventory reads over an already connected socket, in two steps. Discover first sends
 * an unauthenticated discovery request, and DecodeDiscovery accepts only a well-formed report
 * carrying the agent's engine id, boots and time. Query then sends an authenticated, encrypted GET
 * for one inventory field, using that report and a privacy provider from CreatePrivacy; Decode and
 * DecodeVariable check that the reply matches the engine, user and ids before SnmpInventory builds
 * the JSON observation. Once handles both exchanges, checking the route around them and zeroing
 * both buffers afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class SnmpV3Inventory
{
    public const string Protocol = "SNMP_V3_AUTH_PRIV_SHA256_AES128";
    public const string LegacyProtocol = "SNMP_V3_AUTH_PRIV_SHA1_AES128";

    /// <summary>
    /// SHA1 maps to the legacy label; null or "SHA256" both map to Protocol, matching the provider
    /// choice in CreatePrivacy.
    /// </summary>
    public static string ProtocolFor(IntegrationTool tool) => tool.SnmpAuthentication == "SHA1" ? LegacyProtocol : Protocol;

    /// <summary>
    /// Accepts two shapes. V3_AUTH_PRIV needs an auth of null, SHA256 or SHA1, a user of 1 to 32
    /// characters from '!' to '~', and both passwords of 8 to 128 such characters. A null version
    /// needs only a 1 to 128 character password, with every SNMP field null.
    /// </summary>
    public static bool ValidCredentials(IntegrationTool tool)
    {
        if (tool.SnmpVersion == "V3_AUTH_PRIV")
            return tool.SnmpAuthentication is null or "SHA256" or "SHA1" &&
                   tool.SnmpUser is not null && tool.SnmpUser.Length is >= 1 and <= 32 && tool.SnmpUser.All(c => c is >= '!' and <= '~') &&
                   Printable(tool.Password, 8) && Printable(tool.SnmpPrivacyPassword, 8);
        // Any version string other than V3_AUTH_PRIV is refused here.
        if (tool.SnmpVersion is not null) return false;
        return tool.SnmpAuthentication is null && tool.SnmpUser is null && tool.SnmpPrivacyPassword is null && Printable(tool.Password, 1);
    }

    /// <summary>
    /// Spaces fall outside '!'..'~', so "abc def" fails, and so do null and anything over 128
    /// characters.
    /// </summary>
    static bool Printable(string? value, int minimum) => value is not null && value.Length >= minimum && value.Length <= 128 && value.All(c => c is >= '!' and <= '~');

    public static IPrivacyProvider CreatePrivacy(IntegrationTool tool)
    {
        // The version is checked again because ValidCredentials also accepts the null-version
        // shape, which has no privacy password.
        if (tool.SnmpVersion != "V3_AUTH_PRIV" || !ValidCredentials(tool)) throw new InvalidDataException("CONFIG_INVALID");
        IAuthenticationProvider authentication = tool.SnmpAuthentication == "SHA1"
            ? new SHA1AuthenticationProvider(new OctetString(tool.Password!))
            : new SHA256AuthenticationProvider(new OctetString(tool.Password!));
        return new AESPrivacyProvider(new OctetString(tool.SnmpPrivacyPassword!), authentication);
    }

    /// <summary>
    /// The ceiling of 4096 matches the 4097-byte receive buffer in Once: a reply that fills all
    /// 4097 bytes is rejected as oversized rather than parsed truncated.
    /// </summary>
    static ISnmpMessage Parse(byte[] bytes, int count, UserRegistry users)
    {
        if (count <= 0 || count > 4096) throw new InvalidDataException("RESPONSE_LIMIT");
        IList<ISnmpMessage> parsed = MessageFactory.ParseMessages(bytes, 0, count, users);
        if (parsed.Count != 1) throw new InvalidDataException("RESPONSE_INVALID");
        return parsed[0];
    }

    /// <summary>
    /// Compares raw bytes; a null on either side gives false, so a missing user name or engine id
    /// never counts as a match.
    /// </summary>
    static bool Equal(OctetString? left, OctetString? right) => left is not null && right is not null && left.GetRaw().AsSpan().SequenceEqual(right.GetRaw());

    /// <summary>
    /// Requires an engine id of 5 to 32 bytes and non-negative boots and time; a null value fails
    /// its pattern and makes the whole check false.
    /// </summary>
    static bool TimeInvariant(SecurityParameters parameters) =>
        parameters.EngineId?.GetRaw().Length is >= 5 and <= 32 &&
        parameters.EngineBoots?.ToInt32() is >= 0 and < int.MaxValue &&
        parameters.EngineTime?.ToInt32() is >= 0 and < int.MaxValue;

    public static ReportMessage DecodeDiscovery(byte[] bytes, int count, int messageId, int requestId)
    {
        // An empty user registry is enough because the report is unauthenticated; it must echo the
        // message id, carry no user, keys or error, and echo the request id or 0.
        if (Parse(bytes, count, new UserRegistry()) is not ReportMessage report ||
            report.Version != VersionCode.V3 ||
            report.Header.MessageId != messageId ||
            report.Header.SecurityLevel != Levels.None ||
            report.Parameters.IsInvalid ||
            !Equal(report.Parameters.UserName, OctetString.Empty) ||
            report.Parameters.AuthenticationParameters?.GetRaw().Length != 0 ||
            report.Parameters.PrivacyParameters?.GetRaw().Length != 0 ||
            report.RequestId() != requestId && report.RequestId() != 0 ||
            report.Pdu().ErrorStatus.ToInt32() != 0 ||
            report.Pdu().ErrorIndex.ToInt32() != 0 ||
            !TimeInvariant(report.Parameters))
            throw new InvalidDataException("RESPONSE_INVALID");
        IList<Variable> variables = report.Variables();
        // Exactly one variable is allowed, at this fixed OID and of type Counter32.
        if (variables.Count != 1 || variables[0].Id.ToString() != "1.3.6.1.6.3.15.1.1.4.0" || variables[0].Data is not Counter32)
            throw new InvalidDataException("RESPONSE_INVALID");
        return report;
    }

    public static Variable DecodeVariable(byte[] bytes, int count, int messageId, int requestId, ReportMessage engine, IPrivacyProvider privacy, IntegrationTool tool)
    {
        if (!ValidCredentials(tool) || tool.SnmpVersion != "V3_AUTH_PRIV") throw new InvalidDataException("CONFIG_INVALID");
        OctetString user = new(tool.SnmpUser!);
        // The registry holds only this user with the privacy provider, so the parser can decrypt
        // just that user's traffic.
        UserRegistry users = new UserRegistry().Add(user, privacy);
        if (Parse(bytes, count, users) is not ResponseMessage response ||
            response.Version != VersionCode.V3 ||
            response.Parameters.IsInvalid ||
            !TimeInvariant(response.Parameters) ||
            !TimeInvariant(engine.Parameters) ||
            response.Header.SecurityLevel != (Levels.Authentication | Levels.Privacy) ||
            response.Header.MessageId != messageId ||
            response.RequestId() != requestId ||
            !Equal(response.Parameters.UserName, user) ||
            !Equal(response.Parameters.EngineId, engine.Parameters.EngineId) ||
            response.Parameters.EngineBoots.ToInt32() != engine.Parameters.EngineBoots.ToInt32() ||
            Math.Abs((long)response.Parameters.EngineTime.ToInt32() - engine.Parameters.EngineTime.ToInt32()) > 150 ||
            !Equal(response.Scope.ContextEngineId, engine.Parameters.EngineId) ||
            response.Scope.ContextName != OctetString.Empty ||
            response.Parameters.AuthenticationParameters?.GetRaw().Length != (tool.SnmpAuthentication == "SHA1" ? 12 : 24) ||
            response.Parameters.PrivacyParameters?.GetRaw().Length != 8 ||
            response.ErrorStatus != ErrorCode.NoError ||
            response.ErrorIndex != 0)
            throw new InvalidDataException("RESPONSE_INVALID");
        IList<Variable> variables = response.Variables();
        if (variables.Count != 1) throw new InvalidDataException("RESPONSE_INVALID");
        return variables[0];
    }

    public static JsonObject Decode(byte[] bytes, int count, int messageId, int requestId, ReportMessage engine, IPrivacyProvider privacy, IntegrationTool tool, SnmpInventory.Field field)
    {
        // The field must equal the definition stored for its own OID.
        if (field != SnmpInventory.Definition(field.Oid)) throw new InvalidDataException("CONFIG_INVALID");
        Variable variable = DecodeVariable(bytes, count, messageId, requestId, engine, privacy, tool);
        if (variable.Id.ToString() != field.Oid) throw new InvalidDataException("RESPONSE_INVALID");
        JsonObject output = SnmpInventory.Observation(field, variable.Data, null);
        // A string value containing the password, privacy password or user name is refused. The
        // '!' operators hold because DecodeVariable already required all three to be valid.
        if (output["value"] is JsonValue value && value.TryGetValue(out string? rendered) &&
            new[] { tool.Password, tool.SnmpPrivacyPassword, tool.SnmpUser }.Any(secret => rendered.Contains(secret!, StringComparison.Ordinal)))
            throw new InvalidDataException("RESPONSE_INVALID");
        return output;
    }

    /// <summary>
    /// validateRoute runs before the send and again after the receive, so a route that changes
    /// mid-exchange fails before decoding. The finally block wipes the caller's outgoing array and
    /// the incoming buffer even when decode throws.
    /// </summary>
    static async Task<T> Once<T>(Socket connectedSocket, byte[] outgoing, Func<byte[], int, T> decode, CancellationToken ct, Action validateRoute)
    {
        byte[] incoming = new byte[4097];
        try
        {
            validateRoute();
            await connectedSocket.SendAsync(outgoing, SocketFlags.None, ct);
            int count = await connectedSocket.ReceiveAsync(incoming, SocketFlags.None, ct);
            validateRoute();
            return decode(incoming, count);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(outgoing);
            CryptographicOperations.ZeroMemory(incoming);
        }
    }

    public static Task<ReportMessage> Discover(Socket connectedSocket, CancellationToken ct, Action validateRoute)
    {
        if (!connectedSocket.Connected) throw new InvalidDataException("CONFIG_INVALID");
        // Both ids are random in [1, int.MaxValue), so they are never 0, which DecodeDiscovery
        // would otherwise accept as a request id.
        int messageId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        int requestId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // The 4096 message size matches the limit Parse enforces on replies.
        Discovery request = new(messageId, requestId, 4096);
        return Once(connectedSocket, request.ToBytes(), (bytes, count) => DecodeDiscovery(bytes, count, messageId, requestId), ct, validateRoute);
    }

    public static Task<JsonObject> Query(Socket connectedSocket, IntegrationTool tool, ReportMessage engine, IPrivacyProvider privacy, SnmpInventory.Field field, CancellationToken ct, Action validateRoute)
    {
        // Needs a connected socket, a registered field and a V3_AUTH_PRIV tool. The engine report
        // must come from an earlier Discover call.
        if (!connectedSocket.Connected || field != SnmpInventory.Definition(field.Oid) || !tool.Valid() || tool.SnmpVersion != "V3_AUTH_PRIV") throw new InvalidDataException("CONFIG_INVALID");
        int messageId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        int requestId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // The context name is empty, which DecodeVariable requires in the reply; the engine report
        // supplies the engine id, boots and time the request is bound to.
        GetRequestMessage request = new(VersionCode.V3, messageId, requestId, new OctetString(tool.SnmpUser!), OctetString.Empty, new List<Variable> { new(new ObjectIdentifier(field.Oid), null) }, privacy, 4096, engine);
        return Once(connectedSocket, request.ToBytes(), (bytes, count) => Decode(bytes, count, messageId, requestId, engine, privacy, tool, field), ct, validateRoute);
    }
}
