/*
 * Reads a fixed set of UPS variables from a private-network server on TCP port 3493 and turns them
 * into a normalized power record. Read checks the tool and its permit and binds a socket to the
 * permitted adapter. Collect then requests each name in Variables, in order, through Query, which
 * writes a line built by Command, reads one newline-terminated reply and decodes it with Response.
 * The raw values travel as a UTF-8 JSON object keyed by variable name, and Parse later turns that
 * object into the final record with a SUCCESS or PARTIAL status. Failures travel as exception
 * messages that Read maps to short result codes.
 */
namespace ZennoRio.SecurityCheck.Collectors.Integrations;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>NUT is read-only, LAN-only, and requires the same per-assignment permission as other internal integrations.</summary>
public static class NutInventory
{
    /// <summary>
    /// Collect queries these names in this order, and Command refuses any name outside the list;
    /// Parse requires exactly these keys but only reports the ones it reads.
    /// </summary>
    public static readonly IReadOnlyList<string> Variables = Array.AsReadOnly(
    [
        "ups.mfr", "ups.model", "ups.serial", "ups.status", "ups.load", "ups.temperature",
        "battery.charge", "battery.runtime", "battery.voltage", "input.voltage", "output.voltage"
    ]);

    public static bool ValidConfiguration(IntegrationTool t) =>
        t.NetworkApproved && t.Provider == "NUT" && t.Executable == "" && t.Sha256 == ""
        && t.Password is null && t.Repository is null && t.ConfigurationFile is null
        && !t.DiskNumber.HasValue && t.SnmpProfile is null && !t.SnmpIndex.HasValue
        && t.NetworkAddress is { Length: > 0 and <= 15 }
        && IPAddress.TryParse(t.NetworkAddress, out var a) && a.ToString() == t.NetworkAddress
        && NetworkScope.Private(a)
        && t.NetworkInterfaceId is { Length: > 0 and <= 80 }
        && t.NetworkInterfaceId!.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '{' or '}')
        && t.UpsName is { Length: > 0 and <= 40 }
        && t.UpsName!.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static string Command(string ups, string variable)
    {
        // Checked again here, apart from configuration, so no space or newline can split the
        // request; Command("ups1", "ups.load") gives "GET VAR ups1 ups.load\n".
        if (!System.Text.RegularExpressions.Regex.IsMatch(ups, "^[A-Za-z0-9_-]{1,40}$")
            || !Variables.Contains(variable)) throw new InvalidDataException("CONFIG_INVALID");
        return $"GET VAR {ups} {variable}\n";
    }

    public static string? Response(string line, string ups, string variable)
    {
        // The call is made only for its checks, so a bad name or variable throws CONFIG_INVALID
        // before the reply is examined.
        _ = Command(ups, variable);
        if (line.Length > 1024 || line.Any(c => c < ' ' || c == '\u007F'))
            throw new InvalidDataException("RESPONSE_INVALID");
        // An unsupported variable becomes null instead of an error, so one missing reading does
        // not fail the whole collection.
        if (line is "ERR VAR-NOT-SUPPORTED" or "ERR UNKNOWN-VAR") return null;
        // These throw without a message, which Read reports as PERMISSION_REQUIRED rather than
        // BLOCKED_SCOPE.
        if (line is "ERR ACCESS-DENIED" or "ERR USERNAME-REQUIRED" or "ERR PASSWORD-REQUIRED")
            throw new UnauthorizedAccessException();
        if (line == "ERR DATA-STALE") throw new InvalidDataException("DATA_STALE");
        if (line == "ERR UNKNOWN-UPS") throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        // The reply must echo the exact UPS and variable; for ups1 and ups.load, the reply VAR
        // ups1 ups.load "23" leaves raw as "23" with its quotes.
        var prefix = $"VAR {ups} {variable} ";
        if (!line.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidDataException("RESPONSE_INVALID");
        var raw = line[prefix.Length..];
        if (raw.Length < 2 || raw[0] != '"' || raw[^1] != '"')
            throw new InvalidDataException("RESPONSE_INVALID");
        // NUT escapes quotes and backslashes in quoted values.
        var value = new StringBuilder();
        // Walks only the characters inside the outer quotes. A bare quote is rejected, and a
        // backslash takes the next character literally. A backslash just before the closing quote
        // is rejected. For example, "a\"b" yields a"b.
        for (var i = 1; i < raw.Length - 1; i++)
        {
            var c = raw[i];
            if (c == '"') throw new InvalidDataException("RESPONSE_INVALID");
            if (c == '\\')
            {
                if (++i >= raw.Length - 1) throw new InvalidDataException("RESPONSE_INVALID");
                c = raw[i];
            }
            value.Append(c);
        }
        var text = value.ToString();
        // Values over 200 characters, or text such as "password=" or "API key:", reject the whole
        // reply instead of being stored.
        if (text.Length > 200
            || System.Text.RegularExpressions.Regex.IsMatch(text,
                @"(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\s*[:=]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new InvalidDataException("RESPONSE_INVALID");
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public static async Task<ToolReadResult> Read(IntegrationTool t,
        CancellationToken ct, IntegrationNetworkPermit? permit = null)
    {
        // Both checks return codes before any network access; a missing permit, or one that does
        // not match at the current time, gives BLOCKED_SCOPE.
        if (!t.Valid()) return new(null, null, "CONFIG_INVALID");
        if (permit?.Matches(t, DateTimeOffset.UtcNow) != true) return new(null, null, "BLOCKED_SCOPE");
        // A 10-second limit, linked to the caller's token, bounds the whole connect-and-query
        // exchange.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(TimeSpan.FromSeconds(10));
        // Cancellation by the caller is rethrown, while the internal limit reports TIMEOUT. Scope
        // errors become BLOCKED_SCOPE and other access errors become PERMISSION_REQUIRED. Listed
        // data messages pass through unchanged, other data errors become RESPONSE_INVALID, and
        // anything else becomes NETWORK_UNAVAILABLE.
        try
        {
            // The interface must appear once, with the address and prefix recorded in the permit.
            // Several matches throw in SingleOrDefault, which the final catch reports as
            // NETWORK_UNAVAILABLE.
            var adapter = NetworkMetadata.Adapters().SingleOrDefault(a =>
                                    a.Id == t.NetworkInterfaceId)
                ?? throw new InvalidDataException("NETWORK_UNAVAILABLE");
            if (adapter.Address != permit.LocalAddress || adapter.PrefixLength != permit.PrefixLength)
                throw new UnauthorizedAccessException("NETWORK_SCOPE_CHANGED");
            var scope = new NetworkScope(adapter,
                new NetworkSelection(adapter.Id, adapter.Address, adapter.PrefixLength, true));
            var target = IPAddress.Parse(t.NetworkAddress!);
            // Query runs this before every request, so a permit that stops matching partway
            // through collection blocks the remaining queries.
            void Validate()
            {
                if (!permit!.Matches(t, DateTimeOffset.UtcNow))
                    throw new UnauthorizedAccessException("BLOCKED_SCOPE");
                NetworkTransport.Validate(scope, target);
            }
            Validate();
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp);
            // The local address and the unicast-interface option keep traffic on the permitted
            // adapter; the option's index is passed in network byte order.
            socket.Bind(new IPEndPoint(scope.LocalAddress, 0));
            socket.SetSocketOption(SocketOptionLevel.IP, TcpAvailabilityInventory.UnicastInterface,
                IPAddress.HostToNetworkOrder(scope.InterfaceIndex));
            await socket.ConnectAsync(new IPEndPoint(target, 3493), stop.Token);
            // The stream does not own the socket; the socket's own using statement closes it.
            await using var stream = new NetworkStream(socket, false);
            async Task<string?> read(string variable, CancellationToken token)
                => await Query(stream, t.UpsName!, variable, token, Validate);
            var values = await Collect(read, stop.Token);
            // The JSON holds one key per variable, with null for absent values, and Parse consumes
            // that shape.
            return new(0, Encoding.UTF8.GetBytes(values.ToJsonString()), null);
        }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return new(null,null,"TIMEOUT"); }
        catch (UnauthorizedAccessException x) when (x.Message is "BLOCKED_SCOPE" or "NETWORK_SCOPE_CHANGED" or "ROUTE_NOT_AUTHORIZED") { return new(null, null, "BLOCKED_SCOPE"); }
        catch (UnauthorizedAccessException) { return new(null, null, "PERMISSION_REQUIRED"); }
        catch (InvalidDataException x) when (x.Message is "DATA_STALE" or "DEVICE_IDENTITY_MISMATCH" or "RESPONSE_LIMIT" or "NETWORK_UNAVAILABLE")
        { return new(null, null, x.Message); }
        catch (InvalidDataException) { return new(null, null, "RESPONSE_INVALID"); }
        catch { return new(null, null, "NETWORK_UNAVAILABLE"); }
    }

    /// <summary>
    /// Any exception from read stops the loop and propagates, so a partial object is never
    /// returned.
    /// </summary>
    public static async Task<JsonObject> Collect(Func<string, CancellationToken, Task<string?>> read, CancellationToken ct)
    {
        var values = new JsonObject();
        foreach (var variable in Variables)
        {
            // Cancellation must interrupt future reads.
            ct.ThrowIfCancellationRequested();
            values[variable] = await read(variable, ct);
        }
        return values;
    }

    public static async Task<string?> Query(Stream stream, string ups, string variable, CancellationToken ct,
        Action? validateRoute = null)
    {
        // Building the command first means a bad name throws before the route check or any write.
        var request = Encoding.ASCII.GetBytes(Command(ups, variable));
        validateRoute?.Invoke();
        await stream.WriteAsync(request, ct);
        await stream.FlushAsync(ct);
        var line = new List<byte>();
        var one = new byte[1];
        // Reads one byte at a time so nothing past the newline is consumed. A stream that ends
        // before the newline is RESPONSE_INVALID, and a 1025th byte before it is RESPONSE_LIMIT.
        while (true)
        {
            if (await stream.ReadAsync(one, ct) == 0) throw new InvalidDataException("RESPONSE_INVALID");
            if (one[0] == '\n') break;
            if (line.Count >= 1024) throw new InvalidDataException("RESPONSE_LIMIT");
            line.Add(one[0]);
        }
        try
        {
            // The decoder throws on invalid UTF-8, which becomes RESPONSE_INVALID; a CRLF ending
            // leaves '\r', which Response rejects as a control character.
            return Response(new UTF8Encoding(false, true).GetString([.. line]), ups, variable);
        }
        catch (DecoderFallbackException) { throw new InvalidDataException("RESPONSE_INVALID"); }
    }

    public static JsonObject Parse(JsonNode input, IntegrationTool t)
    {
        // The input must have exactly the Variables keys, as Collect produces.
        if (!t.Valid() || input is not JsonObject o || o.Count != Variables.Count
            || o.Any(p => !Variables.Contains(p.Key)))
            throw new InvalidDataException("RESPONSE_INVALID");
        var incomplete = false;
        // Malformed text fails the whole parse. Null input gives null, and a blank value also
        // gives null; other values are returned trimmed.
        string? Text(string key)
        {
            if (o[key] is null) return null;
            if (o[key] is not JsonValue v || !v.TryGetValue<string>(out var s) || s.Length > 200
                || s.Any(char.IsControl)
                || System.Text.RegularExpressions.Regex.IsMatch(s,
                    @"(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\s*[:=]",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new InvalidDataException("RESPONSE_INVALID");
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        // Bad numbers only mark the record incomplete. battery.charge "105", ups.load "-5", "1e3"
        // or battery.runtime "120.5" each give null and PARTIAL.
        double? Number(string key, double max, bool integer = false, double min = 0)
        {
            var text = Text(key);
            if (text is null) return null;
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^-?\\d+(?:\\.\\d+)?$")
                || !double.TryParse(text,
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)
                || n < min || n > max || (integer && n != Math.Truncate(n)))
            { incomplete = true; return null; }
            return n;
        }
        var known = new HashSet<string>
        { "OL","OB","LB","HB","RB","CHRG","DISCHRG","BYPASS","CAL","OFF","OVER","TRIM","BOOST","FSD","ALARM" };
        // An unknown flag, a repeat or too many flags discards the whole list and marks the record
        // incomplete.
        var status = Text("ups.status")?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (status is not null && (status.Length > 15 || status.Any(f => !known.Contains(f))
            || status.Distinct().Count() != status.Length))
        { status = null; incomplete = true; }
        // Exactly one of OL, OB and OFF must be present: "OL CHRG" gives ON_LINE, while "OL OB" or
        // "LB" alone gives null and PARTIAL.
        var power = status is null ? null : status.Contains("OL") && !status.Contains("OB") && !status.Contains("OFF")
            ? "ON_LINE" : status.Contains("OB") && !status.Contains("OL") && !status.Contains("OFF")
            ? "ON_BATTERY" : status.Contains("OFF") && !status.Contains("OL") && !status.Contains("OB")
            ? "OFF" : null;
        if (power is null) incomplete = true;
        var result = new JsonObject
        {
            ["kind"] = "POWER_UPS", ["serverIp"] = t.NetworkAddress, ["interfaceId"] = t.NetworkInterfaceId,
            ["upsName"] = t.UpsName, ["manufacturer"] = Text("ups.mfr"), ["model"] = Text("ups.model"),
            ["serial"] = Text("ups.serial"), ["powerState"] = power,
            ["statusFlags"] = status is null ? null : new JsonArray(status.Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()),
            ["loadPercent"] = Number("ups.load", 1000), ["temperatureC"] = Number("ups.temperature", 200, min: -50),
            ["batteryChargePercent"] = Number("battery.charge", 100),
            ["batteryRuntimeSeconds"] = Number("battery.runtime", 31536000, integer: true),
            ["batteryVoltage"] = Number("battery.voltage", 1000), ["inputVoltage"] = Number("input.voltage", 1000),
            ["outputVoltage"] = Number("output.voltage", 1000), ["source"] = "nut_protocol"
        };
        // A missing manufacturer or model also gives PARTIAL; other readings that are merely
        // absent do not.
        if (result["manufacturer"] is null || result["model"] is null) incomplete = true;
        result["status"] = incomplete ? "PARTIAL" : "SUCCESS";
        return result;
    }
}
