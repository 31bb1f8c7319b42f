/*
 * Maps raw Windows edition and antivirus product strings onto a closed set of labels. Anything
 * that fails a check becomes a generic category, never the raw input.
 */
using System.Text.RegularExpressions;
namespace ZennoRio.Security.Agent;

// OS and antivirus identities are only validated local labels. Raw product
// strings, package names, versions, paths, URLs, publishers, and unknown
// families collapse to fixed categories at the first Agent trust boundary.
public static class InventoryIdentity {
    /// <summary>
    /// "Microsoft Windows 11 Pro" matches and is kept as given, while "Windows 11 Pro Insider"
    /// fails at the trailing word.
    /// </summary>
    public const string WindowsPattern = @"^(?:Microsoft )?Windows(?: Server)?(?: (?:7|8\.1|10|11|2008(?: R2)?|2012(?: R2)?|2016|2019|2022|2025))?(?: (?:Home|Pro|Professional|Enterprise|Education|Standard|Datacenter|Essentials|IoT Enterprise|Pro for Workstations))?(?: (?:N|Single Language|LTSC(?: 20[0-9]{2})?))?$";
    public static readonly string[] AntivirusNames = [
        "Microsoft Defender", "Windows Defender", "ESET Endpoint Security", "ESET Endpoint Antivirus",
        "ESET Security", "ESET NOD32 Antivirus", "Bitdefender Endpoint Security Tools", "Bitdefender Total Security",
        "Kaspersky Endpoint Security for Windows", "Kaspersky", "Avast Antivirus", "AVG Antivirus",
        "Sophos Endpoint Agent", "Sophos Intercept X", "SentinelOne", "CrowdStrike Falcon Sensor",
        "Trend Micro Apex One Security Agent", "Malwarebytes", "Norton 360", "McAfee", "F-Secure",
        "WithSecure Elements Agent", "Registered antivirus product"
    ];
    /// <summary>
    /// A failed match returns the plain label "Windows".
    /// </summary>
    public static string Windows(string value)
        => Regex.IsMatch(value, WindowsPattern, RegexOptions.CultureInvariant) ? value : "Windows";
    public static string Antivirus(string value) {
        string name = value.Trim();
        // Trims, then matches case-insensitively and returns the listed spelling, e.g. " eset
        // security " becomes "ESET Security".
        string? known = AntivirusNames.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        // Kaspersky consumer and server names, optionally followed by a version, collapse to
        // "Kaspersky", e.g. "Kaspersky Total Security 21.3". Everything else becomes the generic
        // name that HealthCollector treats as a fallback.
        return Regex.IsMatch(name,
            @"^Kaspersky (?:Anti-Virus|Standard|Plus|Premium|Internet Security|Total Security|Security Cloud|Small Office Security|Endpoint Security(?: for Windows)?|Security for Windows Server)(?:\s+[0-9][0-9. ]{0,20})?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) ? "Kaspersky" : "Registered antivirus product";
    }
}
