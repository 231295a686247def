using System.Collections.Generic;

namespace UI.VisualLighting.Helpers;

public static class SetExtensions
{
    /// <summary>Set equality that treats null as the empty set.</summary>
    public static bool SetEqualsSafe<T>(this ISet<T> set, IEnumerable<T> other)
    {
        if (set == null || set.Count == 0)
            return other == null || !other.GetEnumerator().MoveNext();
        return other != null && set.SetEquals(other);
    }
}
