using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Host-side visibility operations of the page (Reset.cs: fixture isolation, dollhouse off).</summary>
public sealed partial class ProjectViewModel
{
    private ProjectVisibilityOperations? _visibilityService_;

    private ProjectVisibilityOperations _visibilityService => _visibilityService_ ??= new ProjectVisibilityOperations(_logger);

    private sealed class ProjectVisibilityOperations(Microsoft.Extensions.Logging.ILogger? logger)
    {
        /// <summary>
        /// Ends the temporary hide/isolate mode of the document's active view. True when no such mode is left on it
        /// (also when there was none); false without an active view.
        /// </summary>
        public bool ClearIsolationForUiDocument(UIDocument uiDocument)
        {
            var view = uiDocument?.ActiveView;
            if (view == null)
                return false;
            if (view.IsTemporaryHideIsolateActive())
                RevitTransaction.Run(uiDocument.Document, "Reset Isolation",
                    () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate), logger);
            return !view.IsTemporaryHideIsolateActive();
        }

        /// <summary>
        /// Dollhouse on: the given elements are hidden in <paramref name="view" /> and stay the dollhouse's.
        /// Dollhouse off: they are shown again, except rooms, which stay hidden and are returned as what it still hides.
        /// </summary>
        public IReadOnlyList<ElementId> SetDollhouse(Document document, View3D view, bool enabled, IReadOnlyList<ElementId> hiddenIds)
        {
            var ids = (hiddenIds ?? System.Array.Empty<ElementId>()).Where(id => document.GetElement(id) != null).ToList();
            if (enabled)
            {
                var toHide = ids.Where(id => !document.GetElement(id).IsHidden(view)).ToList();
                if (toHide.Count > 0)
                    RevitTransaction.Run(document, "Dollhouse", () => view.HideElements(toHide), logger);
                return ids;
            }

            var rooms = ids.Where(id => document.GetElement(id) is Autodesk.Revit.DB.Architecture.Room).ToList();
            var toShow = ids.Except(rooms).Where(id => document.GetElement(id).IsHidden(view)).ToList();
            if (toShow.Count > 0)
                RevitTransaction.Run(document, "Dollhouse Off", () => view.UnhideElements(toShow), logger);
            return rooms;
        }
    }
}
