/*
 * Tells whether a PHP version string names a branch past end of life on a given day, using a fixed
 * table of end dates. It returns null when the day is outside the accepted window, the string fits
 * neither pattern, or the branch is not listed.
 */
namespace ZennoRio.SecurityCheck.Core.Hosting;

internal static class PhpLifecycle
{
    internal const string Version = "php-community-2026-09-14";
    internal static bool? Eol(string value, DateOnly day)
    {
        if (day < new DateOnly(2026, 9, 14) || day > new DateOnly(2026, 12, 14)) return null;
        var vendor = System.Text.RegularExpressions.Regex.Match(value, "^ea-php([5-8])([0-9])$");
        var semantic = System.Text.RegularExpressions.Regex.Match(value, @"^([5-8])\.([0-9])(?:\.[0-9]+)?$");
        // Panel names like ea-php81 and plain versions like 8.1.27 both reduce to branch 8.1.
        var match = vendor.Success ? vendor : semantic;
        if (!match.Success) return null;
        string branch = match.Groups[1].Value + "." + match.Groups[2].Value;
        DateOnly? eol = branch switch
        {
            "5.6" => new DateOnly(2018, 12, 31), "7.0" => new DateOnly(2019, 1, 10), "7.1" => new DateOnly(2019, 12, 1), "7.2" => new DateOnly(2020, 11, 30),
            "7.3" => new DateOnly(2021, 12, 6), "7.4" => new DateOnly(2022, 11, 28), "8.0" => new DateOnly(2023, 11, 26), "8.1" => new DateOnly(2025, 12, 31),
            "8.2" => new DateOnly(2026, 12, 31), "8.3" => new DateOnly(2027, 12, 31), "8.4" => new DateOnly(2028, 12, 31), "8.5" => new DateOnly(2029, 12, 31),
            _ => null
        };
        // The check is strictly after, so the end date itself still returns false.
        return eol is null ? null : day > eol;
    }
}
