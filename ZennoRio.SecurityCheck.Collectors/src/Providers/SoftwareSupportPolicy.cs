/*
 * Turns SoftwareMaintenance results into a three-valued support verdict and bundles one verdict
 * per matched product into an observation. Only an exact vendor release match counts as supported,
 * so a version with an available update still reads as unknown.
 */
using ZennoRio.SecurityCheck.Collectors.Providers;
using ZennoRio.SecurityCheck.Contracts;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class SoftwareSupportPolicy
{
    public const string EvidenceVersion="vendor-current-2026-10-09";
    public static string Evaluate(
        string code,
        string? version,
        DateOnly day)
    {
        SoftwareMaintenance.Result evaluation=SoftwareMaintenance.Evaluate(
            code,
            version,
            day);

        return evaluation.SupportStatus=="UNSUPPORTED"
            ? "UNSUPPORTED"
            : evaluation.UpdateStatus=="REFERENCE_MATCH"
                ? "SUPPORTED"
                : "UNKNOWN";
    }

    public static ObservationCandidate Observe(
        string key,
        IEnumerable<ProductMatch> matches,
        DateOnly day)
    {
        // Each product is evaluated twice, once for the status and once for the catalog version.
        // When no catalog covers the day, that version is null and EvidenceVersion is recorded
        // instead.
        JsonObject[] rows=[.. matches.Select(p=>new JsonObject
            {
                ["product"]=p.Name,
                ["version"]=p.Version is null ? "UNKNOWN" : p.Version,
                ["status"]=Evaluate(
                    p.Code,
                    p.Version,
                    day),
                ["evidenceVersion"]=SoftwareMaintenance.Evaluate(
                        p.Code,
                        p.Version,
                        day)
                    .CatalogVersion ?? EvidenceVersion})];

        // No products gives NOT_APPLICABLE and all-unknown rows give NOT_SUPPORTED. Otherwise
        // every row is returned, unknown ones included.
        return rows.Length==0
            ? ObservationCandidate.Unknown(key,SafeReason.NOT_APPLICABLE)
            : rows.All(r=>r["status"]!.GetValue<string>()=="UNKNOWN")
                ? ObservationCandidate.Unknown(key,SafeReason.NOT_SUPPORTED)
                : ObservationCandidate.Known(
                    key,
                    new JsonArray([.. rows.Select(r=>(JsonNode)r)]));
    }
}
