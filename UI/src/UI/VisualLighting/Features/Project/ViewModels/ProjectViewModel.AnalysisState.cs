using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Import.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The calculation results section's own state and helpers that the partial files call and no file
/// declared: loading flags, the display-mode flags, the selection of a result row and the level menu.
/// </summary>
public sealed partial class ProjectViewModel
{
    private bool _isAnalysisDataRefreshing;
    private int _calculationResultsRevitLoadCount;
    private bool _isCalculationResultsLoading;

    /// <summary>The analysis display mode the session applies ("Points", "Heat Map" or "Hide").</summary>
    public string AnalysisDisplayMode
    {
        get => _documentSessionService.GlobalAnalysisDisplayMode;
        set
        {
            if (string.Equals(value, AnalysisDisplayMode, StringComparison.Ordinal))
                return;
            _documentSessionService.SetGlobalAnalysisDisplayMode(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(AnalysisIsPoints));
            OnPropertyChanged(nameof(AnalysisIsHeatMap));
            ApplyAnalysisDisplayModeChangeAsync().FireAndForget(_logger, nameof(ApplyAnalysisDisplayModeChangeAsync));
        }
    }

    public bool AnalysisIsPoints => !AnalysisIsHeatMap && !AnalysisIsHideResult;
    public bool AnalysisIsHeatMap => string.Equals(AnalysisDisplayMode, "Heat Map", StringComparison.OrdinalIgnoreCase);
    public bool AnalysisIsHideResult => _isHideCalculationResults;

    /// <summary>The display mode buttons apply when results exist and are shown.</summary>
    public bool HasAnalysisDisplayModeControls => HasAnalysisData && ShowCalculationResultsView;

    /// <summary>The floor plan card of the calculation results shows on a floor plan with results.</summary>
    public bool ShowFloorPlanContextCard => HasAnalysisData && HasFloorPlansContext;

    /// <summary>The analysis zone shown in the view (set when a zone is loaded for the active view).</summary>
    public bool HasDisplayedAnalysisBounds => _displayedAnalysisZone != null;

    /// <summary>How many levels the result rows span.</summary>
    public string AnalysisDockLevelsCountText
    {
        get
        {
            int levels = _allLevels.Count(l => l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults));
            return levels == 1 ? "1 level" : $"{levels} levels";
        }
    }

    public bool IsCalculationResultsLoading => _isCalculationResultsLoading || _calculationResultsRevitLoadCount > 0 || _isAnalysisDataRefreshing;

    private void SetAnalysisDataRefreshing(bool value)
    {
        if (_isAnalysisDataRefreshing == value)
            return;
        _isAnalysisDataRefreshing = value;
        NotifyCalculationResultsLoadingChanged();
    }

    /// <summary>The results section shows its loading state until the next rebuild publishes rows.</summary>
    private void EnterCalculationResultsLoading()
    {
        _isCalculationResultsLoading = true;
        NotifyCalculationResultsLoadingChanged();
        RebuildAnalysisResultItemsAsync()
            .ContinueWith(_ => UIThread.GetDispatcher().Invoke(() =>
            {
                _isCalculationResultsLoading = false;
                NotifyCalculationResultsLoadingChanged();
            }), TaskScheduler.Default);
    }

    private void BeginCalculationResultsRevitLoad()
    {
        if (Interlocked.Increment(ref _calculationResultsRevitLoadCount) == 1)
            NotifyCalculationResultsLoadingChanged();
    }

    private void EndCalculationResultsRevitLoad()
    {
        if (Interlocked.Decrement(ref _calculationResultsRevitLoadCount) == 0)
            NotifyCalculationResultsLoadingChanged();
    }

    private void NotifyCalculationResultsLoadingChanged()
    {
        OnPropertyChanged(nameof(IsCalculationResultsLoading));
        OnPropertyChanged(nameof(IsProjectPageLoading));
        OnPropertyChanged(nameof(ShowAnalysisEmptyState));
    }

    /// <summary>Rebuilds the result rows when a filter change marked them dirty while the section shows.</summary>
    private void TriggerAnalysisRebuildIfDirty()
    {
        if (!_analysisSelection.IsDirty && !ShowCalculationResultsView)
            return;
        if (!ShowCalculationResultsView)
            return;
        RebuildAnalysisResultItemsAsync().FireAndForget(_logger, nameof(RebuildAnalysisResultItemsAsync));
    }

    /// <summary>Recounts the calculation zones inside / outside the guided design area.</summary>
    private void RecomputeGuidedCalcZoneBoundsState()
    {
        var bounds = _currentRoomBounds ?? _viewService.CurrentBounds;
        var calcGrids = _viewPageVm is { IsValueCreated: true }
            ? _viewPageVm.Value.Export.DesignerDocument?.CalcGrids
            : null;
        if (bounds == null || calcGrids == null)
        {
            _analysisResultsCoordinator.ResetGuidedCalcZoneBoundsState();
        }
        else if (!_analysisResultsCoordinator.RecomputeGuidedCalcZoneBoundsState(calcGrids, bounds))
        {
            return;
        }

        OnPropertyChanged(nameof(GuidedCalcZoneExportedCount));
        OnPropertyChanged(nameof(GuidedCalcZoneLockedCount));
    }

    public int GuidedCalcZoneExportedCount => _analysisResultsCoordinator.GuidedCalcZoneExportedCount;
    public int GuidedCalcZoneLockedCount => _analysisResultsCoordinator.GuidedCalcZoneLockedCount;

    /// <summary>Selects the row of the pending calculation zone (breadcrumb navigation), if any.</summary>
    private void ApplyAnalysisResultSelection()
    {
        if (_pendingCalcZoneName == null)
            return;
        var zone = _pendingCalcZoneName;
        _pendingCalcZoneName = null;
        foreach (var item in AnalysisResultItems)
            item.IsSelected = string.Equals(item.Name, zone, StringComparison.OrdinalIgnoreCase);
    }

    private void ClearAnalysisResultItemSelection()
    {
        foreach (var item in AnalysisResultItems)
            item.IsSelected = false;
    }

    private static bool MatchesSearch(CalcGridSummary summary, string search) =>
        summary.Name?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The level menu: one entry per level (levels with results only in the results section).</summary>
    private void RebuildLevelMenuEntries()
    {
        var levels = ShowCalculationResultsView
            ? _allLevels.Where(l => l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults))
            : _allLevels;
        LevelMenuEntries = levels.Select(_createLevelMenuEntry).ToList();
    }

    /// <summary>The views menu: one entry per selectable view, the current one checked.</summary>
    private void RebuildViewsMenuEntries()
    {
        ViewsMenuEntries = AvailableViews
            .Where(v => !v.IsSeparator)
            .Select(v => new ProjectMenuEntry { Header = v.Name, Command = SelectRevitViewCommand, CommandParameter = v })
            .ToList();
        UpdateViewsMenuCheckedState();
    }

    private void UpdateViewsMenuCheckedState()
    {
        foreach (var entry in ViewsMenuEntries)
            entry.IsChecked = entry.CommandParameter is Common.Items.ViewItem v && v.ElementId == SelectedView?.ElementId;
    }
}
