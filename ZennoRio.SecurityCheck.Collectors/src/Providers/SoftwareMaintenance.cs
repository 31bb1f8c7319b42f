/*
 * Classifies an installed product version against an embedded JSON catalog of vendor releases,
 * returning update status, support status and a reason code. The catalog is parsed once into a
 * static field. Evaluate picks the catalog entry whose date window covers the day, finds the
 * product by code, then compares parsed versions. Each early return marks the first check that
 * failed.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class SoftwareMaintenance
{
    private static JsonObject LoadCatalog()
    {
        using Stream s = typeof(SoftwareMaintenance).Assembly.GetManifestResourceStream("ZennoRio.SecurityCheck.Collectors.Providers.software-maintenance-catalog.json") ?? throw new InvalidDataException("Catalog missing"); return JsonNode.Parse(s)!.AsObject();
    }
    /// <summary>
    /// Initialized on first use of the class; a missing resource or invalid JSON fails type
    /// initialization, so every later access to the class throws.
    /// </summary>
    private static readonly JsonObject Catalog = LoadCatalog();
    public static string CatalogJson => Catalog.ToJsonString();
    public sealed record Result(string UpdateStatus, string SupportStatus, string Reason, string? CatalogVersion, string? Source, string[] References);

    private static int[]? ParseVersion(string value)
    {
        // Accepts two to four dot-separated digit groups, so "10", "1.2.3.4.5" and "10.2-beta" all
        // give null.
        if(value is null || value.Length > 64 || !Regex.IsMatch(value, @"^\d+(?:\.\d+){1,3}$"))return null;
        string[] parts = value.Split('.');
        int[] parsed = new int[4];
        for(int i=0;i<parts.Length;i++)
            if(!int.TryParse(parts[i], out parsed[i]) || parsed[i] < 0)return null;
        return parsed;
    }

    private static int CompareVersions(int[] left, int[] right)
    {
        for(int i=0;i<4;i++){int c = left[i].CompareTo(right[i]); if(c !=0)return c;}
        return 0;
    }

    public static Result Evaluate(string code, string? version, DateOnly day)
    {
        // The date window is inclusive at both ends. If two windows overlap on the day,
        // SingleOrDefault throws instead of choosing one.
        JsonObject? catalog = Catalog["catalogs"]!.AsArray().OfType<JsonObject>()
            .SingleOrDefault(c => day >= DateOnly.Parse(c["checkedAt"]!.GetValue<string>()) && day <= DateOnly.Parse(c["validUntil"]!.GetValue<string>()));
        if(catalog is null) return new("UNKNOWN","UNKNOWN","CATALOG_EXPIRED", null, null, []);
        JsonObject? product = catalog["products"]!.AsArray().OfType<JsonObject>().SingleOrDefault(p => p["code"]!.GetValue<string>() == code);
        if(product is null) return new("UNKNOWN","UNKNOWN","PRODUCT_UNMAPPED", catalog["version"]!.GetValue<string>(), null, []);
        string[] references=[.. product["releases"]!.AsArray().Select(r=>r!.GetValue<string>())];
        string source=product["source"]!.GetValue<string>();
        string catalogVersion=catalog["version"]!.GetValue<string>();
        int[]? current = ParseVersion(version!);
        if(current is null)return new("UNKNOWN","UNKNOWN","VERSION_UNRELIABLE",catalogVersion,source,references);
        // This runs before reference matching, so major 11 of these codes is reported unsupported
        // even when it equals a listed release.
        if((code== "READER" || code=="ACROBAT") && current[0]==11)return new("UNKNOWN","UNSUPPORTED","VENDOR_END_OF_SUPPORT",catalogVersion,source,references);
        if(references.Any(v=>CompareVersions(current,ParseVersion(v)!)==0))return new("REFERENCE_MATCH","UNKNOWN","EXACT_VENDOR_RELEASE",catalogVersion,source,references);
        // Only references with the same major count: 23.1 against 23.6 gives UPDATE_AVAILABLE.
        // Version 24.0 against only 23.x references, or a version newer than every reference in
        // its branch, falls through.
        if(references.Any(v=>{int[] parsed=ParseVersion(v)!;return parsed[0]==current[0]&&CompareVersions(current,parsed)<0;}))return new("UPDATE_AVAILABLE","UNKNOWN","OLDER_IN_KNOWN_BRANCH",catalogVersion,source,references);
        return new("UNKNOWN","UNKNOWN","BRANCH_OR_VERSION_UNMAPPED",catalogVersion,source,references);
    }
}
