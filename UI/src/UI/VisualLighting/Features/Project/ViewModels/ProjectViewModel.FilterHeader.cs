using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Filtering;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The header toolbar's filter (<see cref="IFilterViewModel" />): the project page answers for every
/// section, also for sections whose commands belong to a child view model, so the header follows the
/// section shown (NotifySectionChanged raises these).
/// </summary>
public sealed partial class ProjectViewModel
{
    private IAsyncRelayCommand _resetLevelsRoomsFilterCommand;

    public string SearchPlaceholder => CurrentSection switch
    {
        ProjectSection.LuminaireSchedule => "Search lighting fixtures",
        ProjectSection.CalculationResults => "Search calculation results",
        ProjectSection.Materials => "Search materials",
        ProjectSection.Visibility => "Search category",
        _ => "Search levels and rooms"
    };

    /// <summary>The filter button's text: the scene filter of the schedule, else the level shown.</summary>
    public string FilterLabel => CurrentSection switch
    {
        ProjectSection.LuminaireSchedule or ProjectSection.CalculationResults => FixtureFilterLabel,
        _ => _selectedLevelName ?? "All Levels"
    };

    public SymbolRegular FilterIconSymbol => CurrentSection is ProjectSection.LuminaireSchedule or ProjectSection.CalculationResults
        ? SymbolRegular.Layer24
        : SymbolRegular.ChevronDown24;

    /// <summary>
    /// The reset of the section shown: all scenes for the schedule, else the levels/rooms and calculation
    /// results reset (ResetFilterAsync, which resets the analysis filter and bounds in the results section).
    /// </summary>
    public ICommand ResetFilterCommand => CurrentSection == ProjectSection.LuminaireSchedule
        ? SelectAllFixtureFilterCommand
        : _resetLevelsRoomsFilterCommand ??= new AsyncRelayCommand(ResetFilterAsync);

    public bool HasActiveFilter => CurrentSection switch
    {
        ProjectSection.LuminaireSchedule => HasActiveFixtureFilters,
        ProjectSection.CalculationResults => HasAnalysisSelection || _analysisSelection.IsZoneIsolated || HasFixtureSceneFilter(true)
            || !string.IsNullOrWhiteSpace(_searchText),
        ProjectSection.LevelsRooms => HasAnySelection || IsSectionBoxModified || _selectedLevelName != null
            || !string.IsNullOrWhiteSpace(_searchText),
        _ => !string.IsNullOrWhiteSpace(_searchText)
    };

    public string ResetFilterToolTip => CurrentSection == ProjectSection.LuminaireSchedule
        ? "Show all scenes"
        : "Reset the selection and the section box";

    // ── Guided export (IExportProjectContext) ──

    /// <summary>Levels of the guided design area: the checked levels (fully or partly) of the tree.</summary>
    public int GuidedSelectedLevelCount => GuidedScope == GuidedExportScope.LevelsRooms
        ? _allLevels.Count(l => l.CheckState != false)
        : 0;

    /// <summary>Rooms of the guided design area: the selected rooms of the tree.</summary>
    public int GuidedSelectedRoomCount => GuidedScope == GuidedExportScope.LevelsRooms
        ? _allLevels.SelectMany(l => l.Rooms).Count(r => r.IsSelected)
        : 0;

    // Which guided export steps are offered follows the settings page's feature flags.
    public bool ShowGuidedViewStep => _appearanceService.ShowGuidedViewPage;
    public bool ShowGuidedDesignAreaStep => _appearanceService.ShowGuidedDesignAreaPage;
    public bool ShowGuidedLightsStep => _appearanceService.ShowGuidedLightsPage;
    public bool ShowGuidedResultsStep => _appearanceService.ShowGuidedResultsPage && HasAnalysisData;
    public bool ShowGuidedRecommendationsStep => _appearanceService.ShowGuidedRecommendationsPage;

    /// <summary>
    /// Makes the export's working view the page's view for the next load: the view to open, the source
    /// view it was made from, and whether the transient state is restored instead of snapshotted.
    /// </summary>
    public void StageWorkingView(long viewId, long sourceViewId, bool forceTransientStateRestore = false)
    {
        _viewService.SessionWorkingViewId = viewId;
        _workingViewGate.SetAdoptedWorkingView(_viewService.Get(viewId));
        _pendingViewId = viewId;
        _sourceViewId = RevitIdHelper.FromLong(sourceViewId);
        _forceTransientStateRestore = forceTransientStateRestore;
        _loadCoordinator.DisarmFastPath();
    }

    /// <summary>Stages the working view and reloads the page on it.</summary>
    public async Task AdoptWorkingViewAsync(long viewId, long sourceViewId, bool forceTransientStateRestore = false)
    {
        StageWorkingView(viewId, sourceViewId, forceTransientStateRestore);
        await LoadAsync();
    }
}
