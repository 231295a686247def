using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Names ProjectViewModel.Load uses for members other files declare under another name (joins), and the
/// plain state it sets that no file declared.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The visibility page asks for the Materials section (its SwitchToMaterialsRequested event).</summary>
    public void SwitchToMaterials() => CurrentSection = ProjectSection.Materials;

    /// <summary>
    /// Leaving Levels and Rooms: a bounds update still waiting out its debounce is applied now instead of being lost
    /// with the page.
    /// </summary>
    public void FlushPendingBoundsApplyOnNavigateAway()
    {
        if (_boundsCoordinator.AwaitPendingResultAsync().IsCompleted)
            return;
        _boundsCoordinator.CancelDebounce();
        UpdateBoundsAsync(_boundsCoordinator.CurrentVersion).FireAndForget(_logger, nameof(UpdateBoundsAsync));
    }

    /// <summary>Join (IExportProjectContext): after the export switched the host's view, the active section is read again.</summary>
    public void NotifyAfterViewSwitch() => ReloadActiveSectionAfterReset();

    /// <summary>
    /// The host changed the active project (RevitHostEventRouter): a change to a fixture the schedule tracks drops the
    /// loaded fixtures, and the luminaire schedule, when shown, reads them again.
    /// </summary>
    public void OnHostDocumentChanged(DocumentChangedEventArgs e)
    {
        if (!e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()).Any(id => _fixtureChangeTracker.IsTracked(id.Value)))
            return;
        ResetLightingFixtureLoadState();
        if (CurrentSection == ProjectSection.LuminaireSchedule)
            ReloadActiveSectionAfterReset();
    }

    /// <summary>The fixture schedule load (ProjectViewModel.FixtureSchedule).</summary>
    private Task LoadFixtureDataAsync() => LoadLightingFixturesAsync(showScanWhenNoFixtures: false);

    /// <summary>The levels/rooms load (ProjectViewModel.LevelsRoomsLoad), skipped once the project load is stale.</summary>
    private Task LoadLevelsAndRoomsAsync(int loadVersion) =>
        CancelIfStale(loadVersion) ? Task.CompletedTask : LoadLevelsRoomsDataAsync();

    /// <summary>Dropping the previous view's fixture data is the fixture load state's reset (ProjectViewModel.LightingFixtures).</summary>
    private void ClearLightingFixtureViewData() => ResetLightingFixtureLoadState();

    /// <summary>Results are displayed while the results section shows and results are not hidden.</summary>
    private bool IsAnalysisDisplayVisible => ShouldRenderAnalysisDisplayForCurrentSection;

    /// <summary>The calculation results sub-page is the results section.</summary>
    private bool IsCalculationResultsSubpageActive => ShowCalculationResultsView;

    /// <summary>The view preview has changes while the visibility page holds unsaved visibility changes.</summary>
    public bool HasProjectViewPreviewChanges => _visibilityVm?.HasVisibilityChanges == true;

    /// <summary>The phasing switch shows unless the document session locks phasing.</summary>
    public bool UsePhasingVisible => !_documentSessionService.IsUsePhasingLocked;

    /// <summary>Empties the analysis combo; the selection goes with it.</summary>
    private void ClearAnalysisComboItems()
    {
        _selectedAnalysisComboItem = null;
        AnalysisComboItems = Array.Empty<AnalysisComboItem>();
        OnPropertyChanged(nameof(SelectedAnalysisComboItem));
    }

    /// <summary>A load failure: logged and shown in the page's status line as an error.</summary>
    private void HandleException(Exception ex)
    {
        _logger.LogError(ex, "Project load failed.");
        StatusText = ex.Message;
        IsStatusError = true;
    }

    /// <summary>A host element id as the long the view service keeps (-1 for none).</summary>
    private static long ToLongId(ElementId id) => id?.Value ?? -1;

    private static long ToLongId(long id) => id;

    /// <summary>Whether the project opens on the luminaire schedule (one-shot, from navigation).</summary>
    public bool OpenLuminaireScheduleView { get; private set; }

    /// <summary>Material views found by the last load (cleared by a new load).</summary>
    private List<ElementId> MaterialViewIds { get; set; } = [];

    /// <summary>Section views found by the last load (forgotten once the load's secondary phase ran).</summary>
    private List<ElementId> SectionViewIds { get; set; }
}

public sealed partial class ProjectViewModel
{
    /// <summary>Which views open the page in its luminaire schedule mode.</summary>
    private readonly LightingFixtureViewClassifier _fixtureService = new();

    /// <summary>True when the open document still holds a view with this id.</summary>
    private static bool IsKnownDocumentView(long viewId) =>
        viewId >= 0 && Nice3point.Revit.Toolkit.Context.ActiveDocument?.GetElement(new ElementId(viewId)) is View;

    /// <summary>The status line's text while nothing else is reported.</summary>
    public string DefaultMessage { get; private set; }

    private static class StatusMessages
    {
        public const string ReadyToImport = "Ready to import";
    }
}

public sealed partial class ProjectViewModel
{
    /// <summary>Restoring the dollhouse of a view is enabling it there (ProjectViewModel.ViewRestore).</summary>
    private Task ApplyDollhouseRestoreForViewAsync(long viewId) => EnableDollhouseForViewAsync(viewId);

    /// <summary>The dollhouse toggle (ProjectViewModel.Sections).</summary>
    public bool IsDollhouseViewEnabled
    {
        get => IsDollhouseEnabled;
        set => IsDollhouseEnabled = value;
    }

    /// <summary>A restore is skipped when the session's working view already is that view with its dollhouse on.</summary>
    private bool CanRestoreDollhouseForActiveView(long viewId) =>
        !(_isDollhouseEnabled && _viewService.SessionWorkingViewId == viewId);

    /// <summary>The active view's scene is restored by applying the scene selection (as the levels load does).</summary>
    private Task RestoreSceneForActiveViewAsync() => ApplySceneSelectionAsync();

    /// <summary>Reloads the fixture list (the load's secondary phase runs it as UpdateFixtureListCommand).</summary>
    [RelayCommand]
    private Task UpdateFixtureListAsync(object parameter) => LoadFixtureDataAsync();
}
