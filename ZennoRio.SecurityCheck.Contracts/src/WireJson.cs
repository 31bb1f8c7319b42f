using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Contracts;

/// <summary>
/// Read/inspect helpers around the API's camelCase JSON, kept in one place so
/// wire handling stays explicit (answers are values, so runtime JSON is the
/// honest structure rather than a model per question).
/// </summary>
public static class WireJson
{
    /// <summary>Shared serializer options matching the API's camelCase wire.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>Serializes a typed value into the runtime JSON structure.</summary>
    public static JsonNode Node(object value) =>
        JsonSerializer.SerializeToNode(value, Options)!;

    /// <summary>Extracts a string value; non-string primitives are rendered to text.</summary>
    public static string Text(this JsonNode? node)
    {
        // Only JSON strings pass this test, and they must be returned unquoted here, because
        // ToJsonString would wrap them in quotes ("abc" would read as "\"abc\"").
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        // A missing property or JSON null reads as an empty string. Numbers, booleans, arrays and
        // objects come back as compact JSON text, so 42 reads as "42" and true as "true".
        return node?.ToJsonString() ?? "";
    }

    /// <summary>Extracts an integer value; non-numeric primitives fall back to the default.</summary>
    public static int Number(this JsonNode? node, int fallback = 0) =>
        node is JsonValue value && value.TryGetValue<int>(out var number) ? number : fallback;

    /// <summary>Extracts a boolean value; non-boolean primitives read as false.</summary>
    public static bool Flag(this JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>Array elements, or none when the node is not an array.</summary>
    public static IEnumerable<JsonNode> Items(this JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonNode>() : [];

    /// <summary>Answers array to a code-to-value map for run scripting.</summary>
    public static JsonObject Map(this JsonNode answers) =>
        new(answers.Items().Select(a => new KeyValuePair<string, JsonNode?>(
            a["code"].Text(), a["value"]?.DeepClone())));
}
