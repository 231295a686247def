/*
 * Refreshes the Export tab's view and phase pickers from the active Revit document, and closes
 * Revit view tabs by element id. The refresh snapshots the current selection, then queues work on
 * the Revit main thread. That work reads the selectable 3D views from the shared cache, picks one
 * to select and pushes the list and selection onto the UI dispatcher. It then updates the active
 * visual view id, the detail level and the phase selection from the chosen view. Tab closing runs
 * through the task runner and does nothing when no document is active.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

using View = Autodesk.Revit.DB.View;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// ViewModel for the Export tab.
/// </summary>
public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
{
    /// <summary>
    /// Fills the view and phase pickers from the active document.
    /// </summary>
    [RelayCommand]
    private void RefreshExportPanelComboBoxes()
    {
        // These are captured before the work is queued, so the main-thread lambda sees the
        // selection as it was when the command ran; -1 stands for no selection.
        var currentSourceViewId = _sourceViewId;
        var existingSelectionId = SelectedView?.ElementId ?? -1L;

        SafeFireAndForget(
            EnqueueRevitMainThreadWorkAsync(
                application =>
                {
                    // With no active document, the lambda returns and the pickers keep their
                    // previous contents.
                    var doc = application.ActiveUIDocument?.Document;
                    if (doc == null)
                        return;

                    // Use the shared cache; only fetch when absent.
                    var views = _revitCacheService.GetOrFetch(
                            doc,
                            ProjectDataKind.SelectableViews,
                            () => ViewItem.BuildSelectableList(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().ToList()))
                        .ToList();

                    // Determine the analysis-view id (if the active view is one of the selectable views).
                    var activeView = application.ActiveUIDocument?.ActiveView as View3D;
                    long analysisViewId = -1;
                    long userOwnedViewId = -1;
                    if (activeView != null)
                    {
                        var candidateId = activeView.Id.GetRevitIdValue();
                        // The active view counts only if it is a non-separator entry in the list.
                        // For example, an active 3D view missing from the selectable list leaves
                        // both ids at -1.
                        if (views.Exists(v => !v.IsSeparator && v.ElementId == candidateId))
                        {
                            analysisViewId = candidateId;
                            if (activeView.ClassifyView().IsUserOwned())
                                userOwnedViewId = candidateId;
                        }
                    }
                    // Unlike analysisViewId, this id is set even when the active 3D view is not in
                    // the selectable list.
                    var activeDocView = application.ActiveUIDocument?.ActiveView as View3D;
                    var activeDocViewId = activeDocView?.Id?.GetRevitIdValueOrNull() ?? -1L;

                    var selectId = ChooseExportViewId(
                        views,
                        analysisViewId,
                        _savedAnalysisViewId,
                        currentSourceViewId,
                        existingSelectionId,
                        _savedExportViewId,
                        // Last resort: a regular 3D view the user already has open in Revit.
                        activeDocViewId);
                    View? selectView = null;

                    // Invoke blocks until the dispatcher has run the lambda, so the SelectedView
                    // read afterwards already reflects the new selection.
                    UIThread.GetDispatcher().Invoke(() =>
                    {
                        // The guard raises the suppression flag while the collection and selection
                        // are replaced, so the view-changed callback does not react to this
                        // refresh. Disposing the guard resets the flag.
                        using var guard = SuppressScope.Begin(() => _suppressViewChangedCallback, v => _suppressViewChangedCallback = v);
                        AvailableViews = new ObservableCollection<ViewItem>(views);
                        // If no entry matches selectId, the first non-separator entry is used. If
                        // there is none, SelectedView becomes null and selectedEid below is -1.
                        SelectedView = AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == selectId)
                                       ?? AvailableViews.FirstOrDefault(v => !v.IsSeparator);
                    });

                    var selectedEid = SelectedView?.ElementId ?? -1L;
                    if (selectedEid >= 0)
                        selectView = doc.GetElement(RevitIdHelper.FromLong(selectedEid)) as View;

                    // The user-owned id is kept only when the final selection equals it. If the
                    // fallback picked a different view, -1 is passed instead.
                    SetActiveVisualViewId((selectedEid == userOwnedViewId) ? userOwnedViewId : -1L);
                    if (selectView != null)
                        PopulateDetailLevel(selectView);
                    var phases = _revitCacheService.GetOrFetch(doc, ProjectDataKind.Phases, () =>
                        PhaseService.LoadPhases(doc, _logger, "ExportSettings"));
                    // This runs even when selectView is null, for example when nothing could be
                    // selected.
                    ApplyPhaseSelectionFromView(doc, phases, ActiveWorkingViewId, selectView);
                },
                "RefreshComboBoxes"),
            _logger);
    }

    /// <summary>Closes any open Revit tabs showing the given views, on the Revit main thread.</summary>
    private Task CloseOpenViewTabsAsync(List<long> ids, string logContext) =>
        _revitTaskRunner.RunAsync(
            app =>
            {
                var uiDoc = app.ActiveUIDocument;
                // Without an active UI document, no tabs are closed.
                if (uiDoc == null)
                    return;

                RevitViewTabCloser.CloseOpenViewTabs(
                    uiDoc,
                    ids,
                    logContext,
                    _logger,
                    allowTransactionFallback: true);
            },
            default);
}
