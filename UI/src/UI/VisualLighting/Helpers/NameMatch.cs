using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// How configured family/category names are compared: trimmed, blank names rejected, and ordinal
/// ignoring case unless the set itself holds names that differ only in case (then ordinal).
/// </summary>
public sealed class NameMatch
{
    private NameMatch(StringComparer comparer) { Comparer = comparer; }

    public StringComparer Comparer { get; }

    public static NameMatch ForOverload(IEnumerable<string> names)
    {
        var trimmed = (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        var caseSensitive = trimmed.Distinct(StringComparer.Ordinal).Count() != trimmed.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return new NameMatch(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
    }

    public bool Matches(string name) => !string.IsNullOrWhiteSpace(name);

    public string NormalizeKey(string name) => name.Trim();
}
