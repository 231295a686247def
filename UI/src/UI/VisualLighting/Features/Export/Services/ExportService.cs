using Autodesk.Revit.UI;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>What the project holds of earlier exports when a page load starts.</summary>
public static class ExportService
{
    /// <summary>The last export settings kept in the project and its saved analysis view (-1 when none).</summary>
    public static (DocumentStorage.ExportSettings? Settings, long AnalysisViewId) CollectSettingsAndAnalysis(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        return doc is null
            ? (null, -1)
            : (DocumentStorage.RetrieveExportSettingsFromDataStorage(doc), DocumentStorage.RetrieveAnalysisViewId(doc));
    }
}
