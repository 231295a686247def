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
using UI.VisualLighting.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using static UI.VisualLighting.Features.Project.Views.Pages.LightingFixturesPage;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public partial class ProjectPage : Page, IPreparesForNavigationAway
{
    private readonly RotateTransform _viewsChevronRotate = new RotateTransform(180);
    private readonly RotateTransform _floorChevronRotate = new RotateTransform(180);
    private readonly RotateTransform _ceilingChevronRotate = new RotateTransform(180);
    private readonly RotateTransform _analysisChevronRotate = new RotateTransform(180);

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

        InternalNav.SetPageProviderService(pageProvider);

        UiAnimationHelper.SetupChevronAndPopup(ViewsChevronIcon, _viewsChevronRotate, ViewsPopup);
        UiAnimationHelper.SetupChevronAndPopup(FloorChevronIcon, _floorChevronRotate, FloorPopup);
        UiAnimationHelper.SetupChevronAndPopup(CeilingChevronIcon, _ceilingChevronRotate, CeilingPopup);
        UiAnimationHelper.SetupChevronAndPopup(AnalysisChevronIcon, _analysisChevronRotate, AnalysisPopup);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public MaterialViewModel MaterialViewModel => _materialViewModel;
    public VisibilityViewModel VisibilityViewModel => _visibilityViewModel;
    public FloorPlansViewModel FloorPlansViewModel => _floorPlansViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);

        _visibilityViewModel.SwitchToMaterialsRequested += ViewModel.SwitchToMaterials;
        InternalNav.Navigating += OnInternalNavNavigating;
        InternalNav.Navigated += OnInternalNavNavigated;
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        _floorPlansViewModel.PropertyChanged += OnFloorPlansVmPropertyChanged;

        // This runs before the tab sync below, so any pending import subpage is in place before
        // the first navigation picks a page.
        ViewModel.PrimePendingImportSubpageForProjectShell();

        // Sync the internal NavigationView with the level filter that was already set.
        var initialFilter = GetVisibleFilterOrFirst(ViewModel.LevelFilter);
        if (initialFilter != null && ViewModel.LevelFilter != initialFilter)
        {
            // The flag stops OnVmPropertyChanged from queuing a second navigation while the filter
            // is set here, since this method navigates itself just below.
            _suppressNavSync = true;
            ViewModel.LevelFilter = initialFilter;
            _suppressNavSync = false;
        }
        var pageType = GetVisiblePageTypeForFilter(initialFilter ?? ViewModel.LevelFilter);
        if (pageType != null)
            InternalNav.Navigate(pageType);
        UpdateHeaderToolbar();
        // Posted at Loaded priority so the menu items exist and have their final state before the
        // loading accents are applied.
        _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Unloaded detaches every handler OnLoaded attached, so a page that is loaded again does not
    /// receive each event twice; any new subscription in OnLoaded needs its matching removal here.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        InternalNav.Navigating -= OnInternalNavNavigating;
        InternalNav.Navigated -= OnInternalNavNavigated;
        ViewModel.PropertyChanged -= OnVmPropertyChanged;
        _floorPlansViewModel.PropertyChanged -= OnFloorPlansVmPropertyChanged;
        _visibilityViewModel.SwitchToMaterialsRequested -= ViewModel.SwitchToMaterials;
        // Leaving the project page also stops complexity scoring, because the Visibility tab can
        // no longer show its result.
        _visibilityViewModel.CancelComplexityScoring();
    }

    private void OnInternalNavNavigating(NavigationView sender, NavigatingCancelEventArgs e)
    {
        // The outgoing page is prepared only when the target is a different page type, so
        // navigating to the page already shown leaves its state alone.
        if (_currentInternalPage is { } previous && previous.GetType() != e.Page?.GetType())
            NavigationAwayPreparation.PrepareOutgoingPage(previous);

        // Pending bounds edits are flushed only when leaving the Levels and Rooms tab for another
        // tab, not when it navigates to itself.
        if (_currentInternalPage is LevelsAndRoomsPage &&
            e.Page is not LevelsAndRoomsPage)
            ViewModel.FlushPendingBoundsApplyOnNavigateAway();
    }

    /// <inheritdoc />
    public void PrepareForNavigationAway()
    {
        NavigationAwayPreparation.PrepareOutgoingPage(_currentInternalPage);
        NavigationAwayPreparation.CollapsePageContent(this);
    }

    private void OnInternalNavNavigated(NavigationView sender, NavigatedEventArgs e)
    {
        // Kept so the next Navigating event and PrepareForNavigationAway know which page is
        // leaving; a non-Page target stores null.
        _currentInternalPage = e.Page as Page;

        // Switching away from the Visibility tab cancels any in-flight full-project score scan.
        if (e.Page is not VisibilityPage)
            _visibilityViewModel.CancelComplexityScoring();

        // These names must match GetPageTypeForFilter and the ProjectSections display names, or a
        // tab change will not update the filter and toolbar.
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

        _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);

        if (filterName != null && ViewModel.LevelFilter != filterName)
        {
            // Sync VM first so OnLoaded reads the correct filter and skips InternalNav.Navigate
            // (InternalNav already knows where it's going; calling Navigate again would double-navigate).
            _suppressNavSync = true;
            ViewModel.LevelFilter = filterName;
            _suppressNavSync = false;
            UpdateHeaderToolbar();
            // The Floor Plan tab does not start the deferred session load; every other tab does,
            // and without awaiting it.
            if (filterName != ProjectSections.DisplayNames.FloorPlan)
                ViewModel.LoadDeferredProjectSessionAsync()
                    .FireAndForget(context: nameof(ProjectViewModel.LoadDeferredProjectSessionAsync));
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ViewModel.IsProjectPageLoading))
            _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);

        // Changes made by this page while the flag is set are ignored here, so a filter set from
        // navigation does not navigate again.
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
            // Queued at the same priority as the navigation branch, so the toolbar refresh keeps
            // the same order relative to other queued work.
            _ = Dispatcher.InvokeAsync(UpdateHeaderToolbar, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }

    private void OnFloorPlansVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FloorPlansViewModel.IsBusy))
            _ = Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateProjectTabLoadingAccent()
    {
        // Each menu item's accent is recomputed from its view model flags, so an item that
        // finished loading is cleared as well as set.
        foreach (var item in InternalNav.MenuItems)
        {
            if (item is NavigationViewItem navItem)
                UiAnimationHelper.UpdateNavItemLoading(navItem, IsProjectNavItemLoading(navItem), 16);
        }
    }

    /// <summary>
    /// Maps a menu item to the busy flags of the view model behind its tab; a target type not
    /// listed here is never shown as loading.
    /// </summary>
    private bool IsProjectNavItemLoading(NavigationViewItem navItem)
    {
        var pageType = navItem.TargetPageType;
        if (pageType == typeof(LevelsAndRoomsPage))
            return ViewModel.IsLevelsRoomsRevitLoading || ViewModel.IsBoundsUpdateLoading || ViewModel.IsLoading;
        if (pageType == typeof(VisibilityPage))
            return _visibilityViewModel.IsLoading || _visibilityViewModel.IsComplexityCalculating || _visibilityViewModel.IsRevitOperationInProgress;
        if (pageType == typeof(MaterialPage))
            return _materialViewModel.IsLoading || _materialViewModel.IsIndexing;
        if (pageType == typeof(LightingFixturesPage))
            return ViewModel.IsLoadingFixtures;
        if (pageType == typeof(AnalysisResultsPage))
            return ViewModel.IsCalculationResultsLoading;
        if (pageType == typeof(FloorPlansPage))
            return _floorPlansViewModel.IsBusy;
        return false;
    }

    private void OnViewsFooterButtonClick(object sender, RoutedEventArgs e)
        => UiAnimationHelper.TogglePopup(ViewsPopup);

    private void OnViewsListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UiAnimationHelper.ClosePopupOnSelection(ViewsPopup, e);

    private void OnDisplayNavClick(object sender, RoutedEventArgs e)
        => UiAnimationHelper.TogglePopup(DisplayPopup);

    private void OnFixtureFilterClick(object sender, RoutedEventArgs e)
    {
        // Anchor the popup to the clicked button.
        if (sender is UIElement anchor)
            FixtureFilterPopup.PlacementTarget = anchor;
        UiAnimationHelper.TogglePopup(FixtureFilterPopup);
    }

    private void OnAnalysisFilterClick(object sender, RoutedEventArgs e)
    {
        // Same as OnFixtureFilterClick.
        if (sender is UIElement anchor)
            AnalysisFilterPopup.PlacementTarget = anchor;
        UiAnimationHelper.TogglePopup(AnalysisFilterPopup);
    }

    private void OnCreateViewClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsFloorPlansMode)
            FloorPlansViewModel.CreateViewCommand.Execute(null);
        else
            ViewModel.ViewPageVm.CreateViewCommand.Execute(null);
    }

    private void OnFloorFooterButtonClick(object sender, RoutedEventArgs e)
        => UiAnimationHelper.TogglePopup(FloorPopup);

    private void OnCeilingFooterButtonClick(object sender, RoutedEventArgs e)
        => UiAnimationHelper.TogglePopup(CeilingPopup);

    private void OnFloorListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UiAnimationHelper.ClosePopupOnSelection(FloorPopup, e);

    private void OnCeilingListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UiAnimationHelper.ClosePopupOnSelection(CeilingPopup, e);

    private void OnAnalysisFooterButtonClick(object sender, RoutedEventArgs e)
    {
        // The list selection is set from the current mode before opening, so the popup shows which
        // mode is active.
        var currentMode = ViewModel.AnalysisDisplayMode;

        foreach (ListBoxItem item in AnalysisListBox.Items)
        {
            // Setting SelectedItem raises OnAnalysisListBoxSelectionChanged, which writes the same
            // mode back and sets IsOpen to false before the toggle below.
            if (item.Tag as string == currentMode)
            {
                AnalysisListBox.SelectedItem = item;
                break;
            }
        }

        UiAnimationHelper.TogglePopup(AnalysisPopup);
    }

    private void OnAnalysisListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 &&
            e.AddedItems[0] is ListBoxItem selected)
        {
            // An item without a string Tag falls back to the "Points" mode.
            ViewModel.AnalysisDisplayMode = selected.Tag as string ?? "Points";
            AnalysisPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Popup placement callback: anchors the popup so its right edge sits near the
    /// trigger button's right edge and its bottom edge sits above the button top.
    /// Used by the Display popup for a consistent "pop-up above" appearance.
    /// </summary>
    private static CustomPopupPlacement[] RightAlignedAbove(Size popupSize, Size targetSize, Point offset)
    {
        // Example: a 40-wide target and 200-wide popup with zero offset gives x = 40 - 200 - 12 =
        // -172, so the right edge sits 12 left of the target's right edge; y = -(height + 16)
        // leaves a 16 gap above the target.
        double x = targetSize.Width - popupSize.Width - 12 + offset.X;
        double y = -popupSize.Height - 4 - 12 + offset.Y;
        return [new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)];
    }

    /// <summary>
    /// Popup placement callback used by the Fixture and Analysis filter popups.
    /// Places the popup below the target so it grows downward from its bottom edge.
    /// </summary>
    private static CustomPopupPlacement[] RightAlignedBelow(Size popupSize, Size targetSize, Point offset)
    {
        // Example: a 300-wide toolbar and 200-wide popup give x = 300 - 200 + 12 = 112, so the
        // popup overhangs the right edge by 12; y = height - 8 overlaps the bottom edge by 8.
        double x = targetSize.Width - popupSize.Width + 12 + offset.X;
        double y = targetSize.Height + 4 - 12 + offset.Y;
        return [new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)];
    }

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

    private Type? GetVisiblePageTypeForFilter(string filter)
    {
        // A filter that is not a known section is treated as the Project tab when that tab is
        // shown.
        if (!ProjectSections.TryFromDisplayName(filter).HasValue)
            return ViewModel.ShowLevelsRoomsMenu ? typeof(LevelsAndRoomsPage) : null;
        if (!IsProjectSectionVisible(filter)) return null;
        return GetPageTypeForFilter(filter);
    }

    private string? GetVisibleFilterOrFirst(string requestedFilter)
    {
        // An unknown filter is kept only while the Levels and Rooms menu is shown; otherwise the
        // first visible section replaces it.
        if (!ProjectSections.TryFromDisplayName(requestedFilter).HasValue)
            return ViewModel.ShowLevelsRoomsMenu ? requestedFilter : GetFirstVisibleFilter();
        return IsProjectSectionVisible(requestedFilter) ? requestedFilter : GetFirstVisibleFilter();
    }

    /// <summary>
    /// The order here decides which tab opens when the requested one is hidden, and it matches the
    /// menu order.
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

    private void UpdateHeaderToolbar()
    {
        // Materials and Visibility have their own filter view models; every other tab, including
        // Floor Plan, filters through the project view model.
        IFilterViewModel filterVm = ViewModel.LevelFilter switch
        {
            ProjectSections.DisplayNames.Materials => _materialViewModel,
            ProjectSections.DisplayNames.Visibility => _visibilityViewModel,
            _ => ViewModel
        };

        string? flyoutResourceKey = ViewModel.LevelFilter switch
        {
            ProjectSections.DisplayNames.Project => "LRFilterFlyout",
            ProjectSections.DisplayNames.CalculationResults => "AnalysisFilterFlyout",
            ProjectSections.DisplayNames.LuminaireSchedule => "LightsFilterFlyout",
            ProjectSections.DisplayNames.Materials => "MaterialsFilterFlyout",
            _ => null
        };

        HeaderFilterToolbar.DataContext = filterVm;
        HeaderFilterToolbar.ShowPresetToggle = ViewModel.LevelFilter == ProjectSections.DisplayNames.Visibility;
        // FindResource throws when the key is missing, so each key here must exist in the page
        // resources.
        HeaderFilterToolbar.FilterFlyout = flyoutResourceKey != null ? (ContextMenu)FindResource(flyoutResourceKey) : null;

        // Close fixture and analysis popups when navigating away from their respective tabs
        if (ViewModel.LevelFilter != ProjectSections.DisplayNames.LuminaireSchedule)
            FixtureFilterPopup.IsOpen = false;
        if (ViewModel.LevelFilter != ProjectSections.DisplayNames.CalculationResults)
            AnalysisFilterPopup.IsOpen = false;
    }
}
