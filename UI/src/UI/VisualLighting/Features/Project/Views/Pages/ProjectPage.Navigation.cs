/*
 * Keeps the view model's LevelFilter string and the sub-page shown in InternalNav in step, in both
 * directions. When InternalNav reports a navigation, the page type is mapped to a filter name and
 * written to the view model while _suppressNavSync is set. A LevelFilter change reported to
 * OnVmPropertyChanged is mapped back to a page type, and the navigation is queued on the
 * dispatcher. Menu flags on the view model decide which sections count as visible, and the first
 * visible one is the fallback when a requested filter is hidden. The constructor wires popup
 * placement, chevron animations, theme watching and the Loaded and Unloaded handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Features.Project.Views.Pages;
using UI.TalvoTo.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using static UI.VisualLighting.Features.Project.Views.Pages.LightingFixturesPage;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public partial class ProjectPage : Page, IPreparesForNavigationAway
{

    public ProjectPage(
        ProjectViewModel viewModel,
        MaterialViewModel materialViewModel,
        VisibilityViewModel visibilityViewModel,
        FloorPlansViewModel floorPlansViewModel,
        IThemeWatcherService themeWatcherService,
        INavigationViewPageProvider pageProvider)
    {
        ViewModel = viewModel;
        _materialViewModel = materialViewModel;
        _visibilityViewModel = visibilityViewModel;
        _floorPlansViewModel = floorPlansViewModel;
        // The page is its own DataContext, so XAML bindings reach the view model through the
        // ViewModel property.
        DataContext = this;
        InitializeComponent();

        // Override default popup placement for the Display popup:
        // opens fully above its trigger button (not overlapping it).
        DisplayPopup.CustomPopupPlacementCallback = RightAlignedAbove;

        // Override default popup placement for the Fixture and Analysis filter popups:
        // opens fully below the FilterToolbar so the primary tabs remain visible above.
        FixtureFilterPopup.CustomPopupPlacementCallback = RightAlignedBelow;
        AnalysisFilterPopup.CustomPopupPlacementCallback = RightAlignedBelow;

        themeWatcherService.Watch(this);

        // Gives InternalNav the provider it uses to create page instances from the page types
        // passed to Navigate.
        InternalNav.SetPageProviderService(pageProvider);

        UiAnimationHelper.SetupChevronAndPopup(ViewsChevronIcon, _viewsChevronRotate, ViewsPopup);
        UiAnimationHelper.SetupChevronAndPopup(FloorChevronIcon, _floorChevronRotate, FloorPopup);
        UiAnimationHelper.SetupChevronAndPopup(CeilingChevronIcon, _ceilingChevronRotate, CeilingPopup);
        UiAnimationHelper.SetupChevronAndPopup(AnalysisChevronIcon, _analysisChevronRotate, AnalysisPopup);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnInternalNavNavigated(NavigationView sender, NavigatedEventArgs e)
    {
        _currentInternalPage = e.Page as Page;

        // Switching away from the Visibility tab cancels any in-flight full-project score scan.
        if (e.Page is not VisibilityPage)
            _visibilityViewModel.CancelComplexityScoring();

        // These names must match the strings in GetPageTypeForFilter for the round trip to hold;
        // an unknown page yields null and leaves LevelFilter unchanged.
        var filterName = e.Page switch
        {
            LevelsAndRoomsPage        => "Project",
            AnalysisResultsPage       => "Calculation Results",
            LightingFixturesPage      => "Luminaire Schedule",
            MaterialPage              => "Materials",
            VisibilityPage            => "Visibility",
            FloorPlansPage            => "Floor Plan",
            _                         => null
        };

        // Queued at Loaded priority rather than run inline, so the accent update runs after
        // pending layout work.
        _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);

        if (filterName != null && ViewModel.LevelFilter != filterName)
        {
            // Sync VM first so OnLoaded reads the correct filter and skips InternalNav.Navigate
            // (InternalNav already knows where it's going; calling Navigate again would double-navigate).
            _suppressNavSync = true;
            ViewModel.LevelFilter = filterName;
            _suppressNavSync = false;
            UpdateHeaderToolbar();
            // Starts the deferred session load without awaiting it, for every tab except the floor
            // plan.
            if (filterName != ProjectSections.DisplayNames.FloorPlan)
                ViewModel.LoadDeferredProjectSessionAsync()
                    .FireAndForget(null, nameof(ProjectViewModel.LoadDeferredProjectSessionAsync));
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The loading accent is refreshed before the suppression check, so it still updates while
        // this page is writing LevelFilter itself.
        if (e.PropertyName == nameof(ViewModel.IsProjectPageLoading))
            _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);

        // While OnInternalNavNavigated writes LevelFilter, this returns early, so the change does
        // not cause a second Navigate to the page already being shown.
        if (_suppressNavSync) return;
        if (e.PropertyName != nameof(ProjectViewModel.LevelFilter)) return;

        var pageType = GetPageTypeForFilter(ViewModel.LevelFilter);
        if (pageType != null)
        {
            // Defer navigation: choosing this tab may rebuild the VM's FilterViewModel
            // (for example, Visibility creates a fresh instance after the document state
            // is cleared). Navigating to the page synchronously would inject a stale
            // filter instance into the page and leave the second tab stuck loading.
            _ = Dispatcher.InvokeAsync(() =>
            {
                InternalNav.Navigate(pageType);
                UpdateHeaderToolbar();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        else
        {
            // A filter with no page type changes no page; only the header toolbar is refreshed.
            _ = Dispatcher.InvokeAsync(UpdateHeaderToolbar, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }

    private void OnAnalysisFilterClick(object sender, RoutedEventArgs e)
    {
        // Same as OnFixtureFilterClick.
        if (sender is UIElement anchor)
            AnalysisFilterPopup.PlacementTarget = anchor;
        UiAnimationHelper.TogglePopup(AnalysisFilterPopup);
    }

    private void OnAnalysisFooterButtonClick(object sender, RoutedEventArgs e)
    {
        // Selects the item whose Tag equals the current display mode before the popup opens; if
        // none matches, the selection stays as it was. The foreach casts each item, so every item
        // in AnalysisListBox must be a ListBoxItem.
        var currentMode = ViewModel.AnalysisDisplayMode;

        foreach (ListBoxItem item in AnalysisListBox.Items)
        {
            if (item.Tag as string == currentMode)
            {
                AnalysisListBox.SelectedItem = item;
                break;
            }
        }

        UiAnimationHelper.TogglePopup(AnalysisPopup);
    }

    /// <summary>
    /// Matches exact, case-sensitive names; any other string gives null.
    /// </summary>
    private static Type? GetPageTypeForFilter(string filter) => filter switch
    {
        "Project"              => typeof(LevelsAndRoomsPage),
        "Calculation Results"  => typeof(AnalysisResultsPage),
        "Luminaire Schedule"   => typeof(LightingFixturesPage),
        "Materials"            => typeof(MaterialPage),
        "Visibility"           => typeof(VisibilityPage),
        "Floor Plan"           => typeof(FloorPlansPage),
        _                      => null
    };

    /// <summary>
    /// A name that is not a known section falls back to the levels-and-rooms page when that menu is
    /// shown, and to null otherwise; a known but hidden section also gives null.
    /// </summary>
    private Type? GetVisiblePageTypeForFilter(string filter)
    {
        if (!ProjectSections.TryFromDisplayName(filter).HasValue)
            return ViewModel.ShowLevelsRoomsMenu ? typeof(LevelsAndRoomsPage) : null;
        if (!IsProjectSectionVisible(filter)) return null;
        return GetPageTypeForFilter(filter);
    }

    /// <summary>
    /// Returns the requested filter when it can be shown, otherwise the first visible section, or
    /// null if no section is visible.
    /// </summary>
    private string? GetVisibleFilterOrFirst(string requestedFilter)
    {
        if (!ProjectSections.TryFromDisplayName(requestedFilter).HasValue)
            return ViewModel.ShowLevelsRoomsMenu ? requestedFilter : GetFirstVisibleFilter();
        return IsProjectSectionVisible(requestedFilter) ? requestedFilter : GetFirstVisibleFilter();
    }

    /// <summary>
    /// The array order sets the fallback priority. Example: with Project and Visibility hidden and
    /// Materials shown, the result is "Materials".
    /// </summary>
    private string? GetFirstVisibleFilter()
        => new[]
        {
            ProjectSections.DisplayNames.Project,
            ProjectSections.DisplayNames.Visibility,
            ProjectSections.DisplayNames.Materials,
            ProjectSections.DisplayNames.LuminaireSchedule,
            ProjectSections.DisplayNames.CalculationResults,
            ProjectSections.DisplayNames.FloorPlan
        }.FirstOrDefault(IsProjectSectionVisible);

    /// <summary>
    /// Each section is visible only when its view model flag is true; an unknown name always counts
    /// as hidden.
    /// </summary>
    private bool IsProjectSectionVisible(string filter) => filter switch
    {
        ProjectSections.DisplayNames.Project              => ViewModel.ShowLevelsRoomsMenu,
        ProjectSections.DisplayNames.FloorPlan            => ViewModel.ShowFloorPlansMenu,
        ProjectSections.DisplayNames.Visibility           => ViewModel.IsVisibilityMenuAvailable,
        ProjectSections.DisplayNames.Materials            => ViewModel.IsMaterialsMenuAvailable,
        ProjectSections.DisplayNames.LuminaireSchedule    => ViewModel.ShowLuminaireScheduleMenu,
        ProjectSections.DisplayNames.CalculationResults   => ViewModel.ShowCalculationResultsMenu,
        _                                                 => false
    };
}
