/*
 * Exposes the view model's user actions as lazily created relay commands and reacts to the
 * generated property-change hooks for search text, view selection, selection filter and change
 * tracking. The change-detection helpers compare the current mode or visibility of category and
 * type items against dictionaries of initial or guided snapshots. They report a change only when
 * the item has an entry in every dictionary they read. FinishExternalFilterApply forces the
 * lighting-recommendation filter mode, then reapplies guided modes, refreshes the filter, updates
 * the label and notifies the details. Many paired getters and setters read and write the single
 * _suppressToggle flag, so setting it through any one of them changes what all the others return.
 */
namespace UI.VisualLighting.Features.Project.ViewModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Autodesk.Revit.DB;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using global::UI.VisualLighting.Services.Interfaces;
    using Autodesk.Revit.DB.Visual;
    using global::UI.VisualLighting.Common.Items;
    using global::UI.VisualLighting.Features.Project.Application;
    using global::UI.VisualLighting.Helpers;
    using global::UI.VisualLighting.Services;
    using global::UI.VisualLighting.Features.Export.Interfaces;
    using ServiceModel = global::UI.VisualLighting.Services.Models;
    using ServiceInterfaces = global::UI.VisualLighting.Services.Interfaces;
    using UI = global::UI;
    public sealed partial class VisibilityViewModel : ObservableObject, INotifyPropertyChanged, UI.VisualLighting.Common.Filtering.IFilterViewModel, ServiceInterfaces.IUiDocumentStateReset, IExportVisibilityContext
    {
        /// <summary>
        /// Categories recommended to stay visible.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> RecommendedOnCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_Cornices,
            BuiltInCategory.OST_Site,
            BuiltInCategory.OST_Topography
        };

        /// <summary>
        /// Categories recommended to be turned off.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> RecommendedOffCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Entourage,
            BuiltInCategory.OST_Planting,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_Sprinklers,
            (BuiltInCategory)(-2009609),
            BuiltInCategory.OST_TelephoneDevices
        };

        /// <summary>
        /// The generated IsSelectionFilterActive is set false when the search text is cleared and
        /// by RestoreSearchPlaceholderAfterGesture; each change raises HasActiveFilter through
        /// OnIsSelectionFilterActiveChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isSelectionFilterActive;

        /// <summary>
        /// Each change of the generated HasVisibilityChanges also raises HasActiveFilter, so
        /// bindings that depend on the active-filter state update with it.
        /// </summary>
        [ObservableProperty]
        private bool _hasVisibilityChanges;

        [ObservableProperty]
        private bool _hasVisualDesignerDocument;

        [ObservableProperty]
        private string _filterLabel;

        [ObservableProperty]
        private string _isolateMenuLabel;

        [ObservableProperty]
        private string _resetIsolationMenuLabel;

        [ObservableProperty]
        private bool _isIsolationMenuVisible;

        [ObservableProperty]
        private string _viewMaterialsMenuLabel;

        /// <summary>
        /// Backing fields for the commands below; each stays null until its public property is
        /// first read.
        /// </summary>
        private AsyncRelayCommand<RevitCategoryDisplayItem> cycleCategoryModeCommand;
        private AsyncRelayCommand saveUserCustomOverridesCommand;
        private RelayCommand saveGuidedRecommendationsAsDefaultCommand;
        private AsyncRelayCommand viewMaterialsCommand;
        private AsyncRelayCommand toggleSelectedCategoryIsolationCommand;
        private AsyncRelayCommand<object> toggleItemIsolationCommand;
        private AsyncRelayCommand resetToInitialVisibilityCommand;
        private AsyncRelayCommand toggleSelectionFilterCommand;

        public IAsyncRelayCommand<RevitCategoryDisplayItem> CycleCategoryModeCommand
        {
            // The null-coalescing assignment builds the command on first access and returns the
            // same instance afterwards, so every binding shares one command and its running state.
            get { return this.cycleCategoryModeCommand ?? (this.cycleCategoryModeCommand = new AsyncRelayCommand<RevitCategoryDisplayItem>(this.CycleCategoryModeAsync)); }
        }

        public IAsyncRelayCommand SaveUserCustomOverridesCommand
        {
            get { return this.saveUserCustomOverridesCommand ?? (this.saveUserCustomOverridesCommand = new AsyncRelayCommand(this.SaveUserCustomOverridesAsync)); }
        }

        public IRelayCommand SaveGuidedRecommendationsAsDefaultCommand
        {
            get { return this.saveGuidedRecommendationsAsDefaultCommand ?? (this.saveGuidedRecommendationsAsDefaultCommand = new RelayCommand(this.SaveGuidedRecommendationsAsDefault)); }
        }

        public IAsyncRelayCommand ViewMaterialsCommand
        {
            get { return this.viewMaterialsCommand ?? (this.viewMaterialsCommand = new AsyncRelayCommand(this.ViewMaterialsAsync)); }
        }

        public IAsyncRelayCommand ToggleSelectedCategoryIsolationCommand
        {
            get { return this.toggleSelectedCategoryIsolationCommand ?? (this.toggleSelectedCategoryIsolationCommand = new AsyncRelayCommand(this.ToggleSelectedCategoryIsolationAsync)); }
        }

        public IAsyncRelayCommand<object> ToggleItemIsolationCommand
        {
            get { return this.toggleItemIsolationCommand ?? (this.toggleItemIsolationCommand = new AsyncRelayCommand<object>(this.ToggleItemIsolationAsync)); }
        }

        public IAsyncRelayCommand ResetToInitialVisibilityCommand
        {
            get { return this.resetToInitialVisibilityCommand ?? (this.resetToInitialVisibilityCommand = new AsyncRelayCommand(this.ResetToInitialVisibilityAsync)); }
        }

        public IAsyncRelayCommand ToggleSelectionFilterCommand
        {
            get { return this.toggleSelectionFilterCommand ?? (this.toggleSelectionFilterCommand = new AsyncRelayCommand(this.ToggleSelectionFilterAsync)); }
        }

        /// <summary>
        /// Clearing the search text while the selection filter is on replaces the selected category
        /// and type-id sets with new empty sets, turns the filter off and starts the Revit
        /// deselection without awaiting it. HasActiveFilter is raised and a filter refresh is
        /// queued on every change, whether or not the filter was on.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            if (this.IsSelectionFilterActive && string.IsNullOrEmpty(value))
            {
                this._selectedCategories = new HashSet<BuiltInCategory>();
                this._selectedTypeIds = new HashSet<long>();
                this.IsSelectionFilterActive = false;
                // Not awaited, so the property setter returns at once; the logger and the method
                // name are handed to FireAndForget.
                this.DeselectAllInRevitAsync().FireAndForget(this._logger, "DeselectAllInRevitAsync");
            }

            this.OnPropertyChanged("HasActiveFilter");
            this.QueueSearchFilterRefreshAsync().FireAndForget(this._logger, "QueueSearchFilterRefreshAsync");
        }

        partial void OnSelectedViewChanged(ViewItem value)
        {
            // A null selection starts no view switch, so clearing the selected view leaves the
            // current Revit view as it is.
            if (value == null)
            {
                return;
            }

            // Started without awaiting, so the setter returns before the switch finishes.
            this.SwitchToViewAsync(value).FireAndForget(this._logger, "SwitchToViewAsync");
        }

        partial void OnIsSelectionFilterActiveChanged(bool value)
        {
            this.OnPropertyChanged("HasActiveFilter");
        }

        partial void OnHasVisibilityChangesChanged(bool value)
        {
            this.OnPropertyChanged("HasActiveFilter");
        }

        /// <summary>
        /// True only when the category has both a visual override and an initial guided mode and
        /// the two differ; a missing entry in either dictionary gives false. Example: override Off
        /// with a guided snapshot of On gives true.
        /// </summary>
        private bool HasVisualOverrideGuidedChange(RevitCategoryDisplayItem c)
        {
            VisibilityMode a;
            VisibilityMode b;
            return this._visualOverrides.TryGetValue(c.CategoryId, out a) && this._initialGuidedCurrentModes.TryGetValue(c.CategoryId, out b) && a != b;
        }

        /// <summary>
        /// Same test as above, but against the initial category mode instead of the guided
        /// snapshot; a category with no override counts as unchanged.
        /// </summary>
        private bool HasVisualOverrideModeChange(RevitCategoryDisplayItem c)
        {
            VisibilityMode a;
            VisibilityMode b;
            return this._initialCategoryModes.TryGetValue(c.CategoryId, out a) && this._visualOverrides.TryGetValue(c.CategoryId, out b) && b != a;
        }

        /// <summary>
        /// Packs the guided recommendation, the expected current mode and the resolved
        /// recommendation, in that order, for VisibilityPresetMatcher.
        /// </summary>
        private VisibilityPresetMatcher.CategoryModes CategoryModesById(RevitCategoryDisplayItem category)
        {
            return new VisibilityPresetMatcher.CategoryModes(category.GuidedRecommendationMode, this.ExpectedCurrentMode(category), this.ResolveRecommendationMode(category));
        }

        /// <summary>
        /// Returns exactly what ResolveRecommendationMode gives, so this method and
        /// RecommendationModeFor always agree.
        /// </summary>
        private VisibilityMode ExpectedOriginalVisibilityModeFor(RevitCategoryDisplayItem category)
        {
            return this.ResolveRecommendationMode(category);
        }

        private VisibilityMode RecommendationModeFor(RevitCategoryDisplayItem category)
        {
            return this.ResolveRecommendationMode(category);
        }

        /// <summary>
        /// Reads the shared _suppressToggle flag, which the other paired accessors in this class
        /// also read and write.
        /// </summary>
        private bool ShouldSkipLiveToggle()
        {
            return this._suppressToggle;
        }

        private void SetSuppressToggle(bool v)
        {
            this._suppressToggle = v;
        }

        /// <summary>
        /// Forces the lighting-recommendation filter after an external filter has been applied.
        /// </summary>
        private void FinishExternalFilterApply()
        {
            // The mode-related property notifications are raised only when the mode actually
            // changes; the four refresh steps below run every time.
            if (this._filterMode != CategoryFilterMode.LightingRecommendation)
            {
                this._filterMode = CategoryFilterMode.LightingRecommendation;
                this.OnPropertyChanged("FilterMode");
                this.OnPropertyChanged("IsAllFilter");
                this.OnPropertyChanged("IsViewFilter");
                this.OnPropertyChanged("IsLightingRecommendationFilter");
                this.OnPropertyChanged("IsVisualFilter");
                this.OnPropertyChanged("IsVisualBadgeMode");
                this.OnPropertyChanged("HasActiveFilter");
            }

            // Guided modes are applied before RefreshFilter so that the filter works on the
            // updated modes, and the label and details are updated after it.
            this.ApplyCurrentGuidedRecommendationModesToUI();
            this.RefreshFilter();
            this.UpdateFilterLabel();
            this.NotifySelectedCategoryDetailsChanged();
        }

        /// <summary>
        /// The assignment expression returns the value it assigned, so this method always returns
        /// false and MarkComplexityCalculating always returns true.
        /// </summary>
        private bool EndComplexityCalculating()
        {
            return this.IsComplexityCalculating = false;
        }

        private bool MarkComplexityCalculating()
        {
            return this.IsComplexityCalculating = true;
        }

        /// <summary>
        /// Uses the same _suppressToggle flag as the toggle, gesture and guided-refresh accessors,
        /// so suppressing complexity refresh also suppresses all of those.
        /// </summary>
        private bool ShouldSuppressComplexityRefresh()
        {
            return this._suppressToggle;
        }

        private void SetSuppressComplexityRefresh(bool v)
        {
            this._suppressToggle = v;
        }

        /// <summary>
        /// A category missing from the initial-visibility snapshot counts as unchanged. Example:
        /// snapshot true and IsVisible now false gives true.
        /// </summary>
        private bool HasCategoryVisibilityChanges(RevitCategoryDisplayItem c)
        {
            bool a;
            return this._initialCategoryVisibility.TryGetValue(c.CategoryId, out a) && c.IsVisible != a;
        }

        /// <summary>
        /// Compares the live Mode with the initial mode snapshot; a category with no snapshot entry
        /// is reported as unchanged.
        /// </summary>
        private bool HasCategoryModeChanges(RevitCategoryDisplayItem c)
        {
            VisibilityMode a;
            return this._initialCategoryModes.TryGetValue(c.CategoryId, out a) && c.Mode != a;
        }

        /// <summary>
        /// The same test for family types, keyed by FamilyTypeId in _initialTypeVisibility.
        /// </summary>
        private bool HasTypeVisibilityChanges(RevitFamilyTypeDisplayItem t)
        {
            bool a;
            return this._initialTypeVisibility.TryGetValue(t.FamilyTypeId, out a) && t.IsVisible != a;
        }

        /// <summary>
        /// Assigns the prompt and returns the assigned string.
        /// </summary>
        private string ShowSelectionPlaceholderUi()
        {
            return this.SearchPlaceholder = "Select an element in Revit project";
        }

        private void SetRevitWindowHandle(IntPtr handle)
        {
            this._revitWindowHandle = handle;
        }

        /// <summary>
        /// Restores the default search prompt and clears the selection filter, and that change
        /// raises HasActiveFilter through its hook.
        /// </summary>
        private void RestoreSearchPlaceholderAfterGesture()
        {
            this.SearchPlaceholder = "Search category";
            this.IsSelectionFilterActive = false;
        }

        /// <summary>
        /// Reads the shared _suppressToggle flag, so suppressing live toggles also makes selection
        /// gestures ignored.
        /// </summary>
        private bool ShouldIgnoreSelectionGesture()
        {
            return this._suppressToggle;
        }

        private void SetIgnoreGesture(bool v)
        {
            this._suppressToggle = v;
        }

        /// <summary>
        /// Also returns _suppressToggle, so while the flag is set, override commits are ignored as
        /// well.
        /// </summary>
        private bool ShouldIgnoreOverrideCommit()
        {
            return this._suppressToggle;
        }

        private void SetIgnoreGestureOverride(bool v)
        {
            this._suppressToggle = v;
        }

        /// <summary>
        /// Returns the shared _suppressToggle flag; ShouldDeferGuidedRefresh below returns the same
        /// value.
        /// </summary>
        private bool ShouldSuppressGuidedRefresh()
        {
            return this._suppressToggle;
        }

        private void SetSuppressGuidedRefresh(bool v)
        {
            this._suppressToggle = v;
        }

        private bool ShouldDeferGuidedRefresh()
        {
            return this._suppressToggle;
        }

        /// <summary>
        /// Writes _suppressToggle, which the other paired setters also write, so the last one
        /// called decides the value every getter returns.
        /// </summary>
        private void SetDeferGuidedRefresh(bool v)
        {
            this._suppressToggle = v;
        }
    }
}
