using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// The export settings the export page keeps: on each view it exported (the view and the detail
/// level, with the date), and the last ones in the document's data storage, with whether the last
/// session completed.
/// </summary>
public static partial class DocumentStorage
{
    /// <summary>An export's view, its detail level and when the settings were saved.</summary>
    public readonly record struct ExportSettings(long ViewId, string? DetailLevel, DateTime? SavedDate);

    private static readonly Guid ExportSettingsSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEF4");
    private const string ExportViewIdField = "ExportViewId";
    private const string ExportDetailLevelField = "ExportDetailLevel";
    private const string ExportSavedDateField = "ExportSavedDateUtc";
    private const string SessionCompletedField = "SessionCompleted";

    private static Schema ExportSettingsSchema() => GetOrBuild(ExportSettingsSchemaGuid, "VisualExportSettings", b =>
    {
        b.AddSimpleField(ExportViewIdField, typeof(long));
        b.AddSimpleField(ExportDetailLevelField, typeof(string));
        b.AddSimpleField(ExportSavedDateField, typeof(string));
        b.AddSimpleField(SessionCompletedField, typeof(bool));
    });

    /// <summary>The export settings kept on the view; null when it has none.</summary>
    public static ExportSettings? RetrieveExportSettings(View view) => ReadExportSettings(view);

    /// <summary>Removes the export settings from the view (needs an open transaction).</summary>
    public static bool ClearExportSettings(View view) => view.DeleteEntity(ExportSettingsSchema());

    /// <summary>The last export settings kept in the document's data storage; null when none.</summary>
    public static ExportSettings? RetrieveExportSettingsFromDataStorage(Document doc) =>
        FindVisualDataStorage(doc) is { } storage ? ReadExportSettings(storage) : null;

    /// <summary>Whether the last export session stored in the document completed.</summary>
    public static bool RetrieveSessionCompleted(Document doc)
    {
        if (FindVisualDataStorage(doc) is not { } storage) return false;
        var entity = storage.GetEntity(ExportSettingsSchema());
        return entity.IsValid() && entity.Get<bool>(SessionCompletedField);
    }

    private static ExportSettings? ReadExportSettings(Element element)
    {
        var entity = element.GetEntity(ExportSettingsSchema());
        if (!entity.IsValid()) return null;
        var saved = entity.Get<string>(ExportSavedDateField);
        return new ExportSettings(
            entity.Get<long>(ExportViewIdField),
            entity.Get<string>(ExportDetailLevelField),
            DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out var date) ? date : null);
    }
}
