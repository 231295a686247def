using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// Steps of a page load (on the host thread) no file declared: which view the drop-down selects,
/// the detail level and phase read from the chosen view, and the working view made from a source.
/// </summary>
public sealed partial class ExportViewModel
{
    // The per-document cache of views and phases, under the names the load versions used.
    private ProjectDataCache _revitCacheService => _projectDataCache;
    private ProjectDataCache _projectDataAccess => _projectDataCache;

    private IExportMaterialContext _materialService => _exportMaterialContext.Value;
    private ExportReferenceViewCoordinator _refViewSyncService => _referenceViewCoordinator;
    private WorkingViewProvisioningService _viewActivationService => _workingViewProvisioningService;

    /// <summary>
    /// The view the drop-down selects on a refresh: the user's pick, then the session's source,
    /// the saved export view, the analysis view shown, the saved analysis view, the host's active
    /// 3D view; -1 when none of them is in the list.
    /// </summary>
    private static long ChooseExportViewId(IReadOnlyList<ViewItem> views, long analysisViewId, long savedAnalysisViewId,
        long currentSourceViewId, long existingSelectionId, long savedExportViewId, long activeDocViewId)
    {
        var selectable = views.Where(v => !v.IsSeparator).Select(v => v.ElementId).ToHashSet();
        foreach (var id in new[] { existingSelectionId, currentSourceViewId, savedExportViewId, analysisViewId, savedAnalysisViewId, activeDocViewId })
            if (id >= 0 && selectable.Contains(id))
                return id;
        return -1;
    }

    /// <summary>The view a session starts from: the saved analysis view, the host's active eligible view, the default 3D view; -1 when none is listed.</summary>
    private static long ChooseSessionStartViewId(IReadOnlyList<ViewItem> views, long activeEligibleId, long savedAnalysisViewId, long matchId)
    {
        var selectable = views.Where(v => !v.IsSeparator).Select(v => v.ElementId).ToHashSet();
        foreach (var id in new[] { savedAnalysisViewId, activeEligibleId, matchId })
            if (id >= 0 && selectable.Contains(id))
                return id;
        return -1;
    }

    /// <summary>The detail level shown is the view's own; a view whose template governs it cannot be changed here.</summary>
    private void PopulateDetailLevel(View view)
    {
        var level = view.DetailLevel switch
        {
            ViewDetailLevel.Coarse => ExportViewSettingsService.DetailLevelCoarse,
            ViewDetailLevel.Medium => ExportViewSettingsService.DetailLevelMedium,
            _ => ExportViewSettingsService.DetailLevelFine,
        };
        bool custom = UI.VisualLighting.Services.Native.RevitSelectedDetailLevelService.IsCustom(view);
        UIThread.GetDispatcher().Invoke(() =>
        {
            using var _ = SuppressScope.Begin(() => _suppressViewChangedCallback, v => _suppressViewChangedCallback = v);
            SelectedDetailLevel = level;
            IsDetailLevelEnabled = !custom;
            DetailLevelDisabledReason = custom ? "The view's template sets its detail level." : null;
        });
    }

    /// <summary>
    /// The phase list and the selected phase: the phase of the working view (when there is one),
    /// else of <paramref name="view"/>; phasing can be chosen only while no saved design fixes it.
    /// </summary>
    private void ApplyPhaseSelectionFromView(Document doc, IReadOnlyList<PhaseItem> phases, long workingViewId, View? view)
    {
        var source = workingViewId >= 0 ? doc.GetElement(RevitIdHelper.FromLong(workingViewId)) as View ?? view : view;
        long? viewPhaseId = source?.LookupParameter(PhasingParameters.ViewPhase)?.AsElementId()?.GetRevitIdValueOrNull();
        UIThread.GetDispatcher().Invoke(() =>
        {
            using var _ = SuppressScope.Begin(() => _suppressViewChangedCallback, v => _suppressViewChangedCallback = v);
            AvailablePhases = new ObservableCollection<PhaseItem>(phases);
            SelectedPhase = phases.FirstOrDefault(p => p.PhaseId == viewPhaseId) ?? phases.LastOrDefault(p => p.PhaseId >= 0);
            IsPhaseEnabled = phases.Count > 0 && !HasSavedDesignerDocument;
            PhaseDisabledReason = phases.Count == 0 ? "The project has no phases."
                : HasSavedDesignerDocument ? "The saved design fixes the phase." : null;
            BuildFinalPhases();
        });
    }

    /// <summary>
    /// Makes the session's working view: a copy of the source 3D view named after it, carrying the
    /// session state, and makes it the working view. Returns the new view, the working view it
    /// replaces (to delete later, -1 when none) and the view to activate once the load ends.
    /// </summary>
    private (long VisualRefId, long OldVisualId, long ActivateId) CreateVisualReferenceView(Document doc, UIDocument uiDoc, long sourceViewId)
    {
        if (doc.GetElement(RevitIdHelper.FromLong(sourceViewId)) is not View3D source || !source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            return (-1, -1, -1);

        long oldWorking = _workingViewId;
        View3D? copy;
        using (var tx = new Transaction(doc, "Visual: Create working view"))
        {
            tx.Start();
            copy = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as View3D;
            if (copy is not null)
            {
                copy.Name = Warp.Import.Importer.GetUniqueViewName(doc, VisualLightingViewHelper.WorkingViewNamePrefix + source.Name, ViewType.ThreeD);
                DocumentStorage.StoreWorkingViewSceneStateOnView(copy, sourceViewId, Array.Empty<long>(), Array.Empty<long>(),
                    string.Empty, string.Empty, _documentSessionService.GlobalAnalysisDisplayMode, true, null, true, null);
            }
            tx.Commit();
        }

        if (copy is null)
            return (-1, -1, -1);
        _workingViewId = copy.Id.Value;
        _sourceViewId = sourceViewId;
        if (_returnToViewId < 0)
            _returnToViewId = uiDoc.ActiveView?.Id.GetValueOrNull() ?? -1;
        _refViewSyncService.SetMonitoredView(copy, doc);
        _viewService.InitializeSessionFromView(copy, doc);
        return (copy.Id.Value, oldWorking != copy.Id.Value ? oldWorking : -1, copy.Id.Value);
    }
}
