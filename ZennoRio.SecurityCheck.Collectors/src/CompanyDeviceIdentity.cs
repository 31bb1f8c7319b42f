/*
 * Keeps a per-machine device identity, a GUID plus a 32-byte random claim, in a file encrypted
 * with machine-scope DPAPI under the common application data folder, next to an optional plain
 * JSON company hint. CreateOrLoad builds the directory with a protected ACL and writes the
 * encrypted state once. It then goes through Load, the same path every later caller takes. Load,
 * LoadHint and SaveHint all start with EnsureSafeLeaf, which rejects reparse points on the path
 * and any owner or allow rule outside the permitted SIDs before a byte is read or written. The
 * loaded claim lives in a disposable object that zeroes it.
 */
namespace ZennoRio.SecurityCheck.Collectors;

using System.Buffers.Binary;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// ValidateHint requires exactly eight ASCII digits for the code, e.g. "12345678" passes and
/// "1234567" fails, and a location name of 1 to 200 characters that is not all whitespace and has
/// no control characters.
/// </summary>
public sealed record CompanyAssociationHint(string CompanyCode, string LocationName);

public sealed class CompanyDeviceIdentity : IDisposable
{
    /// <summary>
    /// Private copy of the secret, zeroed in place by Dispose, after which ClaimForAssociation
    /// throws.
    /// </summary>
    private readonly byte[] claim;
    private bool disposed;

    public string DeviceId { get; }

    public CompanyDeviceIdentity(string deviceId, byte[] secret)
    {
        // Only the hyphenated 36-character GUID form and a secret of exactly 32 bytes are
        // accepted. The array is copied so the caller can zero its own buffer, as Load does right
        // after.
        if (!Guid.TryParseExact(deviceId, "D", out _) || secret.Length != 32)
            throw new InvalidDataException("DEVICE_IDENTITY_INVALID");
        DeviceId = deviceId;
        claim = secret.ToArray();
    }

    public string ClaimForAssociation()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The 32 bytes become 64 lowercase hex characters, e.g. bytes 0xAB 0x01 give "ab01".
        return Convert.ToHexString(claim).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps the claim out of any string formatting of the object.
    /// </summary>
    public override string ToString() => "ZennoRio device identity (protected)";

    public void Dispose()
    {
        // Repeated calls only zero the array again.
        CryptographicOperations.ZeroMemory(claim);
        disposed = true;
    }

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZennoRio", "DeviceIdentity");
    public static string StatePath => Path.Combine(DirectoryPath, "identity.bin");

    private static void ValidateHint(CompanyAssociationHint hint)
    {
        if (!Regex.IsMatch(hint.CompanyCode, @"^[0-9]{8}$") || string.IsNullOrWhiteSpace(hint.LocationName)
            || hint.LocationName.Length > 200 || hint.LocationName.Any(char.IsControl))
            throw new InvalidDataException("DEVICE_HINT_INVALID");
    }

    public static CompanyAssociationHint? LoadHint()
    {
        // A missing directory throws FileNotFoundException, while a missing company.json returns
        // null.
        EnsureSafeLeaf();
        var path = Path.Combine(DirectoryPath, "company.json");
        var file = new FileInfo(path);
        if (!file.Exists) return null;
        // The 2048-byte cap bounds the parse, and a reparse-point file is refused so the read
        // stays on this path.
        if (file.Length > 2048 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("DEVICE_HINT_INVALID");
        var hint = JsonSerializer.Deserialize<CompanyAssociationHint>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("DEVICE_HINT_INVALID");
        ValidateHint(hint);
        return hint;
    }

    public static void SaveHint(CompanyAssociationHint hint)
    {
        EnsureSafeLeaf();
        ValidateHint(hint);
        // Validation runs before the role check, so bad input fails with DEVICE_HINT_INVALID even
        // for a non-administrator.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException();
        var path = Path.Combine(DirectoryPath, "company.json");
        var temporary = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Writes to a uniquely named temp file in the same directory and flushes it to disk,
            // then moves it over company.json with overwrite. Readers therefore see either the old
            // file or the complete new one, and finally removes the temp file if the move failed.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(hint)); stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static SecurityIdentifier ServiceSid()
    {
        // Derives the virtual service account SID for this service name. SHA-1 of the uppercased
        // UTF-16LE name gives 20 bytes, read as five little-endian 32-bit values after S-1-5-80,
        // e.g. digest bytes 01 00 00 00 give sub-authority 1.
        var digest = SHA1.HashData(Encoding.Unicode.GetBytes("ZennoRioSecurityAgent".ToUpperInvariant()));
        return new SecurityIdentifier("S-1-5-80-" + string.Join("-", Enumerable.Range(0, 5).Select(i =>
            BinaryPrimitives.ReadUInt32LittleEndian(digest.AsSpan(i * 4, 4)))));
    }

    /// <summary>
    /// LocalSystem, BUILTIN\Administrators and the service SID; the checks below reject the service
    /// SID when it holds any write right.
    /// </summary>
    private static HashSet<string> AllowedAclPrincipals() =>
        ["S-1-5-18", "S-1-5-32-544", ServiceSid().Value];

    private static void EnsureSafeParent()
    {
        // The parent must be owned by LocalSystem or Administrators, and no other principal may
        // hold an allow rule with a WriteRights bit that applies to the parent itself.
        // Inherit-only rules are skipped because they reach only children, and deny rules are not
        // examined.
        var parent = new DirectoryInfo(DirectoryPath).Parent!.GetAccessControl();
        var allowed = new HashSet<string>(["S-1-5-18", "S-1-5-32-544"]);
        if (parent.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !allowed.Contains(owner.Value))
            throw new InvalidDataException("DEVICE_IDENTITY_PARENT_UNSAFE");
        foreach (FileSystemAccessRule rule in parent.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                && !allowed.Contains(rule.IdentityReference.Value) && (rule.FileSystemRights & WriteRights) != 0)
                throw new InvalidDataException("DEVICE_IDENTITY_PARENT_UNSAFE");
    }

    /// <summary>
    /// CreateFiles shares its value with WriteData, and AppendData with CreateDirectories, so file
    /// writes and subfolder creation are both covered.
    /// </summary>
    private static readonly FileSystemRights WriteRights = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private static void EnsureNoReparsePathAncestors()
    {
        // Walks from the leaf up to the root, skipping directories that do not exist yet, so it
        // can run before creation.
        for (var directory = new DirectoryInfo(DirectoryPath); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("DEVICE_IDENTITY_PATH_UNSAFE");
    }

    private static void EnsureSafeLeaf()
    {
        EnsureNoReparsePathAncestors();
        if (!Directory.Exists(DirectoryPath)) throw new FileNotFoundException("DEVICE_IDENTITY_MISSING");
        EnsureSafeParent();
        var security = new DirectoryInfo(DirectoryPath).GetAccessControl();
        // Inheritance must be blocked so the leaf's ACL is exactly what was set on it.
        if (!security.AreAccessRulesProtected) throw new InvalidDataException("DEVICE_IDENTITY_ACL_UNSAFE");
        var allowed = AllowedAclPrincipals();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !allowed.Contains(owner.Value))
            throw new InvalidDataException("DEVICE_IDENTITY_OWNER_UNSAFE");
        // Inherited and explicit rules alike are checked.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (!allowed.Contains(rule.IdentityReference.Value)
                || (rule.IdentityReference.Value == ServiceSid().Value && (rule.FileSystemRights & WriteRights) != 0)))
                throw new InvalidDataException("DEVICE_IDENTITY_ACL_UNSAFE");
    }

    public static CompanyDeviceIdentity Load()
    {
        EnsureSafeLeaf();
        var file = new FileInfo(StatePath);
        // The same owner and ACL rules are applied to identity.bin itself, since a file can carry
        // its own explicit rules.
        if (!file.Exists || file.Length > 4096 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("DEVICE_IDENTITY_INVALID");
        var allowed = AllowedAclPrincipals();
        var security = file.GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !allowed.Contains(owner.Value))
            throw new InvalidDataException("DEVICE_IDENTITY_OWNER_UNSAFE");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (!allowed.Contains(rule.IdentityReference.Value)
                || (rule.IdentityReference.Value == ServiceSid().Value && (rule.FileSystemRights & WriteRights) != 0)))
                throw new InvalidDataException("DEVICE_IDENTITY_ACL_UNSAFE");
        var protectedJson = File.ReadAllBytes(StatePath);
        var additionalEntropy = "ZennoRio.CompanyDevice.v1"u8.ToArray();
        // Decrypts with the same entropy bytes CreateOrLoad used; a blob with other entropy or
        // from another machine makes Unprotect throw.
        var json = ProtectedData.Unprotect(
            protectedJson, additionalEntropy, DataProtectionScope.LocalMachine);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The constructor re-checks the GUID and the 32-byte length. The claim copy and the
            // decrypted JSON are both zeroed whether or not construction succeeds.
            var claim = Convert.FromHexString(root.GetProperty("claim").GetString()!);
            try { return new CompanyDeviceIdentity(root.GetProperty("deviceId").GetString()!, claim); }
            finally { CryptographicOperations.ZeroMemory(claim); }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public static CompanyDeviceIdentity CreateOrLoad()
    {
        // An existing state file is never regenerated: Load throws on a bad one instead of it
        // being replaced.
        if (File.Exists(StatePath)) return Load();
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("DEVICE_IDENTITY_ADMIN_REQUIRED");
        EnsureNoReparsePathAncestors();
        if (!Directory.Exists(DirectoryPath))
        {
            var security = new DirectorySecurity();
            // Blocks inheritance without copying inherited rules and sets Administrators as owner.
            // LocalSystem and Administrators get full control and the service SID read and
            // execute, all inherited by files and subfolders.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var sid in AllowedAclPrincipals())
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                    sid == ServiceSid().Value ? FileSystemRights.ReadAndExecute
                        : FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            var parent = new DirectoryInfo(DirectoryPath).Parent!;
            // A missing parent is created with the same ACL and must then pass EnsureSafeParent,
            // and the reparse walk repeats just before the leaf is created.
            if (!parent.Exists) parent.Create(security);
            EnsureSafeParent();
            EnsureNoReparsePathAncestors();
            new DirectoryInfo(DirectoryPath).Create(security);
        }
        EnsureSafeLeaf();
        // The property names written here must match those Load reads.
        var claim = RandomNumberGenerator.GetBytes(32);
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            deviceId = Guid.NewGuid().ToString("D"),
            claim = Convert.ToHexString(claim).ToLowerInvariant()
        });
        try
        {
            var encrypted = ProtectedData.Protect(
                json,
                "ZennoRio.CompanyDevice.v1"u8.ToArray(),
                DataProtectionScope.LocalMachine);
            var temporary = Path.Combine(DirectoryPath,
                ".identity-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(encrypted); stream.Flush(true);
                }
                // Without overwrite, if another process created identity.bin first, the
                // IOException is swallowed and this copy is discarded. All callers then converge
                // on one identity through the Load below.
                try { File.Move(temporary, StatePath, false); }
                catch (IOException) when (File.Exists(StatePath))
                {
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(claim);
            CryptographicOperations.ZeroMemory(json);
        }
        // Reloading applies the file's owner and ACL checks and returns whichever identity is
        // actually on disk.
        return Load();
    }
}
