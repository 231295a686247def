using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using Warp.Import;
using View = Autodesk.Revit.DB.View;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The analysis display steps ProjectViewModel.Load runs (display-mode change, fast-path replay) that no
/// file declared; they draw through the importer's calculation display and the view model's own
/// analysis display (ProjectViewModel.AnalysisSelection, ProjectViewModel.AnalysisDisplay).
/// </summary>
public sealed partial class ProjectViewModel
{
    private AnalysisVisualization _analysisVisualization;

    /// <summary>The calculation display of a view.</summary>
    private AnalysisVisualization VisualizationService => _analysisVisualization ??= new AnalysisVisualization(this);

    /// <summary>
    /// True while nothing that decides the analysis display moved on since the versions were read:
    /// the heat-map display (<see cref="_heatMapVersion" />) and the bounds update.
    /// </summary>
    private bool IsAnalysisRelevantUiStillCurrent(int heatMapVersion, int boundsVersion) =>
        Volatile.Read(ref _heatMapVersion) == heatMapVersion && _boundsCoordinator.IsCurrent(boundsVersion);

    /// <summary>
    /// After a fast-path reload: the results section gets its rows if it has none yet, then the pending
    /// calculation-zone selection (breadcrumb navigation) is applied.
    /// </summary>
    private async Task EnsureAnalysisSectionLoadedAndReplayPendingAsync()
    {
        if (CurrentSection != ProjectSection.CalculationResults) return;
        if (AnalysisResultItems.Count == 0)
            await RebuildAnalysisResultItemsAsync();
        ApplyAnalysisResultSelection();
    }

    /// <summary>Where work that must stay off the UI thread runs.</summary>
    private static class ThreadHelper
    {
        public static TaskScheduler TaskRunOnWorkerContext => TaskScheduler.Default;
    }

    /// <summary>
    /// Draws or hides a view's calculation results. The designer document of the view (its scene state's,
    /// else the one in the document's data storage) is read once per view by
    /// <see cref="EnsurePointDataReaderForViewAsync" />; the counts returned are its calculation zones drawn.
    /// </summary>
    private sealed class AnalysisVisualization
    {
        private readonly ProjectViewModel _owner;
        private readonly Dictionary<long, WarpDesignerDocument> _designers = new();

        public AnalysisVisualization(ProjectViewModel owner) => _owner = owner;

        /// <summary>Reads the view's designer document on the host thread; its zones are counted on <paramref name="worker" />.</summary>
        public async Task EnsurePointDataReaderForViewAsync(TaskScheduler worker, ElementId viewId)
        {
            var designer = await _owner._revit.RunAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return null;
                return SceneViewStateCache.GetState(doc, viewId.Value)?.DesignerDoc
                       ?? DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
            });
            await Task.Factory.StartNew(() =>
            {
                lock (_designers) _designers[viewId.Value] = designer;
            }, CancellationToken.None, TaskCreationOptions.None, worker);
        }

        /// <summary>
        /// The point-grid modes ("Points", "Heat Map") draw through the view model's analysis display; any
        /// other mode draws nothing here (0).
        /// </summary>
        public async Task<int> ApplyPointGridCategoryModeAsync(ElementId viewId, string mode)
        {
            if (mode != "Points" && mode != "Heat Map") return 0;
            var zones = ZoneCount(viewId);
            if (zones == 0) return 0;
            await _owner.ApplyAnalysisDisplayToViewAsync(viewId);
            return zones;
        }

        /// <summary>Draws the view's results in <paramref name="mode" /> straight through the importer's calculation display.</summary>
        public async Task<int> ApplyCalculationQuickDisplayAsync(ElementId viewId, string mode)
        {
            WarpDesignerDocument designer;
            lock (_designers) _designers.TryGetValue(viewId.Value, out designer);
            if (designer == null || string.IsNullOrWhiteSpace(mode)) return 0;
            await _owner._revit.RunAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc?.GetElement(viewId) is not View view) return;
                Importer.EnsureCalculationDisplay(view, doc, designer, SceneViewStateCache.GetState(doc, viewId.Value), mode);
            });
            return designer.CalcGrids?.Count ?? 0;
        }

        public Task HideAllCalculationResultsAsync(ElementId viewId) => _owner.ClearAnalysisDisplayFromViewAsync(viewId);

        private int ZoneCount(ElementId viewId)
        {
            lock (_designers)
                return _designers.TryGetValue(viewId.Value, out var designer) ? designer?.CalcGrids?.Count ?? 0 : 0;
        }
    }
}
