/*
 * Signed update manifest; Verify requires all eleven JSON properties present and nothing else.
 */
namespace ZennoRio.Security.Agent.UpdateCore;

public sealed record ReleaseManifest(string Format, string ReleaseId, string Version,
    string Channel, string KeyId, string PackageSha256, long PackageSize, string PackageFormat,
    string EntryPoint, string MinimumUpdaterVersion, string CreatedAt);
