/*
 * Holds a non-exportable machine-wide ECDSA P-256 CNG key and signs data with it. Create makes the
 * key, and Open loads an existing one. Both pass through the constructor, which rejects a key
 * without the required policy.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
namespace ZennoRio.Security.Agent;
public sealed class MachineSigner : IDeviceSigner, IDisposable {
  public const string ServiceName = "ZennoRioSecurityAgent";
  private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;
  private readonly ECDsaCng signer;
  private MachineSigner(CngKey key) {
    signer = new(key);
    // Also checks opened keys, so a key with another algorithm or export policy is refused.
    if (!key.IsMachineKey || key.ExportPolicy != CngExportPolicies.None || key.Algorithm != CngAlgorithm.ECDsaP256) { signer.Dispose(); throw new CryptographicException("Unsupported agent key policy"); }
  }
  public static MachineSigner Create(string name) {
    // Translate throws if the service account cannot be resolved.
    SecurityIdentifier service = (SecurityIdentifier)new NTAccount("NT SERVICE", ServiceName).Translate(typeof(SecurityIdentifier));
    // SDDL: owner and group LocalSystem, with a protected DACL giving generic all access only to
    // LocalSystem and the service account.
    RawSecurityDescriptor descriptor = new($"O:SYG:SYD:P(A;;GA;;;SY)(A;;GA;;;{service.Value})");
    byte[] bytes = new byte[descriptor.BinaryLength];
    descriptor.GetBinaryForm(bytes, 0);
    CngKeyCreationParameters parameters = new() {
      Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, KeyCreationOptions = CngKeyCreationOptions.MachineKey,
      KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None
    };
    parameters.Parameters.Add(new CngProperty("Security Descr", bytes, DaclSecurityInformation));
    using CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
    return new(key);
  }
  public static MachineSigner Open(string name) {
    using CngKey key = CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
    return new(key);
  }
  public string PublicKey() => Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
  /// <summary>
  /// Hashes with SHA-256 and returns a fixed 64-byte r||s signature rather than DER.
  /// </summary>
  public byte[] Sign(byte[] bytes) => signer.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
  public void Dispose() => signer.Dispose();
}
