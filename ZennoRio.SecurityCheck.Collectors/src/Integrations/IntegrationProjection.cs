using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>
/// Validates read-only provider projections before they leave the local collector.
/// </summary>
public static class IntegrationProjection
{
    /// <summary>
    /// Returns null for non-strings, text that is blank after trimming, text longer than maximum,
    /// control characters, or secret-like assignments such as "password:".
    /// </summary>
    public static string? Text(JsonNode? value, int maximum = 200)
    {
        if (value is not JsonValue jsonValue || !jsonValue.TryGetValue<string>(out var text))
            return null;
        text = text.Trim();
        return text.Length > 0 && text.Length <= maximum && !text.Any(char.IsControl)
            && !Regex.IsMatch(text, "(?:password|passphrase|api.?key|access.?token|refresh.?token|cookie|credential)\\s*[:=]",
                RegexOptions.IgnoreCase)
            ? text : null;
    }

    public static DateTimeOffset? Time(JsonNode? value, DateTimeOffset now)
    {
        // Only timestamps with Z or an explicit offset are accepted. Values before 2000 or after
        // now are dropped, and the rest are returned in UTC.
        var text = Text(value, 80);
        return text is not null && Regex.IsMatch(text, "(?:Z|[+-]\\d{2}:\\d{2})$")
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed) && parsed.Year >= 2000 && parsed <= now
            ? parsed.ToUniversalTime() : null;
    }

    // Only JSON integer literals are accepted; strings, fractions, signs, exponents and values
    // above JavaScript's exact integer range are rejected.
    public static long? Count(JsonNode? value)
    {
        // A quoted number such as "5" is rejected here, unlike in Counter.
        if (value is not JsonValue jsonValue ||
            jsonValue.TryGetValue<string>(out _)) return null;
        var text = jsonValue.ToJsonString();
        // 9_007_199_254_740_991 is 2^53 - 1.
        return Regex.IsMatch(text, "^(0|[1-9]\\d*)$")
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number <= 9_007_199_254_740_991L ? number : null;
    }

    // Byte counters can exceed the JavaScript integer range. Preserve the exact integer as
    // a bounded aggregate string instead of falsely reporting a missing count or retaining an unbounded number.
    public static string? Counter(JsonNode? value)
    {
        if (value is null) return null;
        string text = value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var raw)
            ? raw : value.ToJsonString();
        // Accepts a JSON number or a numeric string with at most 39 digits and no leading zeros,
        // capped at 2^128 - 1, which itself has 39 digits.
        return Regex.IsMatch(text, "^(0|[1-9]\\d{0,38})$")
            && BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var counter)
            && counter <= (BigInteger.One << 128) - 1
            ? counter.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// collectedAt uses the round-trip "O" format. A null error or data is written as JSON null.
    /// </summary>
    public static JsonObject Outcome(IntegrationTool tool, DateTimeOffset at, string status,
        string? error, JsonNode? data) => new()
    {
        ["id"] = tool.Id,
        ["provider"] = tool.Provider,
        ["collectedAt"] = at.ToString("O"),
        ["status"] = status,
        ["errorCode"] = error,
        ["data"] = data
    };
}
