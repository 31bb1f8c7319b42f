/*
 * Turns raw installed-product records into a deduplicated JSON array sorted by name, and judges
 * whether Windows, Office and PostgreSQL releases are still supported on a given day. Read runs
 * every field through Clean, skips entries with no usable name, and collapses case-insensitive
 * duplicates. LifecycleSupport looks up an end-of-support date for each product and hands it to
 * Decide, which returns null for unknown products or days outside the window its tables cover. All
 * folds those tri-state answers into one result.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class InstalledSoftwareInventory
{
    private static string? Clean(string? value)
    {
        string? cleaned = value?.Trim();
        // Rejects empty values, values over 120 characters, control characters, and text shaped
        // like "token=" or "api key:", so credential-like strings never reach the output.
        if (string.IsNullOrEmpty(cleaned) || cleaned!.Length > 120 || cleaned.Any(char.IsControl) || Regex.IsMatch(cleaned, @"(?:password|token|secret|cookie|api.?key)\s*[:=]", RegexOptions.IgnoreCase)) return null;
        return cleaned;
    }

    public static JsonArray Read(IEnumerable<InstalledProduct> installed)
    {
        List<JsonObject> rows = [];
        HashSet<(string Name, string Version, string Publisher)> identities = [];
        foreach (InstalledProduct item in installed)
        {
            string? name = Clean(item.Name);
            if (name is null) continue;
            // A missing version becomes "UNKNOWN" so the product still forms an identity, while a
            // missing publisher stays null and is left out of the row.
            string? version = Clean(item.Version) ?? "UNKNOWN";
            string? publisher = Clean(item.Publisher);
            // The key is upper-cased, so "Foo 1.0" and "FOO 1.0" from the same publisher count
            // once, and a null publisher keys as an empty string.
            if (!identities.Add((name.ToUpperInvariant(), version.ToUpperInvariant(), publisher?.ToUpperInvariant() ?? ""))) continue;
            // The limit is checked after deduplication, so repeats don't count toward it. The
            // 513th distinct product throws instead of being dropped.
            if (rows.Count >= 512) throw new InvalidDataException("Product bound.");
            // The registry receives the raw item, not the cleaned fields.
            JsonObject row = new() { ["name"] = name, ["version"] = version, ["classification"] = ProductRegistry.Match(item)?.Classification ?? "UNKNOWN" };
            if (publisher is not null) row["publisher"] = publisher;
            rows.Add(row);
        }

        // OrderBy is stable, so rows with names that differ only in case keep their input order.
        return new JsonArray(rows.OrderBy(r => r["name"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase).Select(r => (JsonNode)r).ToArray());
    }
}

public static class LifecycleSupport
{
    public const string EvidenceVersion = "vendor-lifecycle-2026-09-14";
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// Outside this window every decision becomes null rather than true or false.
    /// </summary>
    private static bool Supported(DateOnly day) => day >= new DateOnly(2026, 9, 14) && day <= new DateOnly(2026, 12, 14);

    private static bool? Decide(DateOnly day, DateOnly? endOfSupport)
    {
        // The end-of-support day itself still counts as supported.
        return !Supported(day) || endOfSupport is null ? null : day <= endOfSupport.Value;
    }

    public static bool? Windows(string edition, int build, DateOnly day)
    {
        // Editions in neither list return null, and the same build maps to a later date for
        // enterprise editions.
        bool client = edition is "Core" or "CoreN" or "CoreSingleLanguage" or "Professional" or "ProfessionalN" or "ProfessionalEducation" or "ProfessionalWorkstation";
        bool enterprise = edition is "Enterprise" or "EnterpriseN" or "Education" or "EducationN";
        if (!client && !enterprise) return null;
        DateOnly? support = build switch
        {
            22631 => enterprise ? new DateOnly(2026, 11, 10) : new DateOnly(2025, 11, 11),
            26100 => enterprise ? new DateOnly(2027, 10, 12) : new DateOnly(2026, 10, 13),
            26200 => enterprise ? new DateOnly(2028, 10, 10) : new DateOnly(2027, 10, 12),
            28000 => enterprise ? new DateOnly(2029, 3, 13) : new DateOnly(2028, 3, 14),
            _ => null
        };
        return Decide(day, support);
    }

    public static bool? Office(string release, string edition, bool subscription, DateOnly day)
    {
        // Subscription installs always yield null, and release "2024" has a date only for ProPlus
        // or Standard.
        if (subscription || edition is not ("ProPlus" or "Standard" or "Professional" or "HomeBusiness" or "HomeStudent")) return null;
        DateOnly? support = release switch
        {
            "2016" or "2019" => new DateOnly(2025, 10, 14),
            "2021" => new DateOnly(2026, 10, 13),
            "2024" when edition is "ProPlus" or "Standard" => new DateOnly(2029, 10, 9),
            _ => null
        };
        return Decide(day, support);
    }

    public static bool? Database(string engine, string? version, DateOnly day)
    {
        if (engine != "POSTGRESQL" || version is null || !Regex.IsMatch(version, @"^\d+\.\d+(?:\.\d+)?$")) return null;
        // For "16.2.1" the major version is 16. A segment too large for int falls back to 0, which
        // matches no entry and yields null.
        int major = int.TryParse(version.Split('.')[0], out int value) ? value : 0;
        DateOnly? support = major switch
        {
            10 => new DateOnly(2022, 11, 10),
            11 => new DateOnly(2023, 11, 9),
            12 => new DateOnly(2024, 11, 21),
            13 => new DateOnly(2025, 11, 13),
            14 => new DateOnly(2026, 11, 12),
            15 => new DateOnly(2027, 11, 11),
            16 => new DateOnly(2028, 11, 9),
            17 => new DateOnly(2029, 11, 8),
            18 => new DateOnly(2030, 11, 14),
            _ => null
        };
        return Decide(day, support);
    }

    /// <summary>
    /// For example, {true, null} gives null, {null, false} gives false, and an empty input gives
    /// null.
    /// </summary>
    public static bool? All(IEnumerable<bool?> states)
    {
        bool?[] values = states.ToArray();
        if (values.Any(v => v == false)) return false;
        return values.Length == 0 || values.Any(v => v != true) ? null : true;
    }
}

public sealed record InstalledProduct(string Name, string Version, string Publisher, string Architecture = "UNKNOWN");
public sealed record ProductMatch(string Code, string Name, string Classification, string Version, string Publisher, string Architecture);
public sealed record OfficeConfiguration(string Products, string? Version, string? Platform, string? Channel);
public sealed record OfficeLicense(int? State, string? Description, int? GraceMinutes);
public sealed record LocalService(string Name, string State, string Startup, uint Pid);
