using System.Globalization;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>
/// A key for an element that stays unique within its document and survives as text (the element id's value):
/// the dollhouse keeps the fixtures it hid under these keys.
/// </summary>
public static class ElementUniqueIdExtensions
{
    public static string ToUniqueId(this ElementId id) => id.Value.ToString(CultureInfo.InvariantCulture);

    public static string ToUniqueId(this Element element) => element.Id.ToUniqueId();

    /// <summary>The element id of a key; null when the text is no key.</summary>
    public static ElementId? FromUniqueId(string uniqueId) =>
        long.TryParse(uniqueId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? new ElementId(value) : null;
}
