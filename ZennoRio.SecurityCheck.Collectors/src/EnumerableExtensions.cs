/*
 * Returns a sequence's sole element, reading at most two, or default when it has zero or several.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZennoRio.SecurityCheck.Collectors;

internal static class EnumerableExtensions
{
    public static T? OnlyOrDefault<T>(this IEnumerable<T> values)
    {
        var c = values.Take(2).ToArray();
        if (c.Length!=1)
            return default;
        return c[0];
    }
}
