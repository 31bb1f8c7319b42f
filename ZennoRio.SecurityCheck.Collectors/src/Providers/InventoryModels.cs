/*
 * Maps installed products and service names to known product codes and database engines. Match
 * tests one product against Rules by name pattern and publisher, and MatchAll applies it to an
 * inventory, drops misses and duplicates, and sorts the rest.
 */
using ZennoRio.SecurityCheck.Core;
namespace ZennoRio.SecurityCheck.Collectors.Providers;
public sealed record LocalListener(uint Pid, int Port, bool Loopback);

public static partial class ProductRegistry
{
    public const int Version = 1;
    /// <summary>
    /// The length cap is checked before trimming, so " 10.2 " yields "10.2" while "beta" yields
    /// null.
    /// </summary>
    public static string? NormalizeVersion(string? s) => s is null || s.Length > 120 ? null : System.Text.RegularExpressions.Regex.IsMatch(s = s.Trim(), @"^v?\d[0-9A-Za-z.+_ -]{0,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ? s : null;
    /// <summary>
    /// Null becomes an empty string, so "Microsoft  Corp " becomes "MICROSOFT CORP".
    /// </summary>
    public static string NormalizeName(string? s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim().ToUpperInvariant();
    public static ProductMatch? Match(InstalledProduct p)
    {
        if (p.Name.Length > 160) return null; var n = p.Name.Trim(); var pub = NormalizeName(p.Publisher);
        // Rule publishers are pipe-separated normalized names, and SingleOrDefault throws if two
        // rules match one product.
        var r = Rules.SingleOrDefault(r => System.Text.RegularExpressions.Regex.IsMatch(n, r.Pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant) && r.Publisher.Split('|').Contains(pub));
        // The first listed publisher is the one reported.
        return r is null ? null : new(r.Code, r.Name, r.Category, NormalizeVersion(p.Version), r.Publisher.Split('|')[0], p.Architecture);
    }
    /// <summary>
    /// Ordinal ordering keeps the output the same across cultures.
    /// </summary>
    public static IReadOnlyList<ProductMatch> MatchAll(IEnumerable<InstalledProduct> source) => [.. source.Select(Match).OfType<ProductMatch>().DistinctBy(p => (p.Code, p.Version)).OrderBy(p => p.Code, StringComparer.Ordinal).ThenBy(p => p.Version, StringComparer.Ordinal)];
    /// <summary>
    /// Patterns are tried in order, and if none matches, the default tuple gives null.
    /// </summary>
    public static string? EngineForService(string name) => new[] { ("MSSQL", @"^(?:MSSQLSERVER|MSSQL\$[\w-]{1,80})$"), ("MYSQL", @"^MySQL(?:\d+)?$"), ("MARIADB", @"^MariaDB(?:\d+)?$"), ("POSTGRESQL", @"^postgresql(?:-x64|-x86)?-\d+(?:\.\d+)*$"), ("FIREBIRD", @"^FirebirdServer(?:DefaultInstance|[\w-]{1,60})$"), ("INTERBASE", @"^InterBaseServer(?:[\w-]{0,60})$"), ("ORACLE", @"^OracleService[\w]{1,60}$"), ("ACTIAN_PERVASIVE", @"^(?:PervasiveSQL|ActianZen)(?:Relational|Transactional)?$"), ("MONGODB", @"^MongoDB$") }.FirstOrDefault(r => System.Text.RegularExpressions.Regex.IsMatch(name, r.Item2, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)).Item1;
}
