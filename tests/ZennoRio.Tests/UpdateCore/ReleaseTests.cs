/*
 * Tests the signed-release path of the updater. Release.Keys loads trusted public keys from a JSON
 * file, and Release.Verify checks a manifest's ECDSA P-256 signature against them and validates
 * its contents. Release.Installable decides whether a verified manifest may be applied.
 * Release.Package checks a zip against the manifest, and Release.Extract then unpacks it into a
 * fresh directory. Versions.Compare ordering is tested alongside, since Installable depends on it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZennoRio.Security.Agent.UpdateCore;

namespace ZennoRio.Tests.UpdateCore;

public class ReleaseTests
{
    /// <summary>
    /// One key for the whole class; TrustedKeys registers its public half as release-1, so anything
    /// produced by Sign verifies.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Serialises with Release.Json so property names match what Verify expects. The package hash
    /// is lowercase hex SHA-256 and the size is the byte count, which is what Package later
    /// compares. The defaults, version 1.0.2 and minimum updater 1.0.1, are the values the other
    /// tests are built around.
    /// </summary>
    internal static byte[] Manifest(string keyId, byte[] package, string version = "1.0.2", string minimumUpdater = "1.0.1") =>
        JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest("WP-AGENT-UPDATE-1", "6f9619ff-8b86-d011-b42d-00c04fc964ff", version,
            "STABLE", keyId, Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), package.Length, "zip",
            "ZennoRio.Security.Agent.exe", minimumUpdater, "2026-12-01T10:00:00Z"), Release.Json);

    /// <summary>
    /// Uses the fixed-length r‖s concatenation (64 bytes for P-256) rather than DER, the form
    /// Verify accepts in the first assertion below.
    /// </summary>
    static byte[] Sign(byte[] data) => Key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    static IReadOnlyDictionary<string, string> TrustedKeys()
    {
        // A fresh temporary directory on each call keeps tests from sharing a key file.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted-keys.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string> { ["release-1"] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) }));
        return Release.Keys(path);
    }

    /// <summary>
    /// Each entry holds the two bytes "{}". Passing leaveOpen true keeps the memory stream usable
    /// after the archive is disposed. The archive must be disposed before ToArray so that the zip
    /// directory is written.
    /// </summary>
    internal static byte[] Zip(params string[] names)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (string name in names)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(Encoding.UTF8.GetBytes("{}"));
            }
        return memory.ToArray();
    }

    [Fact]
    public void VerifyAcceptsTrustedSignatureOnly()
    {
        var keys = TrustedKeys();
        byte[] manifest = Manifest("release-1", [1, 2, 3]);
        Assert.Equal("1.0.2", Release.Verify(manifest, Sign(manifest), keys).Version);

        byte[] changed = (byte[])manifest.Clone();
        // Flipping one bit near the end changes the manifest while keeping the original's
        // signature, giving SIGNATURE_INVALID.
        changed[^3] ^= 1;
        Assert.Equal("SIGNATURE_INVALID", Assert.Throws<InvalidDataException>(() => Release.Verify(changed, Sign(manifest), keys)).Message);

        byte[] unknownKey = Manifest("release-2", [1, 2, 3]);
        // A correctly signed manifest naming a key id absent from the trusted set is reported as
        // MANIFEST_INVALID, not as a signature failure.
        Assert.Equal("MANIFEST_INVALID", Assert.Throws<InvalidDataException>(() => Release.Verify(unknownKey, Sign(unknownKey), keys)).Message);

        // A validly signed manifest with an unknown extra property is still rejected, so
        // unexpected fields are refused.
        byte[] extraField = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).TrimEnd('}') + ",\"extra\":1}");
        Assert.Throws<InvalidDataException>(() => Release.Verify(extraField, Sign(extraField), keys));

        // A minimum updater below 1.0.1 is refused by Verify itself, before any install check.
        byte[] oldUpdater = Manifest("release-1", [1], minimumUpdater: "1.0.0");
        Assert.Equal("UPDATER_CONTRACT_INVALID", Assert.Throws<InvalidDataException>(() => Release.Verify(oldUpdater, Sign(oldUpdater), keys)).Message);
    }

    [Fact]
    public void InstallableAndVersionOrder()
    {
        var m = JsonSerializer.Deserialize<ReleaseManifest>(Manifest("k", [1]), Release.Json)!;
        // Manifest 1.0.2 is installable when the first version is 1.0.1. It fails with
        // VERSION_INVALID when that version equals the manifest's own or when the last argument
        // differs from the manifest's release id. A minimum updater above the second version gives
        // UPDATER_TOO_OLD.
        Release.Installable(m, "1.0.1", "1.0.1", m.ReleaseId);
        Assert.Equal("VERSION_INVALID", Assert.Throws<InvalidDataException>(() => Release.Installable(m, "1.0.2", "1.0.1", m.ReleaseId)).Message);
        Assert.Equal("VERSION_INVALID", Assert.Throws<InvalidDataException>(() => Release.Installable(m, "1.0.1", "1.0.1", Guid.NewGuid().ToString())).Message);
        Assert.Equal("UPDATER_TOO_OLD", Assert.Throws<InvalidDataException>(() => Release.Installable(m with { MinimumUpdaterVersion = "2.0.0" }, "1.0.1", "1.0.1", m.ReleaseId)).Message);

        // Segments compare as numbers (10 > 9), and a pre-release sorts below its release. Numeric
        // pre-release parts compare numerically (2 < 10) and below alphanumeric ones. Build
        // metadata after '+' is ignored, and a leading zero is rejected.
        Assert.True(Versions.Compare("1.10.0", "1.9.9") > 0);
        Assert.True(Versions.Compare("1.0.0-rc.1", "1.0.0") < 0);
        Assert.True(Versions.Compare("1.0.0-rc.2", "1.0.0-rc.10") < 0);
        Assert.True(Versions.Compare("1.0.0-1", "1.0.0-alpha") < 0);
        Assert.Equal(0, Versions.Compare("1.0.0+build.1", "1.0.0"));
        Assert.Throws<InvalidDataException>(() => Versions.Compare("01.0.0", "1.0.0"));
    }

    [Fact]
    public void PackageAndExtractRules()
    {
        byte[] zip = Zip("ZennoRio.Security.Agent.exe", "ZennoRio.Security.Agent.dll", "ZennoRio.Security.Agent.runtimeconfig.json");
        var m = JsonSerializer.Deserialize<ReleaseManifest>(Manifest("k", zip), Release.Json)!;
        using var stream = new MemoryStream(zip);
        // Package checks the stream against the manifest's hash and size, then the same stream
        // goes to Extract.
        Release.Package(stream, m);
        string target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "next");
        Release.Extract(stream, target);
        Assert.True(File.Exists(Path.Combine(target, "ZennoRio.Security.Agent.dll")));
        // Extracting into a directory that already exists fails with DESTINATION_EXISTS.
        Assert.Equal("DESTINATION_EXISTS", Assert.Throws<InvalidDataException>(() => Release.Extract(new MemoryStream(zip), target)).Message);

        // Dropping the last byte changes both hash and length, giving PACKAGE_INVALID.
        Assert.Equal("PACKAGE_INVALID", Assert.Throws<InvalidDataException>(() => Release.Package(new MemoryStream(zip[..^1]), m)).Message);
        string other = Path.Combine(Directory.CreateTempSubdirectory().FullName, "next");
        // A fourth file beyond the expected three breaks the layout check.
        Assert.Equal("ZIP_LAYOUT", Assert.Throws<InvalidDataException>(() => Release.Extract(new MemoryStream(Zip(
            "ZennoRio.Security.Agent.exe", "ZennoRio.Security.Agent.dll", "ZennoRio.Security.Agent.runtimeconfig.json", "ZennoRio.Security.Agent.Updater.dll")), other)).Message);
        // An entry that climbs out of the target gives ZIP_INVALID, and a failed Extract leaves no
        // target directory behind.
        Assert.Equal("ZIP_INVALID", Assert.Throws<InvalidDataException>(() => Release.Extract(new MemoryStream(Zip("../evil.dll")), other)).Message);
        Assert.False(Directory.Exists(other));
    }
}
