/*
 * Finds the first element of an immutable array that satisfies a predicate by scanning forward
 * from index zero.
 */
namespace NorreVio.Core.Application;

using System.Collections.Immutable;

/// <summary>Deterministic search over a catalog document's typed lists.</summary>
internal static class ArraySearch
{
    internal static int FindIndex<T>(this ImmutableArray<T> source, Func<T, bool> predicate)
    {
        for (int index = 0; index < source.Length; index++)
        {
            if (predicate(source[index]))
            {
                return index;
            }
        }

        // Reached on an empty array or when no element matches.
        return -1;
    }
}
