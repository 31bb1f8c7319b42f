using System.IO;
using System.Reflection;

namespace ZennoRio.Security.Versioning;

/// <summary>Release label of the scanner package, sent as the check's appVersion.</summary>
internal static class ScannerProductVersion
{
    public static string Current { get; } =
        typeof(ScannerProductVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ScannerPackageVersion")
            .Value ?? throw new InvalidDataException("SCANNER_VERSION_METADATA_MISSING");
}
