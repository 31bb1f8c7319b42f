/*
 * Parses and orders semantic-version strings. Compare parses both inputs strictly, throwing
 * VERSION_INVALID on anything malformed, then returns negative, zero or positive. It is also used
 * just to validate a string.
 */
namespace ZennoRio.Security.Agent.UpdateCore;

using AgentBuild;
using System.Numerics;
using System.Text.RegularExpressions;
public static class Versions
{

    static readonly Regex Pattern = new("^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)"
        + "(?:-((?:0|[1-9]\\d*|\\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\\.(?:0|[1-9]\\d*|\\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?"
        + "(?:\\+[0-9a-zA-Z-]+(?:\\.[0-9a-zA-Z-]+)*)?$", RegexOptions.CultureInvariant);
    public const string Updater = "1.0.1";
    public static string Agent => AgentBuildMetadata.Current;
    internal static Match ParseVersion(string a)
    {
        Match? b;
        // Inputs over 100 characters are rejected before matching, and the match must cover the
        // whole string.
        if (a.Length > 100 || (b = Pattern.Match(a)) is null || !b.Success || b.Length != a.Length)
            throw new InvalidDataException("VERSION_INVALID");
        return b;
    }
    public static int Compare(string a, string b)
    {
        Match m = ParseVersion(a), p = ParseVersion(b); for (int i = 1; i <= 3; i++)
        {
            // BigInteger keeps arbitrarily long numeric parts from overflowing.
            int c = BigInteger.Parse(m.Groups[i].Value).CompareTo(BigInteger.Parse(p.Groups[i].Value));
            if (c != 0) return c;
        }
        // Group 4 is the prerelease tag; build metadata is never compared. A release ranks above
        // its prerelease, so 1.0.0 beats 1.0.0-rc.1.
        string x = m.Groups[4].Value, y = p.Groups[4].Value; if (x == y) return 0;
        if (x == "") return 1; if (y == "") return -1;
        string[] xa = x.Split('.'), ya = y.Split('.');
        for (int j = 0; j < Math.Max(xa.Length, ya.Length); j++)
        {
            if (j >= xa.Length) return -1; if (j >= ya.Length) return 1; if (xa[j] == ya[j]) continue;
            bool xn = BigInteger.TryParse(xa[j], out BigInteger xv), yn = BigInteger.TryParse(ya[j], out BigInteger yv);
            // Numeric identifiers compare by value and rank below alphanumeric ones, so "1" sorts
            // before "beta". Otherwise the comparison is ordinal, and a shorter identifier list
            // ranks lower.
            return xn && yn ? xv.CompareTo(yv) : xn == yn ? string.CompareOrdinal(xa[j], ya[j]) : xn ? -1 : 1;
        }
        return 0;
    }
}
