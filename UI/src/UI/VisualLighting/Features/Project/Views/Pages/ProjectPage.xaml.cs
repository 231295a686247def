/*
 * Hosts a project page whose inner NavigationView swaps between section pages and whose shared
 * header toolbar and footer popups follow the current section. On load it subscribes to the view
 * models and navigation events, then moves CurrentSection to a visible section. It then records
 * which inner page to open first and navigates there once both the load and an explicit request
 * have happened. Navigation to VisibilityPage is cancelled while its data is still loading or
 * scoring, then replayed when ready. Rail items get current and loading accents from the matching
 * view model's busy flags.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using UI.TalvoTo.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui.Abstractions;
using UI.VisualLighting.Common.Filtering;
using System.Windows.Media;
using UI.VisualLighting.Views.Pages;

namespace UI.VisualLighting.Features.Project.Views.Pages
{
    /// <summary>
    /// 專案狀態頁：頁面生命週期與分段導向。
    /// </summary>
    public partial class ProjectPage : Page, IPreparesForNavigationAway
    {
        /// <summary>
        /// Fallback order for sections: when the requested section is not available, the first
        /// entry here that is available is used instead.
        /// </summary>
        private static readonly ProjectSection[] TabOrder =
        {
            ProjectSection.LevelsRooms,
            ProjectSection.Visibility,
            ProjectSection.Materials,
            ProjectSection.LuminaireSchedule,
            ProjectSection.CalculationResults,
            ProjectSection.FloorPlans
        };

        private readonly MaterialViewModel _materialViewModel;
        private readonly VisibilityViewModel _visibilityViewModel;
        private readonly FloorPlansViewModel _floorPlansViewModel;

        /// <summary>
        /// Four separate transforms, each starting at 180 degrees, so no two chevrons share one
        /// rotation object.
        /// </summary>
        private readonly RotateTransform _viewsChevronRotate = new RotateTransform(180d);
        private readonly RotateTransform _floorChevronRotate = new RotateTransform(180d);
        private readonly RotateTransform _ceilingChevronRotate = new RotateTransform(180d);
        private readonly RotateTransform _analysisChevronRotate = new RotateTransform(180d);

        /// <summary>
        /// Written only through the SuppressScope in OnLoaded within this code, around the clamped
        /// CurrentSection assignment.
        /// </summary>
        private bool _suppressNavSync;
        /// <summary>
        /// Null until an inner page is known; several methods treat null as meaning no inner
        /// navigation has happened yet.
        /// </summary>
        private Page? _currentInternalPage;
        private Type? _initialInternalPageType;
        /// <summary>
        /// Set by NavigateToInitialSectionAfterLoadAsync and cleared by TryNavigateToInitialSection
        /// just before it navigates, so one request yields at most one navigation.
        /// </summary>
        private bool _initialInternalNavigationRequested;
        /// <summary>
        /// True while a cancelled navigation to VisibilityPage still waits to be replayed; any
        /// other non-replay navigation clears it.
        /// </summary>
        private bool _isVisibilityNavigationPending;
        /// <summary>
        /// Guards against starting a second preparation task while one is already waiting.
        /// </summary>
        private bool _isPreparingVisibilityNavigation;
        /// <summary>
        /// True only during the replayed Navigate call, so the Navigating handler lets that one
        /// through.
        /// </summary>
        private bool _isReplayingVisibilityNavigation;

        public ProjectViewModel ViewModel { get; }

        public MaterialViewModel MaterialViewModel => _materialViewModel;
        public VisibilityViewModel VisibilityViewModel => _visibilityViewModel;
        public FloorPlansViewModel FloorPlansViewModel => _floorPlansViewModel;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);

            // Disable ContentPresenter's own ScrollViewer for pages that don't need it
            DisableEmptyContentPresenterScrollViewer();

            // Each subscription made here is removed again in OnUnloaded.
            _visibilityViewModel.SwitchToMaterialsRequested += ViewModel.SwitchToMaterials;
            // Wire InternalNav navigation events here.
            InternalNav.Navigating += OnInternalNavNavigating;
            InternalNav.Navigated += OnInternalNavNavigated;
            ViewModel.PropertyChanged += OnVmPropertyChanged;
            _floorPlansViewModel.PropertyChanged += OnFloorPlansVmPropertyChanged;
            ViewModel.PrimePendingImportSubpageForProjectShell();

            // Final clamp: handle the case where CurrentSection holds a section that's no longer visible.
            if (GetVisibleSectionOrFirst(ViewModel.CurrentSection) is { } validSection)
            {
                // Writes only when the value differs, so an already visible section raises no
                // property change.
                if (ViewModel.CurrentSection != validSection)
                {
                    using (SuppressScope.Begin(() => _suppressNavSync, v => _suppressNavSync = v))
                        ViewModel.CurrentSection = validSection;
                }
                // Stays null if no section is available; TryNavigateToInitialSection then does
                // nothing and ShownInternalPageType has no fallback.
                _initialInternalPageType = ProjectSectionPages.PageTypeFor(validSection);
            }

            // Run the initial navigation if it was requested before the page was loaded.
            TryNavigateToInitialSection();

            // Runs after the clamp so the toolbar binds to the section actually kept.
            UpdateHeaderToolbar();

            // 首次渲染尚未把 navItem.TargetPageType 對上 InternalNav.Current 前，
            // 一些 IsLoading* 在空殼首渲 edge case 可能仍為 true；安全網重算一次以免頁籤圈圈卡住。
            Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Finds the PART_NavigationViewContentPresenter and disables its own dynamic ScrollViewer.
        /// </summary>
        private void DisableEmptyContentPresenterScrollViewer()
        {
            // FindName yields null when the template has no part with this name, and the pattern
            // match then skips the change.
            if (InternalNav.Template.FindName("PART_NavigationViewContentPresenter", InternalNav)
                is NavigationViewContentPresenter ncp)
            {
                ncp.IsDynamicScrollViewerEnabled = false;
            }
        }

        /// <summary>
        /// 尚未有內頁時，設定 <see cref="_initialInternalNavigationRequested"/> 並呼叫 <see cref="TryNavigateToInitialSection"/>；
        /// 初始頁為 Visibility 時先等待其資料就緒。
        /// </summary>
        public async System.Threading.Tasks.Task NavigateToInitialSectionAfterLoadAsync()
        {
            // A page may already exist, for example if the user navigated before this call.
            if (_currentInternalPage is not null)
                return;
            // For VisibilityPage the wait happens before the request is recorded, so the
            // Navigating handler will not cancel the first navigation.
            if (_initialInternalPageType == typeof(VisibilityPage))
                await EnsureVisibilityNavigationDataReadyAsync().ConfigureAwait(true);
            // Checked again because a navigation can complete while the await above is pending.
            if (_currentInternalPage is not null)
                return;

            _initialInternalNavigationRequested = true;
            TryNavigateToInitialSection();
        }

        private void TryNavigateToInitialSection()
        {
            // Needs the request, a loaded page and no inner page yet. OnLoaded and
            // NavigateToInitialSectionAfterLoadAsync both call this, and whichever runs second
            // navigates. If the request comes before Loaded, IsLoaded is false here; the call in
            // OnLoaded then performs the navigation.
            if (!_initialInternalNavigationRequested || !IsLoaded || _currentInternalPage is not null)
                return;
            if (_initialInternalPageType is not { } pt)
                return;

            _initialInternalNavigationRequested = false;
            InternalNav.Navigate(pt, null);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors the subscriptions in OnLoaded; complexity scoring is also cancelled here.
            InternalNav.Navigating -= OnInternalNavNavigating;
            InternalNav.Navigated -= OnInternalNavNavigated;
            ViewModel.PropertyChanged -= OnVmPropertyChanged;
            _floorPlansViewModel.PropertyChanged -= OnFloorPlansVmPropertyChanged;
            _visibilityViewModel.SwitchToMaterialsRequested -= ViewModel.SwitchToMaterials;
            _visibilityViewModel.CancelComplexityScoring();
        }

        // ---------------------------------------------------------------
        // InternalNav wiring
        // ---------------------------------------------------------------

        private void OnInternalNavNavigating(NavigationView sender, NavigatingCancelEventArgs e)
        {
            // The replay flag bypasses this check; without it a replayed navigation could be
            // cancelled again if loading restarted.
            if (!_isReplayingVisibilityNavigation
                && e.Page is VisibilityPage
                && VisibilityNavigationNeedsPreparation)
            {
                // Cancels the navigation and marks it pending. Repeated clicks during loading only
                // refresh the pending flag and start no second preparation task.
                e.Cancel = true;
                _isVisibilityNavigationPending = true;
                if (!_isPreparingVisibilityNavigation)
                {
                    _isPreparingVisibilityNavigation = true;
                    PrepareAndReplayVisibilityNavigationAsync().FireAndForget(null, "PrepareAndReplayVisibilityNavigationAsync");
                }
                return;
            }

            // A navigation elsewhere while Visibility is still preparing clears the pending flag,
            // so the later replay is skipped and the user's newer choice stands.
            if (!_isReplayingVisibilityNavigation)
                _isVisibilityNavigationPending = false;

            // The outgoing page is prepared only when the page type actually changes, not when the
            // same type is navigated to again.
            if (_currentInternalPage is { } outgoing && outgoing.GetType() != e.Page?.GetType())
                NavigationAwayPreparation.PrepareOutgoingPage(outgoing);

            // Pending bounds from LevelsAndRoomsPage are flushed only when leaving that page for a
            // different type.
            if (_currentInternalPage is LevelsAndRoomsPage && e.Page is not LevelsAndRoomsPage)
                ViewModel.FlushPendingBoundsApplyOnNavigateAway();
        }

        private bool VisibilityNavigationNeedsPreparation =>
            _visibilityViewModel.ShowCategoryLoadingState ||
            _visibilityViewModel.IsComplexityCalculating;

        /// <summary>
        /// Waits until the Visibility data is ready, then replays the cancelled navigation to VisibilityPage.
        /// </summary>
        private async System.Threading.Tasks.Task PrepareAndReplayVisibilityNavigationAsync()
        {
            try
            {
                // After the wait, the replay happens only if no other navigation cleared the
                // pending flag and the page is still loaded.
                await EnsureVisibilityNavigationDataReadyAsync().ConfigureAwait(true);
                if (_isVisibilityNavigationPending && IsLoaded)
                {
                    _isVisibilityNavigationPending = false;
                    _isReplayingVisibilityNavigation = true;
                    try
                    {
                        InternalNav.Navigate(typeof(VisibilityPage), null);
                    }
                    finally
                    {
                        _isReplayingVisibilityNavigation = false;
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception during the wait does not block every later
                // preparation.
                _isPreparingVisibilityNavigation = false;
            }
        }

        private async System.Threading.Tasks.Task EnsureVisibilityNavigationDataReadyAsync()
        {
            // Starts category loading only when the view model shows its loading state but is not
            // already loading, so an in-progress load is not started twice.
            if (!_visibilityViewModel.IsLoading && _visibilityViewModel.ShowCategoryLoadingState)
            {
                await _visibilityViewModel.LoadCategoriesAsync().ConfigureAwait(true);
            }

            if (!VisibilityNavigationNeedsPreparation)
                return;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the PropertyChanged raise that completes the task.
            var completion = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            PropertyChangedEventHandler? handler = null;
            handler = (_, e) =>
            {
                // Only the two properties behind VisibilityNavigationNeedsPreparation matter;
                // completion waits until both report idle, and the handler then unsubscribes
                // itself.
                if (e.PropertyName is not (nameof(VisibilityViewModel.ShowCategoryLoadingState) or
                    nameof(VisibilityViewModel.IsComplexityCalculating)))
                    return;
                if (VisibilityNavigationNeedsPreparation)
                    return;
                _visibilityViewModel.PropertyChanged -= handler;
                completion.TrySetResult(true);
            };
            _visibilityViewModel.PropertyChanged += handler;
            // Re-checked after subscribing to cover a change between the early check and the
            // subscription; TrySetResult tolerates the handler having completed the task already.
            if (!VisibilityNavigationNeedsPreparation)
            {
                _visibilityViewModel.PropertyChanged -= handler;
                completion.TrySetResult(true);
            }

            await completion.Task.ConfigureAwait(true);
        }

        public void PrepareForNavigationAway()
        {
            // Prepares the current inner page (possibly null) before collapsing this page's own
            // content.
            NavigationAwayPreparation.PrepareOutgoingPage(_currentInternalPage);
            NavigationAwayPreparation.CollapsePageContent(this);
        }

        private void OnFloorPlansVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Queued at Loaded priority, below DataBind and Render, so the accent is recomputed
            // after pending binding and render work.
            if (e.PropertyName == nameof(FloorPlansViewModel.IsBusy))
                Dispatcher.InvokeAsync(UpdateProjectTabLoadingAccent, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Type of the shown internal page; falls back to <see cref="_initialInternalPageType"/>
        /// until <see cref="_currentInternalPage"/> has been set.
        /// </summary>
        private Type? ShownInternalPageType => _currentInternalPage?.GetType() ?? _initialInternalPageType;

        /// <summary>
        /// Updates the current and loading accent of every rail item.
        /// </summary>
        private void UpdateProjectTabLoadingAccent()
        {
            var showing = ShownInternalPageType;

            // Entries that are not NavigationViewItem are skipped. Before the first navigation,
            // the fallback to the initial page type still marks the intended tab as current.
            foreach (var item in InternalNav.MenuItems)
            {
                if (item is not NavigationViewItem nav)
                    continue;

                var current = nav.TargetPageType == showing;
                UiAnimationHelper.UpdateNavItemLoading(nav, current, IsProjectNavItemLoading(nav));
            }
        }

        private bool IsProjectNavItemLoading(NavigationViewItem navItem)
        {
            // Each page type maps to its own busy flags; LevelsAndRoomsPage is loading if any of
            // its three flags is true. Unknown types return false.
            var t = navItem.TargetPageType;
            if (t == typeof(LevelsAndRoomsPage))
                return ViewModel.IsLevelsRoomsRevitLoading || ViewModel.IsBoundsUpdateLoading || ViewModel.IsLoading;
            if (t == typeof(VisibilityPage))
                return _visibilityViewModel.IsBusy;
            if (t == typeof(MaterialPage))
                return _materialViewModel.IsBusy;
            if (t == typeof(LightingFixturesPage))
                return ViewModel.IsLoadingFixtures;
            if (t == typeof(AnalysisResultsPage))
                return ViewModel.IsCalculationResultsLoading;
            if (t == typeof(FloorPlansPage))
                return _floorPlansViewModel.IsBusy;

            return false;
        }

        private void OnViewsFooterButtonClick(object sender, RoutedEventArgs e)
            => UiAnimationHelper.TogglePopup(ViewsPopup);

        private void OnViewsListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
            => UiAnimationHelper.ClosePopupOnSelection(ViewsPopup, e);

        private void OnDisplayNavClick(object sender, RoutedEventArgs e)
        {
            UiAnimationHelper.TogglePopup(DisplayPopup);
        }

        private void OnFixtureFilterClick(object sender, RoutedEventArgs e)
        {
            // Use the actual clicked button as PlacementTarget so popup appears right-aligned
            // with the clicked element regardless of window position.
            if (sender is UIElement button) FixtureFilterPopup.PlacementTarget = button;
            UiAnimationHelper.TogglePopup(FixtureFilterPopup);
        }

        private void OnCreateViewClick(object sender, RoutedEventArgs e)
        {
            // In floor-plans mode the create command goes to FloorPlansViewModel; otherwise it
            // goes to the views view model.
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

        private void OnAnalysisListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set ViewModel property directly
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ListBoxItem item)
            {
                ViewModel.AnalysisDisplayMode = item.Tag as string ?? "Points";
                AnalysisPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// CustomPopupPlacementCallback that places the popup's right edge 12px inside the
        /// PlacementTarget's right edge and lifts the popup above the target, leaving a
        /// 16px gap between the popup's bottom and the target's top. Used by the Display popup.
        /// </summary>
        private static CustomPopupPlacement[] RightAlignedAbove(Size popupSize, Size targetSize, Point offset)
        {
            // Example with a 200x100 popup, a 40x30 target and zero offset: x = 40 - 200 - 12 =
            // -172, so the right edge lands at 28, 12 inside. y = -100 - 4 - 12 = -116, so the
            // bottom sits at -16, a 16px gap.
            const double overlap = 12d;
            const double gap = 4d;
            var x = targetSize.Width - popupSize.Width - overlap + offset.X;
            var y = -popupSize.Height - gap - overlap + offset.Y;
            return new[]
            {
                new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)
            };
        }

        /// <summary>
        /// Counterpart of RightAlignedAbove for popups that drop down from their target:
        /// the popup's right edge sits 12px past the target's right edge and its top
        /// overlaps the target's bottom by 8px.
        /// </summary>
        private static CustomPopupPlacement[] RightAlignedBelow(Size popupSize, Size targetSize, Point offset)
        {
            // Same 200x100 popup and 40x30 target: x = 40 - 200 + 12 = -148, so the right edge
            // sits at 52, 12 past. y = 30 + 4 - 12 = 22, 8 above the target's bottom of 30.
            const double overlap = 12d;
            const double gap = 4d;
            var x = targetSize.Width - popupSize.Width + overlap + offset.X;
            var y = targetSize.Height + gap - overlap + offset.Y;
            return new[]
            {
                new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)
            };
        }

        /// <summary>
        /// Returns the desired section if it is visible (cheap path); otherwise
        /// returns the first visible section per <see cref="TabOrder"/>. Returns
        /// <c>null</c> only if no section is visible.
        ///
        /// Visibility goes through <see cref="ProjectViewModel.IsSectionAvailable"/>.
        /// </summary>
        private ProjectSection? GetVisibleSectionOrFirst(ProjectSection requestedSection)
        {
            // Example: a request for Materials while Materials and LevelsRooms are unavailable but
            // Visibility is available returns Visibility.
            return ViewModel.IsSectionAvailable(requestedSection)
                ? requestedSection
                : GetFirstVisibleSection();
        }

        /// <summary>
        /// First <see cref="ProjectSection"/> in <see cref="TabOrder"/> that passes
        /// <see cref="ProjectViewModel.IsSectionAvailable"/>, or <c>null</c> when none
        /// are visible.
        /// </summary>
        private ProjectSection? GetFirstVisibleSection()
        {
            foreach (var section in TabOrder)
            {
                if (ViewModel.IsSectionAvailable(section))
                    return section;
            }
            return null;
        }

        /// <summary>
        /// Rebinds the shared header toolbar (and its filter flyout) to whatever the
        /// current section needs. The toolbar lives at Page level so it stays put across
        /// InternalNav section swaps; only its DataContext / flyout change.
        /// </summary>
        private void UpdateHeaderToolbar()
        {
            var section = ViewModel.CurrentSection;
            // Materials and Visibility filter through their own view models; every other section
            // uses ProjectViewModel.
            var vm = section switch
            {
                ProjectSection.Materials => (IFilterViewModel)_materialViewModel,
                ProjectSection.Visibility => (IFilterViewModel)_visibilityViewModel,
                _ => (IFilterViewModel)ViewModel,
            };
            // Visibility and FloorPlans get no flyout, so the toolbar's FilterFlyout becomes null
            // for them.
            var flyoutKey = section switch
            {
                ProjectSection.LevelsRooms => (string?)"LRFilterFlyout",
                ProjectSection.CalculationResults => (string?)"AnalysisFilterFlyout",
                ProjectSection.LuminaireSchedule => (string?)"LightsFilterFlyout",
                ProjectSection.Materials => (string?)"MaterialsFilterFlyout",
                _ => null,
            };

            HeaderFilterToolbar.DataContext = vm;
            HeaderFilterToolbar.ShowPresetToggle = section == ProjectSection.Visibility;
            // FindResource throws if a listed key is missing from the resources, so each key above
            // must exist.
            HeaderFilterToolbar.FilterFlyout = flyoutKey is null
                ? null
                : (System.Windows.Controls.ContextMenu)FindResource(flyoutKey);

            // Section-specific popups are closed when their section is left, so they do not stay
            // open over another section.
            if (section != ProjectSection.LuminaireSchedule)
                FixtureFilterPopup.IsOpen = false;
            if (section != ProjectSection.CalculationResults)
                AnalysisFilterPopup.IsOpen = false;
        }
    }
}
