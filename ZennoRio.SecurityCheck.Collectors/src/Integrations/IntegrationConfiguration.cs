/*
 * Stores the list of integration tools in a file encrypted with Windows data protection, and
 * computes SHA-256 fingerprints of local executables. Save and Load use the same serializer
 * options and entropy value, so a file decrypts only under the scope it was written with. Both run
 * Validate, and both zero the plaintext JSON buffer after use.
 */
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

public static class IntegrationConfiguration
{
    private static readonly JsonSerializerOptions Json = new(WireJson.Options)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    private static readonly byte[] Entropy = "ZennoRio.Integrations.v1"u8.ToArray();

    public static async Task<string> Fingerprint(string path, CancellationToken ct = default)
    {
        // Rejects any path that fails IntegrationTool.LocalFile or lacks a case-insensitive .exe
        // extension.
        if (!IntegrationTool.LocalFile(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CONFIG_INVALID");

        using var lease = new ReviewedFileLock(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size cap is 128 MiB (134,217,728 bytes), and the result is 64 lowercase hex
        // characters.
        if (file.Length > 128L * 1024 * 1024) throw new InvalidDataException("CONFIG_LIMIT");

        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
    }

    public static IntegrationTool[] Load(string file, System.Security.Cryptography.DataProtectionScope scope)
    {
        // A missing file means no tools are configured, not an error.
        if (!File.Exists(file)) return [];
        if (new FileInfo(file).Length > 64 * 1024 || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("CONFIG_INVALID");
        // Unprotect throws if the scope or entropy differs from what Save used.
        byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, scope);
        try
        {
            var tools = JsonSerializer.Deserialize<IntegrationTool[]>(plain, Json) ?? throw new InvalidDataException("CONFIG_INVALID");
            Validate(tools);
            return tools;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Save(string file, System.Security.Cryptography.DataProtectionScope scope, IntegrationTool[] tools)
    {
        Validate(tools);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(tools, Json);
        try
        {
            // The protected blob is larger than the plaintext, so this limit leaves room below
            // Load's 65,536-byte cap.
            if (plain.Length > 60000) throw new InvalidDataException("CONFIG_LIMIT");
            byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, scope);
            string directory = Path.GetDirectoryName(Path.GetFullPath(file))!;
            Directory.CreateDirectory(directory);
            // The file is written to a temporary name in the same directory and then moved over
            // the target, so the target is replaced whole; the finally deletes the temporary file
            // if the move failed.
            string temporary = Path.Combine(directory, ".integrations." + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllBytes(temporary, encrypted);
                File.Move(temporary, file, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Validate(IntegrationTool[] tools)
    {
        // At most 16 tools are allowed, with at most 4 TCP_AVAILABILITY probes, each to a distinct
        // address, interface and port. For example, two probes to the same triple give a distinct
        // count of 1 against 2 and throw. Each tool must also pass Valid, and ids must be unique
        // under ordinal comparison.
        if (tools.Length > 16 || tools.Count(t => t.Provider == "TCP_AVAILABILITY") > 4 ||
            tools.Where(t => t.Provider == "TCP_AVAILABILITY").Select(t => (t.NetworkAddress, t.NetworkInterfaceId, t.ServicePort)).Distinct().Count() != tools.Count(t => t.Provider == "TCP_AVAILABILITY") ||
            tools.Any(t => !t.Valid()) || tools.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != tools.Length)
            throw new InvalidDataException("CONFIG_INVALID");
    }
}
