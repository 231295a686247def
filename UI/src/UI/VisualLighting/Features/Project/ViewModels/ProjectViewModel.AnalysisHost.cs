using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The host reads of the calculation results (Analysis.cs, AnalysisDisplay.cs) and the host context (ProjectViewModel.cs).</summary>
public sealed partial class ProjectViewModel
{
    private AnalysisDocumentService? _analysisService_;

    private AnalysisDocumentService _analysisService => _analysisService_ ??= new AnalysisDocumentService(() => _revit);

    /// <summary>The host's UI application (the toolkit's context).</summary>
    private static readonly RevitHostContext _revitCoordinator = new();

    /// <summary>The project the page works on: the host's active document, identified by its path; null without one.</summary>
    private static ActiveProjectIdentity? _activeProject =>
        Context.ActiveDocument is { } document ? new ActiveProjectIdentity(document.PathName) : null;

    private sealed record ActiveProjectIdentity(string Id);

    /// <summary>The host the guided export prepares its section box in (null while the host has no UI application).</summary>
    private static PendingExportHost? _pendingExport =>
        Context.UiApplication is { } app ? new PendingExportHost(app) : null;

    private sealed record PendingExportHost(UIApplication Application);

    private sealed class RevitHostContext
    {
        public UIApplication? UiApplication => Context.UiApplication;
    }

    /// <summary>Reads a view's designer document and refreshes the calculation results of the working view.</summary>
    private sealed class AnalysisDocumentService(Func<RevitEventPump> pump)
    {
        /// <summary>The designer document the view shows: its scene state's, else the one kept in the data storage.</summary>
        public Task<WarpDesignerDocument?> GetDesignerDocumentAsync(ElementId viewId) =>
            pump().RunAsync<WarpDesignerDocument?>(app =>
            {
                var document = app.ActiveUIDocument?.Document;
                if (document == null)
                    return null;
                return SceneViewStateCache.GetState(document, viewId.GetRevitIdValue())?.DesignerDoc
                    ?? DocumentStorage.RetrieveDesignerDocFromDataStorage(document);
            });

        /// <summary>
        /// The working view is watched again, the analysis area follows the levels' live bounds, then
        /// <paramref name="refresh" /> recomputes the result rooms and redraws. Nothing is done without a working view.
        /// </summary>
        public async Task RefreshCalculationResultsAsync(
            long viewId,
            IReadOnlyList<ComposerLevelNode> levels,
            AnalysisResultSelectionService selection,
            Func<Task> ensureMonitoring,
            Func<CancellationToken, Task> refresh)
        {
            if (viewId < 0)
                return;
            await ensureMonitoring();
            selection.UpdateAnalysisAreaBoundsFromLevels(levels);
            await refresh(CancellationToken.None);
        }
    }
}
