using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// The backup products the backup providers read. Detection is a display-name pattern for the
/// installable products, matched with the normalized publisher as ProductRegistry.Match does; the
/// built-in Windows Backup and File History are found by their own evidence, not by installed
/// software, so Match skips them.
/// </summary>
public static class BackupProviderRegistry
{
    public static readonly BackupProviderDefinition[] Definitions =
    [
        new("VEEAM", "VEEAM SOFTWARE GROUP GMBH|VEEAM SOFTWARE AG", @"^Veeam Agent for Microsoft Windows$", ["SERVICE", "JOB_RESULT", "LAST_SUCCESS"], "HIGH"),
        new("ACRONIS", "ACRONIS|ACRONIS INTERNATIONAL GMBH", @"^Acronis (?:Cyber Protect Home Office|Cyber Protect|True Image)(?: \d{4})?$", ["SERVICE", "JOB_RESULT", "LAST_SUCCESS"], "MEDIUM"),
        new("MACRIUM", "PARAMOUNT SOFTWARE UK LTD|PARAMOUNT SOFTWARE (UK) LTD", @"^Macrium Reflect(?: (?:Free|Home|Workstation|Server|Server Plus))?(?: Edition)?$", ["SERVICE", "JOB_RESULT", "LAST_SUCCESS"], "MEDIUM"),
        new("WINDOWS_BACKUP", "MICROSOFT CORPORATION", "EVENT_LOG", ["SERVICE", "JOB_RESULT", "LAST_SUCCESS"], "HIGH"),
        new("FILE_HISTORY", "MICROSOFT CORPORATION", "FILE_HISTORY_CONFIGURATION", ["SERVICE", "CONFIGURATION", "DESTINATION"], "HIGH")
    ];

    public static IReadOnlyList<BackupProductMatch> Match(IEnumerable<InstalledProduct> products) =>
        [.. products.Where(p => p.Name.Length <= 160).SelectMany(p => Definitions
            .Where(d => d.Detection.StartsWith('^') && Regex.IsMatch(p.Name.Trim(), d.Detection, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && d.Vendor.Split('|').Contains(ProductRegistry.NormalizeName(p.Publisher)))
            .Select(d => new BackupProductMatch(d.Code, p.Name.Trim(), ProductRegistry.NormalizeVersion(p.Version) ?? "UNKNOWN", string.IsNullOrWhiteSpace(p.Publisher) ? null : p.Publisher.Trim())))
            .DistinctBy(m => (m.Code, m.Name, m.Version))];

    /// <summary>
    /// More than 100 rows throws rather than truncating, as the other inventories do.
    /// </summary>
    public static JsonArray Inventory(IEnumerable<InstalledProduct> products)
    {
        var rows = Match(products).Select(m =>
        {
            var row = new JsonObject { ["code"] = m.Code, ["name"] = m.Name, ["version"] = m.Version };
            if (m.Publisher != null) row["publisher"] = m.Publisher;
            return (JsonNode)row;
        }).ToArray();
        if (rows.Length > 100) throw new InvalidDataException("Product bound.");
        return new JsonArray(rows);
    }
}
