using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

/// <summary>
/// Element ids as the add-in stores and compares them: the host's 64-bit value, made back into an
/// id, and the invalid id read as -1.
/// </summary>
public static class RevitIdHelper
{
    public static long GetRevitIdValue(this ElementId id) => id.Value;

    /// <summary>Null for a null or invalid id.</summary>
    public static long? GetRevitIdValueOrNull(this ElementId? id) =>
        id is null || id == ElementId.InvalidElementId ? null : id.Value;

    /// <summary>The value, or -1 (the invalid id's) for a null id.</summary>
    /// <summary>The id's value, or null for a null id (the same as <see cref="GetRevitIdValueOrNull"/>).</summary>
    public static long? GetValueOrNull(this ElementId? id) => GetRevitIdValueOrNull(id);

    public static long GetValueOrInvalid(ElementId? id) => id?.Value ?? ElementId.InvalidElementId.Value;

    public static bool TryGetId64(this ElementId? id, out long value)
    {
        value = GetValueOrInvalid(id);
        return id is not null && id != ElementId.InvalidElementId;
    }

    public static ElementId FromLong(this long value) => new(value);

    /// <summary>The id with this value (the same as <see cref="FromLong"/>).</summary>
    public static ElementId ToElementId(this long value) => new(value);

    public static ElementId FromBuiltInCategory(BuiltInCategory category) => new(category);

    /// <summary>True when the id's value is <paramref name="value"/>; false for a null id.</summary>
    public static bool EqualsId(this ElementId? id, long value) => id is not null && id.Value == value;

    /// <summary>
    /// Clears the temporary hide/isolate the add-in made in the view (the dollhouse's), in its own transaction
    /// (host thread, outside a transaction); nothing when the view has none.
    /// </summary>
    public static void ClearCreatedVisual(View view)
    {
        if (view == null || !view.IsTemporaryHideIsolateActive())
            return;
        RevitTransaction.Run(view.Document, "Clear Visual", () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
    }
}
