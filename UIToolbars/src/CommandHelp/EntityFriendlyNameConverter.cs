using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace UIToolbars.CommandHelp;

/// <summary>
/// Converts internal entity / schema type names to user facing friendly names
/// by looking up a static map held by this converter. This keeps
/// the underlying entity names encapsulated while still providing readable text.
/// </summary>
/// <remarks>
/// Accepts either a single string or an enumerable of strings. When given an
/// enumerable, returns a de duplicated list of friendly names so that
/// duplicates that collapse after conversion are removed.
/// </remarks>
[ValueConversion(typeof(System.Collections.Generic.IEnumerable<string>), typeof(System.Collections.Generic.List<string>))]
internal class EntityFriendlyNameConverter : IValueConverter
{
    /// <summary>
    /// Keys match case-insensitively, so "polyline3" finds the same label. Several keys share the
    /// label "Room", which is why list results are de-duplicated afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> FriendlyNames =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Polyline3"] = "Line",
            ["ProductInsert"] = "Luminaire Location",
            ["CalcGrid"] = "Calculation Grid",
            ["CalcPath"] = "Calculation Path",
            ["Arrangement"] = "Arrangement",
            ["UserRegion"] = "Room",
            ["Region"] = "Room",
            ["EngineRegion"] = "Room",
            ["Mesh"] = "Revit Surface",
            ["Polygon"] = "Polygon",
            ["WitnessLine"] = "Witness Line"
        };

    /// <summary>
    /// Unknown names come back unchanged rather than empty. A null name throws, because dictionary
    /// lookups reject null keys.
    /// </summary>
    internal static string ToFriendly(string name)
    {
        return FriendlyNames.TryGetValue(name, out var friendlyName) ? friendlyName : name;
    }

    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        if (value is IEnumerable<string> strings)
        {
            // Distinct runs after mapping and compares case-sensitively, so ["Region",
            // "UserRegion"] becomes ["Room"], but "Line" and "line" both remain.
            return strings
                .Select(ToFriendly)
                .Distinct()
                .ToList();
        }
        else if (value is string str)
        {
            return ToFriendly(str);
        }

        // Values of any other type, including null, pass through untouched.
        return value;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }
}
