/*
 * Matches installed products against a fixed list of business application signatures, comparing
 * normalized name and publisher exactly. Each hit yields the signature together with the product's
 * version as normalized by ProductRegistry, or null when that version fails its format check.
 */
using ZennoRio.SecurityCheck.Core;
namespace ZennoRio.SecurityCheck.Collectors.Providers;
public sealed record BusinessSignature(string Code, string Vendor, string Product, string Category, string ExactName, string Confidence, int Version);
public static class BusinessApplicationSignatureRegistry
{
    public const int Version = 1; public static readonly BusinessSignature[] Signatures = [new("MS_DYNAMICS_NAV_2018","MICROSOFT CORPORATION","Microsoft Dynamics NAV 2018","ERP","MICROSOFT DYNAMICS NAV 2018","HIGH",1)];
    /// <summary>
    /// Signatures marked LOW confidence never match, and the same product can be yielded once per
    /// signature it matches.
    /// </summary>
    public static IEnumerable<(BusinessSignature Signature, string? Version)> Match(IEnumerable<InstalledProduct> products) { foreach (var s in Signatures) foreach (var p in products) if(ProductRegistry.NormalizeName(p.Name)==s.ExactName && ProductRegistry.NormalizeName(p.Publisher)==s.Vendor && s.Confidence!="LOW") yield return (s, ProductRegistry.NormalizeVersion(p.Version)); }
}
