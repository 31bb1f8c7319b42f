/*
 * Walks one LLDP or CDP neighbour table column over SNMP GETNEXT, reads a fixed field set for each
 * row index found, and builds a NETWORK_TOPOLOGY result object. Collect starts its cursor at the
 * column root and calls the supplied next delegate, which returns a Next shaped like Query's
 * result. Query sends one GETNEXT over v2c or v3, and Accept checks that the returned OID lies
 * strictly after the cursor. Each accepted row is read through SnmpInventory.Collect, and the
 * cursor moves to that row. Set turns the rows and the stop reason into a status. Parse validates
 * a stored result by rebuilding it with Set and requiring an exact match.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>Enumerates exactly standard LLDP or Cisco CDP neighbour rows.</summary>
public static class TopologyDiscovery
{
    /// <summary>
    /// Bounds the Collect loop, is echoed in the output, and is checked by Parse, which requires
    /// exactly this many rows when termination is ROW_LIMIT.
    /// </summary>
    public const int MaximumRows = 4;
    public static bool IsProfile(string p) => p == "LLDP_NEIGHBORS" || p == "CDP_NEIGHBORS";
    public static string RowProfile(string p) =>
        p == "LLDP_NEIGHBORS" ? "LLDP_NEIGHBOR" : p == "CDP_NEIGHBORS" ? "CDP_NEIGHBOR" : throw new InvalidDataException("CONFIG_INVALID");
    public static string Root(string p) =>
        p == "LLDP_NEIGHBORS" ? "1.0.8802.1.1.2.1.4.1.1.4" : p == "CDP_NEIGHBORS" ? "1.3.6.1.4.1.9.9.23.1.2.1.1.6" : throw new InvalidDataException("CONFIG_INVALID");
    /// <summary>
    /// Accepts the bare column root, where a walk starts, or the root plus a suffix that
    /// TopologyInventory.ValidRow accepts. Root throws CONFIG_INVALID for any other profile.
    /// </summary>
    public static bool ValidCursor(string profile, string cursor) =>
        cursor == Root(profile) || (cursor.StartsWith(Root(profile) + ".", StringComparison.Ordinal) && TopologyInventory.ValidRow(RowProfile(profile), cursor[(Root(profile).Length + 1)..]));
    private static int Compare(string a, string b)
    {
        // Compares OIDs arc by arc as numbers, so "1.10" sorts after "1.9", which an ordinal
        // string compare would get wrong. ulong.Parse throws on an empty or non-numeric arc.
        var x = a.Split('.').Select(v => ulong.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        var y = b.Split('.').Select(v => ulong.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            var c = x[i].CompareTo(y[i]); if (c != 0) return c;
        }

        // When one OID is a prefix of the other, the shorter one sorts first, so the root sorts
        // below root.5.
        return x.Length.CompareTo(y.Length);
    }
    /// <summary>A decoded response is advanced only through the fixed numeric successor comparator.</summary>
    public sealed record Next(string? Row, string? End);
    /// <summary>
    /// Cursor and profile are rechecked here because Accept is public and callable without Query.
    /// An end marker counts only when the response echoes the cursor exactly. Any other OID must be
    /// well formed and strictly greater than the cursor.
    /// </summary>
    public static Next Accept(Variable v, IntegrationTool tool, string cursor)
    {
        var profile = tool.SnmpProfile;
        if (!IsProfile(profile) || !ValidCursor(profile, cursor))
            throw new InvalidDataException("CONFIG_INVALID");
        var oid = v.Id.ToString().TrimStart('.');
        if (v.Data is EndOfMibView) return oid == cursor ? new(null, "END_OF_TABLE") : throw new InvalidDataException("RESPONSE_INVALID");
        if (v.Data is NoSuchObject or NoSuchInstance) return oid == cursor ? new(null, "UNSUPPORTED") : throw new InvalidDataException("RESPONSE_INVALID");
        // The regex requires a first arc of 0 to 2, at least two more arcs, no leading zeros and
        // at most ten digits per arc. uint.TryParse then rejects ten-digit arcs above the uint
        // range, such as 9999999999.
        if (!Regex.IsMatch(oid, @"\A[0-2](?:\.(?:0|[1-9][0-9]{0,9})){2,}\z") || oid.Length > 160 ||
            oid.Split('.').Any(l => !uint.TryParse(l, NumberStyles.None, CultureInfo.InvariantCulture, out _)) || Compare(oid, cursor) <= 0)
            throw new InvalidDataException("RESPONSE_INVALID");
        var prefix = Root(profile) + ".";
        // GETNEXT has walked past the column, so an OID outside the root ends the table normally.
        if (!oid.StartsWith(prefix, StringComparison.Ordinal))
            return new(null, "END_OF_TABLE");
        var row = oid[prefix.Length..];
        if (!TopologyInventory.ValidRow(RowProfile(profile), row))
            throw new InvalidDataException("RESPONSE_INVALID");
        // For LLDP, the column value must be an Integer32 from 1 to 7 inclusive.
        if (profile == "LLDP_NEIGHBORS" && (v.Data is not Integer32 i || i.ToInt32() < 1 || i.ToInt32() > 7))
            throw new InvalidDataException("RESPONSE_INVALID");
        if (profile == "CDP_NEIGHBORS")
        {
            // For CDP, the value must be an octet string of at most 200 bytes. It is rejected if
            // CredentialText flags it, or if its hex form contains the hex of the UTF-8 password,
            // privacy password or user name.
            if (v.Data is not OctetString osv || osv.GetRaw().Length > 200) throw new InvalidDataException("RESPONSE_INVALID");
            var raw = osv.GetRaw(); if (TopologyInventory.CredentialText(raw) || new[] { tool.Password, tool.SnmpPrivacyPassword, tool.SnmpUser }.Where(s => s is not null).Any(s => Convert.ToHexString(raw).Contains(Convert.ToHexString(Encoding.UTF8.GetBytes(s!)), StringComparison.Ordinal)))
                throw new InvalidDataException("RESPONSE_INVALID");
        }
        return new(row, null);
    }
    /// <summary>Decodes the SNMPv2c response before response sanitisation.</summary>
    public static Next DecodeV2(byte[] bytes, int count, int id, IntegrationTool tool, string cursor)
    {
        // Query receives into a 4097-byte buffer, so a datagram longer than 4096 bytes yields
        // count 4097 and fails here with RESPONSE_LIMIT.
        if (count <= 0 || count > 4096) throw new InvalidDataException("RESPONSE_LIMIT");
        var messages = MessageFactory.ParseMessages(bytes, 0, count, new UserRegistry());
        if (messages.Count != 1) throw new InvalidDataException("RESPONSE_INVALID");
        var m = messages[0];
        // Passes only a single v2c response PDU with the request id that was sent and a community
        // equal to the ASCII bytes of the password. It must also have zero error status and index
        // and exactly one variable binding.
        if (m.Version != VersionCode.V2 || m.TypeCode() != SnmpType.ResponsePdu || m.RequestId() != id || !m.Community().GetRaw().AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(tool.Password)) || m.Pdu().ErrorStatus.ToInt32() != 0 || m.Pdu().ErrorIndex.ToInt32() != 0 || m.Variables().Count != 1)
            throw new InvalidDataException("RESPONSE_INVALID");
        return Accept(m.Variables()[0], tool, cursor);
    }
    public static async Task<Next> Query(System.Net.Sockets.Socket socket, IntegrationTool tool, string cursor, CancellationToken ct, Action demand, ReportMessage? engine = null, IPrivacyProvider? privacy = null)
    {
        if (!socket.Connected || !tool.Valid() || !IsProfile(tool.SnmpProfile) || !ValidCursor(tool.SnmpProfile, cursor)) throw new InvalidDataException("CONFIG_INVALID");
        // Both ids are drawn from 1 up to int.MaxValue minus one. The v2c path checks only id, and
        // the v3 path passes both to the decoder.
        var mid = RandomNumberGenerator.GetInt32(1, int.MaxValue); var id = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        var req = new List<Variable> { new(new ObjectIdentifier(cursor)) };
        // The v3 branch throws CONFIG_INVALID before anything is sent if privacy or engine is
        // null.
        var send = tool.SnmpVersion == "V3_AUTH_PRIV"
            ? new GetNextRequestMessage(VersionCode.V3, mid, id, new OctetString(tool.SnmpUser!), OctetString.Empty, req, privacy ?? throw new InvalidDataException("CONFIG_INVALID"), 4096, engine ?? throw new InvalidDataException("CONFIG_INVALID"))
            : new GetNextRequestMessage(id, VersionCode.V2, new OctetString(tool.Password!), req);
        var outgoing = send.ToBytes();
        var incoming = new byte[4097];
        // Decoding finishes inside the try, so both buffers are zeroed only after the result
        // exists, whether it succeeds or throws.
        try
        {
            // demand runs before sending and again after receiving, and any exception it throws
            // propagates.
            demand(); await socket.SendAsync(outgoing, SocketFlags.None, ct);
            var n = await socket.ReceiveAsync(incoming, SocketFlags.None, ct);
            demand();
            return tool.SnmpVersion == "V3_AUTH_PRIV"
                ? Accept(SnmpV3Inventory.DecodeVariable(incoming, n, mid, id, engine, privacy, tool), tool, cursor)
                : DecodeV2(incoming, n, id, tool, cursor);
        }
        finally { CryptographicOperations.ZeroMemory(outgoing); CryptographicOperations.ZeroMemory(incoming); }
    }
    /// <summary>
    /// Copies the connection and credential fields, switches to the per-row profile and sets
    /// SnmpRow, so field reads target one neighbour row.
    /// </summary>
    public static IntegrationTool RowTool(IntegrationTool tool, string row) => new()
    {
        Id = tool.Id, Provider = "SNMP", NetworkApproved = tool.NetworkApproved, NetworkAddress = tool.NetworkAddress, NetworkInterfaceId = tool.NetworkInterfaceId,
        SnmpProfile = RowProfile(tool.SnmpProfile), SnmpRow = row, SnmpVersion = tool.SnmpVersion, SnmpAuthentication = tool.SnmpAuthentication, SnmpUser = tool.SnmpUser, SnmpPrivacyPassword = tool.SnmpPrivacyPassword, Password = tool.Password
    };
    /// <summary>Queries at most four increasing full row indices and one row's fixed allowlist per exchange.</summary>
    public static async Task<JsonObject> Collect(IntegrationTool tool, Func<string, CancellationToken, Task<Next>> next, Func<SnmpInventory.Field, CancellationToken, Task<JsonObject>> read, CancellationToken ct, CancellationToken budget)
    {
        if (!tool.Valid() || !IsProfile(tool.SnmpProfile)) throw new InvalidDataException("CONFIG_INVALID");
        // ROW_LIMIT stays the termination only when the loop ends by reaching MaximumRows.
        var rows = new JsonArray(); var cursor = Root(tool.SnmpProfile); var term = "ROW_LIMIT";
        for (; rows.Count < MaximumRows; )
        {
            ct.ThrowIfCancellationRequested();
            if (budget.IsCancellationRequested) { term = "TIMEOUT"; break; }
            Next found;
            // If the caller's ct is cancelled, the cancellation propagates. Otherwise a
            // cancellation is treated as the budget running out. UnauthorizedAccessException
            // propagates, and any other failure ends the walk as INVALID_RESPONSE.
            try { found = await next(cursor, budget); }
            catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); term = "TIMEOUT"; break; }
            catch (UnauthorizedAccessException) { throw; }
            catch { term = "INVALID_RESPONSE"; break; }
            // A Next with no row and an unrecognised End, or a null End, is treated as an invalid
            // response.
            if (found.Row is null) { term = found.End is "END_OF_TABLE" or "UNSUPPORTED" ? found.End! : "INVALID_RESPONSE"; break; }
            // Rechecks row validity, rejects duplicate rows and requires strict progress past the
            // cursor, so a delegate that skips Accept cannot loop or go backwards.
            if (!TopologyInventory.ValidRow(RowProfile(tool.SnmpProfile), found.Row) || rows.Any(r => r!["profileRow"]?.GetValue<string>() == found.Row) || Compare(Root(tool.SnmpProfile) + "." + found.Row, cursor) <= 0) { term = "INVALID_RESPONSE"; break; }
            var row = RowTool(tool, found.Row);
            var observations = await SnmpInventory.Collect(read, ct, TopologyInventory.Fields(row.SnmpProfile, found.Row), budget);
            rows.Add(new JsonObject { ["profileRow"] = found.Row, ["observations"] = observations });
            cursor = Root(tool.SnmpProfile) + "." + found.Row;
        }
        // Caller cancellation during the last row read surfaces as an exception, not as a partial
        // result.
        ct.ThrowIfCancellationRequested();
        return Set(tool, rows, term);
    }
    private static JsonObject Set(IntegrationTool tool, JsonArray rows, string term)
    {
        // With no rows this is vacuously true.
        var complete = rows.SelectMany(r => r!["observations"]!.AsArray()).All(o => o!["status"]?.GetValue<string>() == "SUCCESS");
        // END_OF_TABLE with zero rows gives SUCCESS. ROW_LIMIT with four rows gives PARTIAL even
        // if every field succeeded. UNSUPPORTED with no rows gives UNSUPPORTED, and TIMEOUT with
        // no rows gives FAILED.
        var status = term == "END_OF_TABLE" && complete ? "SUCCESS" : rows.Count > 0 ? "PARTIAL" : term == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED";
        return new JsonObject
        {
            ["kind"] = "NETWORK_TOPOLOGY", ["schemaVersion"] = 1, ["targetIp"] = tool.NetworkAddress, ["interfaceId"] = tool.NetworkInterfaceId,
            ["protocol"] = tool.SnmpVersion == "V3_AUTH_PRIV" ? SnmpV3Inventory.ProtocolFor(tool) : "SNMP_V2C",
            ["profile"] = tool.SnmpProfile, ["columnOid"] = Root(tool.SnmpProfile), ["source"] = "snmp_getnext_then_get", ["maximumRows"] = MaximumRows, ["termination"] = term, ["rows"] = rows.DeepClone(), ["status"] = status
        };
    }
    /// <summary>Strictly matches this bounded parent and child contract before anything leaves the collection boundary.</summary>
    public static JsonObject Parse(JsonNode? raw, IntegrationTool tool)
    {
        // Rejects a missing rows array, more than MaximumRows rows, or an unknown termination. It
        // also rejects ROW_LIMIT without exactly four rows and UNSUPPORTED with any rows.
        if (!tool.Valid() || !IsProfile(tool.SnmpProfile) || raw is not JsonObject o || o["rows"] is not JsonArray rows || rows.Count > MaximumRows || o["termination"]?.GetValue<string>() is not { } term || term is not ("END_OF_TABLE" or "ROW_LIMIT" or "TIMEOUT" or "INVALID_RESPONSE" or "UNSUPPORTED") || (term == "ROW_LIMIT" && rows.Count != MaximumRows) || (term == "UNSUPPORTED" && rows.Count != 0)) throw new InvalidDataException("RESPONSE_INVALID");
        var cursor = Root(tool.SnmpProfile);
        foreach (var child in rows)
        {
            // Each row object must hold exactly two keys and a valid row index strictly after the
            // previous one, which keeps rows ordered and unique.
            if (child is not JsonObject r || r.Count != 2 || r["profileRow"]?.GetValue<string>() is not { } row || !TopologyInventory.ValidRow(RowProfile(tool.SnmpProfile), row) || Compare(Root(tool.SnmpProfile) + "." + row, cursor) <= 0) throw new InvalidDataException("RESPONSE_INVALID");
            // Validates each row's observations against its per-row tool; the return value is
            // unused.
            SnmpInventory.Parse(r["observations"], RowTool(tool, row));
            cursor = Root(tool.SnmpProfile) + "." + row;
        }
        // Rebuilding with Set and requiring deep equality rejects extra fields, altered metadata
        // and a status inconsistent with the rows and termination.
        var canonical = Set(tool, rows, term);
        return JsonNode.DeepEquals(raw, canonical) ? canonical : throw new InvalidDataException("RESPONSE_INVALID");
    }
}
