using System;
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Which section of the project page is shown, which sections the menu offers, and the section flags the
/// page, the guided export and <see cref="Application.IProjectSectionContext" /> read. NotifySectionChanged
/// (ProjectViewModel.GuidedScope) raises them all when the section changes.
/// </summary>
public sealed partial class ProjectViewModel
{
    // ── Section modes ──
    public bool IsViewsMode => CurrentSection == ProjectSection.Views;
    public bool IsScenesMode => CurrentSection == ProjectSection.Scenes;
    public bool IsVisibilityMode => CurrentSection == ProjectSection.Visibility;
    public bool IsMaterialsMode => CurrentSection == ProjectSection.Materials;

    /// <summary>
    /// The luminaire schedule is shown, or the active Revit view is the plugin's lighting fixture view
    /// (set when the active view changes).
    /// </summary>
    public bool IsLightingFixtureMode
    {
        get => _isLightingFixtureMode || CurrentSection == ProjectSection.LuminaireSchedule;
        set => SetProperty(ref _isLightingFixtureMode, value);
    }

    public bool ShowCalculationResultsView => CurrentSection == ProjectSection.CalculationResults;

    /// <summary>Levels/rooms and calculation results share one tree.</summary>
    public bool ShowTreeView => CurrentSection is ProjectSection.LevelsRooms or ProjectSection.CalculationResults;

    /// <summary>The analysis display (points / heat map) belongs to the calculation results section only.</summary>
    private bool ShouldRenderAnalysisDisplayForCurrentSection => ShowCalculationResultsView && !_isHideCalculationResults;

    // IProjectSectionContext
    public bool IsCalculationResultsSection => ShowCalculationResultsView;
    public bool IsLevelsRoomsTreeSection => CurrentSection == ProjectSection.LevelsRooms;
    public bool IsLightingFixtureSection => CurrentSection == ProjectSection.LuminaireSchedule;
    public bool IsFloorPlansSection => IsFloorPlansMode;

    // ── Menu availability (the feature flags of the settings page) ──
    public bool ShowLevelsRoomsMenu => _appearanceService.ShowLevelsRoomsPage;
    public bool ShowLuminaireScheduleMenu => _appearanceService.ShowLightsPage;
    public bool ShowCalculationResultsMenu => _appearanceService.ShowAnalysisResultsPage && HasAnalysisData;
    public bool IsVisibilityMenuAvailable => _appearanceService.ShowVisibilityPage;
    public bool IsMaterialsMenuAvailable => _appearanceService.ShowMaterialsPage;
    public bool IsViewsMenuAvailable => true;
    public bool IsScenesMenuAvailable => _sceneItems.Count > 0;

    /// <summary>Floor plans need an active floor plan and Visual Lighting fixtures in the project.</summary>
    public bool HasFloorPlansContext => _isActiveRevitViewFloorPlan && _hasVisualLightingFixturesInProject;
    public bool ShowFloorPlansMenu => _appearanceService.ShowFloorPlansAssistant && HasFloorPlansContext;

    /// <summary>True once the document holds calculation results (set by the analysis load).</summary>
    public bool HasAnalysisData { get; private set; }

    // ── Selection / filter state ──
    public bool HasAnySelection =>
        _allLevels.Any(l => l.IsDirectlySelected) ||
        _allLevels.SelectMany(l => l.Rooms).Any(r => r.IsSelected);

    public bool HasAnalysisSelection => _selectedAnalysisComboItem != null || _analysisSelection.SelectedRoom != null;

    public AnalysisComboItem SelectedAnalysisComboItem
    {
        get => _selectedAnalysisComboItem;
        set
        {
            if (SetProperty(ref _selectedAnalysisComboItem, value))
            {
                OnPropertyChanged(nameof(HasAnalysisSelection));
                OnPropertyChanged(nameof(ShowFooterFloorCeiling));
                OnPropertyChanged(nameof(HasActiveFilter));
                OnPropertyChanged(nameof(ShowResetButton));
            }
        }
    }

    public bool IsSectionBoxModified
    {
        get => _isSectionBoxModified;
        set
        {
            if (SetProperty(ref _isSectionBoxModified, value))
            {
                OnPropertyChanged(nameof(ShowResetButton));
                OnPropertyChanged(nameof(HasActiveFilter));
            }
        }
    }

    public bool IsDollhouseEnabled
    {
        get => _isDollhouseEnabled;
        set => SetProperty(ref _isDollhouseEnabled, value);
    }

    /// <summary>The footer's floor/ceiling drop-downs apply to a tree or analysis selection.</summary>
    public bool ShowFooterFloorCeiling => ShowTreeView && (HasAnySelection || HasAnalysisSelection);

    /// <summary>The points legend of the footer belongs to the calculation results display.</summary>
    public bool ShowFooterPoints => ShowCalculationResultsView && HasAnalysisData && !_isHideCalculationResults;

    public bool ShowResetButton => HasActiveFilter;

    // ── Calculation results list ──
    private IReadOnlyList<AnalysisResultItem> _analysisResultItems = Array.Empty<AnalysisResultItem>();

    public IReadOnlyList<AnalysisResultItem> AnalysisResultItems
    {
        get => _analysisResultItems;
        private set
        {
            if (SetProperty(ref _analysisResultItems, value ?? Array.Empty<AnalysisResultItem>()))
            {
                OnPropertyChanged(nameof(AnalysisResultItemsCount));
                OnPropertyChanged(nameof(ShowAnalysisEmptyState));
            }
        }
    }

    public int AnalysisResultItemsCount => _analysisResultItems.Count;

    public bool ShowAnalysisEmptyState => ShowCalculationResultsView && !IsProjectPageLoading && AnalysisResultItemsCount == 0;

    // ── Page chrome per section (NotifySectionChanged raises these) ──
    public bool ShowVisibilityFooterActions => IsVisibilityMode;
    public bool ShowViewsFooterButton => IsViewsMode;

    /// <summary>The header search box: the sections whose lists are searched.</summary>
    public bool IsSearchVisible => CurrentSection is ProjectSection.LevelsRooms or ProjectSection.CalculationResults
        or ProjectSection.LuminaireSchedule or ProjectSection.Visibility or ProjectSection.Materials;

    /// <summary>The page's own navigation header hides while the floor plans assistant drives it.</summary>
    public bool IsNavHeaderVisible => !IsFloorPlansAssistantNavigationActive;

    /// <summary>The floor / ceiling elevation cards belong to the levels/rooms tree.</summary>
    public bool ShowElevationCards => ShowTreeView;

    /// <summary>Sections with a filter menu in the header.</summary>
    public bool HasSectionFilter => CurrentSection is ProjectSection.LevelsRooms or ProjectSection.CalculationResults
        or ProjectSection.LuminaireSchedule;

    /// <summary>The shown section's name as the section picker lists it.</summary>
    public string SectionLabel => CurrentSection switch
    {
        ProjectSection.LevelsRooms => ProjectSections.DisplayNames.Project,
        ProjectSection.Visibility => ProjectSections.DisplayNames.Visibility,
        ProjectSection.Materials => ProjectSections.DisplayNames.Materials,
        ProjectSection.LuminaireSchedule => ProjectSections.DisplayNames.LuminaireSchedule,
        ProjectSection.CalculationResults => ProjectSections.DisplayNames.CalculationResults,
        ProjectSection.FloorPlans => ProjectSections.DisplayNames.FloorPlan,
        _ => CurrentSection.ToString()
    };

    /// <summary>Lighting fixture types of the guided summary with at least one visible instance.</summary>
    public int GuidedVisibleLightingFixtureCount => _allLightingFixtureItems.Count(i => GetGuidedSummaryVisibleInstanceCount(i) > 0);

    /// <summary>
    /// The schedule's scene filter follows the scenes selected on the Scenes tab: its button label and
    /// filter flag are brought in line before the schedule loads.
    /// </summary>
    private void SyncFixtureFilterToSceneSelection()
    {
        UpdateFixtureFilterLabel();
    }
}
