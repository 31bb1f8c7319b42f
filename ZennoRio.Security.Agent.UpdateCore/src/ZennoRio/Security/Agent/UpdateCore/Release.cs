/*
 * Validates and applies an update. Verify checks a signed manifest against trusted public keys.
 * Installable checks its release id and versions against the running agent. Package checks the
 * downloaded archive's size and hash against the manifest, and Extract checks and unpacks the zip
 * into a fresh directory. The helpers share the same JSON options and reject reparse points before
 * reading or writing files.
 */
namespace ZennoRio.Security.Agent.UpdateCore;

using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
public static class Release
{
    /// <summary>
    /// Property names must match case exactly, and unknown members make deserialization throw.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    public const int MaxPackage = 48 * 1024 * 1024;
    /// <summary>
    /// A missing key file yields no keys, which makes Verify fail. The file is capped at 8192 bytes
    /// and maps key id to base64 public key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Keys(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(BoundedFile(path, 8192)
            .AsSpan(), Json) ?? throw new InvalidDataException()
        : new Dictionary<string, string>();
    /// <summary>
    /// The length is checked before allocating, so a larger file never gets buffered.
    /// </summary>
    public static byte[] BoundedFile(string path, int max)
    {
        RejectLinks(path);
        using FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (s.Length > max) throw new InvalidDataException("SIZE_LIMIT");
        byte[] b = new byte[checked((int)s.Length)];
        s.ReadExactly(b);
        return b;
    }
    public static void RejectLinks(string path)
    {
        // Walks from the full path up through every ancestor until GetDirectoryName returns null
        // at the root, and skips components that do not exist yet.
        for (string? q = Path.GetFullPath(path); !string.IsNullOrEmpty(q); q = Path.GetDirectoryName(q))
        {
            if ((File.Exists(q) || Directory.Exists(q)) &&
                (File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("REPARSE_DENIED");
        }
    }
    /// <summary>
    /// Returns the manifest only if at least one key verifies the signature and the KeyId named
    /// inside the manifest is among the keys that verified it.
    /// </summary>
    public static ReleaseManifest Verify(byte[] bytes, byte[] signature,
        IReadOnlyDictionary<string, string> keys)
    {
        // A 64-byte signature is two 32-byte values in fixed-field form, which fits a 256-bit key.
        // The checks also cap manifest size and key count.
        if (bytes.Length is 0 or > 8192 || signature.Length != 64 || keys.Count > 8)
            throw new InvalidDataException("SIGNATURE_INVALID");
        HashSet<string> ok = new();
        foreach ((string k, string p) in keys)
        {
            try
            {
                using ECDsa e = ECDsa.Create();
                e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p),
                    out int read);
                // The key is accepted only if the whole decoded blob was consumed, the key is 256
                // bits on the named curve, and the signature verifies. Malformed base64 or key
                // data just skips that key.
                if (read == Convert.FromBase64String(p).Length &&
                    e.KeySize == 256 && e.ExportParameters(false) is { Curve: { Oid.Value: "1.2.840.10045.3.1.7" } } &&
                    e.VerifyData(bytes, signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) ok.Add(k);
            }
            catch (CryptographicException) { }
            catch (FormatException) { }
        }
        if (ok.Count == 0) throw new InvalidDataException("SIGNATURE_INVALID");
        // UTF-8 decoding throws on invalid bytes instead of substituting characters.
        string t = new UTF8Encoding(false, true).GetString(bytes);
        using JsonDocument d = JsonDocument.Parse(t);
        if (d.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        string[] props = d.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        // Exactly 11 distinct names, one per manifest field, so duplicate or missing JSON
        // properties are rejected before binding.
        if (props.Distinct(StringComparer.Ordinal).Count() != 11 || props.Length != 11) throw new InvalidDataException();
        ReleaseManifest m = JsonSerializer.Deserialize<ReleaseManifest>(t, Json)
            ?? throw new InvalidDataException();
        if (m.Format != "WP-AGENT-UPDATE-1" || !Guid.TryParseExact(m.ReleaseId, "D", out _) ||
            ((m.Channel is not "PILOT" and not "STABLE")) || m.KeyId is null || !ok.Contains(m.KeyId) ||
            !Regex.IsMatch(m.KeyId, "^[A-Za-z0-9_-]{1,64}$") || m.PackageSha256 is null ||
            !Regex.IsMatch(m.PackageSha256, "^[a-f0-9]{64}$") || m.PackageSize <= 0 ||
            m.PackageSize > MaxPackage || m.PackageFormat != "zip" ||
            m.EntryPoint != "ZennoRio.Security.Agent.exe" || m.CreatedAt is null ||
            !m.CreatedAt.EndsWith('Z') || !DateTimeOffset.TryParse(m.CreatedAt, out _)) throw new InvalidDataException("MANIFEST_INVALID");
        // These self-comparisons only parse the version strings, throwing VERSION_INVALID on
        // malformed ones.
        Versions.Compare(m.Version, m.Version);
        Versions.Compare(m.MinimumUpdaterVersion, m.MinimumUpdaterVersion);
        // For example, a manifest with version 0.5.0 or later must demand updater 1.0.1 or later.
        if (Versions.Compare(m.Version, "0.5.0") >= 0 &&
            Versions.Compare(m.MinimumUpdaterVersion, "1.0.1") < 0) throw new InvalidDataException("UPDATER_CONTRACT_INVALID");
        return m;
    }
    /// <summary>
    /// The release must be the one expected and strictly newer than current; for example, 1.2.0
    /// over 1.2.0 fails. The updater must also meet the manifest minimum.
    /// </summary>
    public static void Installable(ReleaseManifest m, string current, string updater, string id)
    {
        if (m.ReleaseId != id || Versions.Compare(m.Version, current) <= 0)
            throw new InvalidDataException("VERSION_INVALID");
        if (Versions.Compare(m.MinimumUpdaterVersion, updater) > 0) throw new InvalidDataException("UPDATER_TOO_OLD");
    }
    /// <summary>
    /// Both length checks run before hashing. The stream is rewound so the caller can read it again
    /// from the start.
    /// </summary>
    public static void Package(Stream package, ReleaseManifest m)
    {
        if (package.Length != m.PackageSize || m.PackageSize > MaxPackage) throw new InvalidDataException("PACKAGE_INVALID");
        package.Position = 0;
        if (Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant() != m.PackageSha256)
            throw new InvalidDataException("PACKAGE_INVALID");
        package.Position = 0;
    }
    /// <summary>
    /// All entries are validated in a first pass, so nothing is written unless the whole archive
    /// passes. The destination must not exist yet.
    /// </summary>
    public static void Extract(Stream stream, string destination)
    {
        if (Directory.Exists(destination)) throw new InvalidDataException("DESTINATION_EXISTS");
        RejectLinks(Path.GetDirectoryName(destination)!);
        using System.IO.Compression.ZipArchive a = new(stream,
            System.IO.Compression.ZipArchiveMode.Read, true);
        // Allows 1 to 500 entries.
        if (a.Entries.Count is > 500 or 0) throw new InvalidDataException("ZIP_LIMIT");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var e in a.Entries)
        {
            // Shifting the external attributes right by 16 leaves the high mode word, which is
            // masked for the type check below.
            string n = e.FullName; int ft = e.ExternalAttributes >>
                16 & 61440;
            // Names are flat, or sit under one fixed runtimes folder, and must use only plain
            // characters. Reserved device names, duplicates that differ only in case, non-regular
            // entry types and flagged attributes are rejected. Declared sizes total at most 128
            // MiB, and an entry expands to at most 200 times its compressed size.
            if (n.Length is > 200 or 0 || n.Contains('\\') ||
                n.Contains(':') || n.Contains("..") || n.EndsWith('.') || n.EndsWith(' ') || !Regex.IsMatch(n,
                "^(runtimes/win/lib/net8.0/)?[A-Za-z0-9][A-Za-z0-9._-]*$") || Regex.IsMatch(n, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase) || !seen.Add(n) || ft is not (0 or 32768) || (e.ExternalAttributes & 1040) != 0 || e.Length < 0 || (total += e.Length) > 128 * 1024 * 1024 || e.Length > Math.Max(1, e.CompressedLength) * 200)
                throw new InvalidDataException("ZIP_INVALID");
            // Allows only .dll, .json and the entry executable, and rejects names that mention the
            // updater, "trusted", or state.json.
            if (!n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && n != "ZennoRio.Security.Agent.exe" || n.Contains("Updater", StringComparison.OrdinalIgnoreCase) || n.Contains("trusted", StringComparison.OrdinalIgnoreCase) || n == "state.json")
                throw new InvalidDataException("ZIP_LAYOUT");
        }
        // The executable, its main dll and its runtimeconfig must all be present.
        if (!seen.Contains("ZennoRio.Security.Agent.exe") || !seen.Contains("ZennoRio.Security.Agent.dll") ||
            !seen.Contains("ZennoRio.Security.Agent.runtimeconfig.json")) throw new InvalidDataException("ZIP_LAYOUT");
        Directory.CreateDirectory(destination);
        foreach (var e in a.Entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(destination, e.FullName))!);
            using Stream s = e.Open(); using FileStream o = new(Path.Combine(destination, e.FullName),
                FileMode.CreateNew, FileAccess.Write, FileShare.None); byte[] b = new byte[64 * 1024]; long n = 0;
            // Counts bytes as they are read and stops once output exceeds the declared length; a
            // short entry fails after the loop.
            for (int r; (r = s.Read(b)) != 0;)
            {
                n += r; if (n > e.Length) throw new InvalidDataException("ZIP_LIMIT"); o.Write(b, 0, r);
            }
            if (n != e.Length) throw new InvalidDataException("ZIP_INVALID");
            o.Flush(true);
        }
    }
    /// <summary>
    /// Writes to a sibling .tmp file and flushes it to disk, then replaces the target in one move,
    /// so readers see either the old content or the new.
    /// </summary>
    public static void Atomic<T>(string path, T value)
    {
        RejectLinks(path);
        string t = path + ".tmp";
        RejectLinks(t);
        using (FileStream s = new(t, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(s, value, Json); s.Flush(true);
        }
        File.Move(t, path, true);
    }
}
