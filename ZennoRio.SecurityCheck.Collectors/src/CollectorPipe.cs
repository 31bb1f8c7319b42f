using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using ZennoRio.SecurityCheck.Collectors.Providers;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors;

/// <summary>One request from the parent to the CollectorHost child.</summary>
public sealed record CollectorRequest(string Nonce, string[] Modules, string[] Keys, NetworkSelection? Network);

/// <summary>One message from the child: an observation, a stage, or the end of a module.</summary>
public sealed record CollectorMessage(string Nonce, string Module, ObservationCandidate? Observation, bool Completed, bool Elevated, string? Stage = null);

/// <summary>Exit codes of the CollectorHost process.</summary>
public enum ExitCode { Success = 0, SchemaError = 2, Timeout = 4 }

/// <summary>
/// Length-prefixed JSON frames over a pipe: a 4-byte little-endian length and UTF-8 JSON in the
/// camelCase wire form.
/// </summary>
public static class CollectorPipe
{
    public const int MaxFrameBytes = 1024 * 1024;
    // Values read back as JsonNode.Parse makes them, the form the catalog's schemas can evaluate.
    public static readonly JsonSerializerOptions Options = new(WireJson.Options) { Converters = { new ParsedNodeConverter() } };
    private static readonly ConditionalWeakTable<Stream, SemaphoreSlim> Locks = new();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    public static async Task Write<T>(Stream stream, T value, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        var frame = new byte[json.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length); json.CopyTo(frame, 4);
        // Observation events and stage messages may write from several threads; a frame is never split.
        var gate = Locks.GetValue(stream, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { await stream.WriteAsync(frame, ct); await stream.FlushAsync(ct); }
        finally { gate.Release(); }
    }

    public static async Task<T> Read<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxFrameBytes) throw new InvalidDataException("Invalid collector frame length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body, Options) ?? throw new InvalidDataException("Empty collector frame.");
    }

    private sealed class ParsedNodeConverter : JsonConverter<JsonNode>
    {
        public override JsonNode? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => JsonNode.Parse(ref reader);
        public override void Write(Utf8JsonWriter writer, JsonNode value, JsonSerializerOptions options) => value.WriteTo(writer, options);
    }

    public static bool Valid(CollectorRequest? request)
    {
        if (request?.Nonce is null || request.Modules is null || request.Keys is null || !Regex.IsMatch(request.Nonce, "^[0-9A-Fa-f]{32}$")) return false;
        if (request.Modules.Length == 0 || request.Modules.Distinct().Count() != request.Modules.Length || request.Modules.Any(m => !CollectorCatalog.Modules.Contains(m))) return false;
        if (request.Keys.Length == 0 || request.Keys.Distinct().Count() != request.Keys.Length
            || request.Keys.Any(k => !CollectorCatalog.Entries.Any(e => e.Key == k && request.Modules.Contains(e.Module)))) return false;
        return (request.Network is not null) == request.Modules.SequenceEqual(["NETWORK"]);
    }
}
