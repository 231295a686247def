using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The host side of restoring the session working view to its original state (ViewRestore.cs).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>
    /// On the host thread: the dollhouse's hidden elements are shown again and the view's original section box
    /// (bounds and on/off) is put back. When the session view is no longer a 3D view of the open document, the
    /// dollhouse state no longer applies: <paramref name="clearDollhouseVmForNonCreatedVisual" /> tells the caller to
    /// clear it when it was on. <paramref name="restored" /> is true once the view was restored.
    /// </summary>
    private void RestoreSessionView(
        UIApplication app,
        ElementId sessionElementId,
        OriginalSectionBoxState? original,
        IReadOnlyList<ElementId> dollhouseIds,
        bool dollhouseToggleOn,
        ref bool clearDollhouseVmForNonCreatedVisual,
        ref bool restored)
    {
        var document = app?.ActiveUIDocument?.Document;
        if (document?.GetElement(sessionElementId) is not View3D view)
        {
            clearDollhouseVmForNonCreatedVisual = dollhouseToggleOn;
            return;
        }

        var hiddenIds = (dollhouseIds ?? System.Array.Empty<ElementId>())
            .Where(id => document.GetElement(id) is { } element && element.IsHidden(view))
            .ToList();
        if (hiddenIds.Count > 0)
            RevitTransaction.Run(document, "Restore Dollhouse Elements", () => view.UnhideElements(hiddenIds), _logger);

        if (original != null)
            _viewService.RestoreSectionBoxState(document, sessionElementId, original.WasActive, original.Bounds);
        restored = true;
    }
}
