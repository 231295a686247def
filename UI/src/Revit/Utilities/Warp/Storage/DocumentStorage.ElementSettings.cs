using Autodesk.Revit.DB;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// Named text settings the add-in keeps on an element (a view's settings, the project rows of the
/// settings repository), as one JSON map; writing needs an open transaction.
/// </summary>
public static partial class DocumentStorage
{
    private static readonly Guid ElementSettingsSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEEF");

    /// <summary>The settings stored on the element; empty when none were stored.</summary>
    public static Dictionary<string, string> RetrieveElementSettings(Element element) =>
        RetrieveJson<Dictionary<string, string>>(element, ElementSettingsSchemaGuid) ?? new Dictionary<string, string>();

    /// <summary>Stores the settings on the element; false outside a transaction.</summary>
    public static bool StoreElementSettings(Element element, Dictionary<string, string> settings) =>
        StoreJson(element, ElementSettingsSchemaGuid, "VisualElementSettings", settings);
}
