using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;
using Serilog;
using UI.VisualLighting.Services;
using Warp.Import;

namespace VisualRevitAddin.Services;

/// <summary>
/// Single path for evicting document-scoped shared caches (scene payloads, display listeners, project spatial index…).
/// New subscribers should be added here instead of duplicating bodies of OnDocumentClosing or ApplicationView.
/// </summary>
internal static class DocumentDerivedStateInvalidator
{
    /// <summary>Shadow copy unloaded, replaced by Revit, or any other exit from the stream life-cycle.</summary>
    public static void OnDocumentGone(Document document)
    {
        // The document is gone, so every stored view state for it is discarded.
        DropSharedCaches(document);
        SceneViewStateCache.ClearStatesForDocument(document);
    }

    /// <summary>After Restore/FileReplacement: project content changed in-place (live link or shadow copy doc).</summary>
    public static void OnDocumentContentReplaced(Document document)
    {
        DropSharedCaches(document);
        // Content changed in place, so view states survive and only applied calculation displays
        // are cleared.
        SceneViewStateCache.ClearAppliedCalculationDisplaysForDocument(document);
    }

    private static void DropSharedCaches(Document document)
    {
        // Empties the project data cache for all documents, not only this one. A service that
        // isn't registered is skipped.
        Host.GetService<ProjectDataCache>()?.InvalidateAll();
        DocumentStorage.InvalidateVisualDataStorageCache(document);
        Importer.ClearDisplayElementCache(document);
        Host.GetService<RibbonScenePanelService>()?.ClearFloorPlanAudit(document);
    }
}
