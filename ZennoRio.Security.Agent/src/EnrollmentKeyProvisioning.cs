/*
 * Creates, once per machine, a non-exportable ECDSA P-256 machine signing key and records its
 * generated name in a small JSON reference file in the device identity directory.
 * EnsureProvisioned requires an administrator and writes the reference only after the key exists.
 * ReadName validates the reference before returning the name. Both work inside a using of
 * CompanyDeviceIdentity.Load().
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Agent;

public static class EnrollmentKeyProvisioning
{
    private static string ReferencePath => Path.Combine(CompanyDeviceIdentity.DirectoryPath, "agent-key.json");

    public static string ReadName()
    {
        using (CompanyDeviceIdentity.Load())
        {
            FileInfo file = new(ReferencePath);
            if (!file.Exists) throw new FileNotFoundException("AGENT_KEY_SETUP_REQUIRED");
            // The reference is rejected if it is larger than 512 bytes or is a reparse point.
            if (file.Length > 512 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("AGENT_KEY_REFERENCE_INVALID");
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file.FullName));
            string value = document.RootElement.GetProperty("keyName").GetString() ?? "";
            // The name must be the prefix followed by 32 lowercase hex digits, which is the "N"
            // GUID format produced in EnsureProvisioned.
            if (!Regex.IsMatch(value, "^ZennoRio\\.Agent\\.[a-f0-9]{32}$")) throw new InvalidDataException("AGENT_KEY_REFERENCE_INVALID");
            return value;
        }
    }

    public static void EnsureProvisioned()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("AGENT_KEY_SETUP_REQUIRES_ADMIN");
        using (CompanyDeviceIdentity.Load())
        {
            // An existing reference file counts as provisioned; the key it names is not checked
            // here.
            if (File.Exists(ReferencePath)) return;
            SecurityIdentifier serviceSid = (SecurityIdentifier)new NTAccount("NT SERVICE", "ZennoRioSecurityAgent").Translate(typeof(SecurityIdentifier));
            string name = "ZennoRio.Agent." + Guid.NewGuid().ToString("N");
            using CngKey key = CreateKey(name, serviceSid);
            // The JSON is written to a uniquely named temp file, flushed, and then moved without
            // overwrite, so the reference appears only when complete. Move throws if a reference
            // already exists.
            string temp = ReferencePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // On any failure the new key is deleted, so no key is left without a reference. The
            // finally removes a leftover temp file.
            try
            {
                using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(JsonSerializer.SerializeToUtf8Bytes(new { keyName = name })); stream.Flush(flushToDisk: true); }
                File.Move(temp, ReferencePath, overwrite: false);
            }
            catch { key.Delete(); throw; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal static CngKey CreateKey(string name, SecurityIdentifier serviceSid)
    {
        // SDDL: owner and group are SYSTEM, and a protected DACL grants generic all to SYSTEM,
        // built-in Administrators and the service SID.
        RawSecurityDescriptor descriptor = new("O:SYG:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + serviceSid.Value + ")");
        byte[] security = new byte[descriptor.BinaryLength]; descriptor.GetBinaryForm(security, 0);
        const string securityProperty = "Security Descr";
        const CngPropertyOptions daclSecurityInformation = (CngPropertyOptions)4;
        // The key is stored machine-wide, can only be used for signing, and cannot be exported.
        CngKeyCreationParameters parameters = new()
        { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, KeyCreationOptions = CngKeyCreationOptions.MachineKey, KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None };
        parameters.Parameters.Add(new CngProperty(securityProperty, security, daclSecurityInformation));
        return CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
    }
}
