using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using VisualRevitAddin;

namespace UI.VisualLighting.Services;

/// <summary>Keeps the ribbon's scene panel in step with the view and document the user is in.</summary>
public sealed class RibbonScenePanelService
{
    private readonly HashSet<string> auditedDocuments = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lists the designer document's scenes in the scene dropdown for the newly active view.</summary>
    public void RefreshForActivatedView(View? view, WarpDesignerDocument? designerDoc)
    {
        if (view is null) return;
        RibbonManager.ShowScenes(designerDoc);
        if (view.Document is { } document) auditedDocuments.Add(document.PathName + "|" + document.Title);
    }

    /// <summary>Forgets what was noted about a document's floor plans, when it closes or changes.</summary>
    public void ClearFloorPlanAudit(Document? document)
    {
        if (document is not null) auditedDocuments.Remove(document.PathName + "|" + document.Title);
    }
}
