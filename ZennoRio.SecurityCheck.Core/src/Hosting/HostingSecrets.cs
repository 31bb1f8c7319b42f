/*
 * Keeps a secret in a private char array rather than a string so it can be wiped. Reveal returns a
 * fresh string copy until Dispose zeroes the array and drops it; after that, Reveal throws
 * ObjectDisposedException. The JSON converter throws on both read and write, so serializing any
 * object holding a SecretBuffer fails.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZennoRio.SecurityCheck.Core.Hosting;

[JsonConverter(typeof(SecretBufferConverter))]
public sealed class SecretBuffer : IDisposable
{
    char[]? buffer;
    public SecretBuffer(ReadOnlySpan<char> value)
    {
        // Rejects empty input, input over 512 characters, multi-line input, and any NUL with
        // INVALID_CREDENTIAL.
        if (value.Length is < 1 or > 512 || value.ContainsAny('\r', '\n', '\0')) throw new HostingFault(AccessStatus.INVALID_CREDENTIAL);
        buffer = value.ToArray();
    }
    internal string Reveal() => buffer is { } value ? new string(value) : throw new ObjectDisposedException(nameof(SecretBuffer));
    public override string ToString() => "[REDACTED]";
    public void Dispose() { if (buffer is { } value) { CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(value.AsSpan())); buffer = null; } }
}

public sealed class SecretBufferConverter : JsonConverter<SecretBuffer>
{
    public override SecretBuffer Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException("Secret persistence is forbidden.");
    public override void Write(Utf8JsonWriter writer, SecretBuffer value, JsonSerializerOptions options) => throw new NotSupportedException("Secret persistence is forbidden.");
}

public sealed partial class HostingFault : Exception { public AccessStatus Status { get; } }
