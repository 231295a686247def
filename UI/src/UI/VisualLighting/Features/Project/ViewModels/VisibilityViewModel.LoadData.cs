using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using System.Text;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using VisualRevitAddin.Core.Settings;
using View = Autodesk.Revit.DB.View;
using WpfApp = System.Windows.Application;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// The primary viewmodel for evaluating active Revit document logic.
    /// Explicitly initializes and binds UI structural elements into interactive ViewModels mapping to Revit targets.
    /// </summary>
    public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IExportVisibilityContext
    {
        // Dependencies
        private readonly IVisibilityRevitService _revitService;
        private readonly ILogger<VisibilityViewModel> _logger;

        /// <summary>
        /// Asynchronously refreshes the categorized tree grouping live from the Revit UI document.
        /// Triggered on boot mapping or when the active document, active view, or active workset changes.
        /// Hydrates the property bindings rendered on the left pane TreeView.
        /// </summary>
        /// <param name="doc">The active Revit Document executing the UI state boot.</param>
        public async Task LoadDataAsync(Autodesk.Revit.DB.Document doc)
        {
            // A null document is ignored silently. No loading events are raised and the busy state
            // is not entered.
            if (doc == null) return;

            try
            {
                LoadingStarted?.Invoke();
                BeginLoading();
                // The trace handle is created before any await so every later step, including
                // failures, is logged under the same load.
                _loadTrace = UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.BeginLoad(_logger);

                try
                {
                    UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                        _logger,
                        _loadTrace,
                        "UI thread ready",
                        "via={Via}",
                        IsDispatcherAlreadyUiThread ? "direct" : "marshal");

                    // ConfigureAwait(false) means the code after this may not be on the UI thread,
                    // which is why all view-model mutation below is marshalled through the
                    // dispatcher.
                    var context = await _revitService.GetLoadContextAsync(doc).ConfigureAwait(false);

                    UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                        _logger,
                        _loadTrace,
                        "Revit data fetched",
                        "docTitle={Title} categories={Categories} treeItems={TreeItems} filterRows={FilterRows} filterMissingCount={FilterMissing}",
                        doc.Title ?? "<null>",
                        context.Categories.Count,
                        context.TreeData.Count,
                        context.Filter?.Categories.Count ?? 0,
                        context.Filter?.MissingViewCategoryIds.Count ?? 0);

                    // Ensure UI Thread updates VM properties. With AbstractUIThreadDispatcher overrides, CommunityToolkit InvokeAsync runs inline when a UI timer / boot marker is already on the Revit UI thread (Windows/WPF dispatchers still use their own queues).
                    await UIThread.GetDispatcher().InvokeAsync(() =>
                    {
                        var applyStep = UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.BeginStep(
                            _logger,
                            _loadTrace,
                            "ApplyLoadContext on UI thread");

                        try
                        {
                            ApplyLoadContext(context);
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepOk(
                                _logger,
                                applyStep,
                                "VM updated",
                                "allCategoriesLen={AllLen} treeDataLen={TreeLen}",
                                _allCategories.Count,
                                _treeData.Count);

                            // The saved view visibility is read before RestoreFromCache runs, so
                            // it reflects the state stored on disk rather than anything the cache
                            // restore changes.
                            var viewRestore = RestoringFromCache
                                ? _revitService.GetSavedViewVisibility()
                                : null;

                            if (RestoringFromCache)
                            {
                                var cacheRestoreStep = UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.BeginStep(
                                    _logger,
                                    _loadTrace,
                                    "RestoreFromCache");
                                RestoreFromCache();
                                UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepOk(
                                    _logger,
                                    cacheRestoreStep,
                                    "Cache applied");
                            }
                            else
                            {
                                _logger.LogDebug("[LOAD] RestoringFromCache=false — skipping disk state restore (refresh / idle boot path)");
                                UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                                    _logger,
                                    _loadTrace,
                                    "RestoreFromCache skipped",
                                    "refreshing=true");
                            }

                            // Snapshot modes (or, without a snapshot, the saved view visibility read
                            // above) are applied only on a cache restore, after the cache's modes. On
                            // a refresh that does not restore from the cache the snapshot is kept but
                            // not applied.
                            if (RestoringFromCache && HasSavedState)
                            {
                                var restoreStep = UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.BeginStep(
                                    _logger,
                                    _loadTrace,
                                    "ViewVisibilityPresetMapper.Restore");

                                // Use the pre-captured snap from OnBootRefreshRequested for the
                                // "remember original state" section (avoids stale-data overwrite
                                // on the second post-setting refresh pass). RestoreView is always
                                // resolved fresh since it's part of a one-shot apply cycle.
                                var snapshotForRestore = _bootDeferredSnapshot;
                                // The deferred snapshot is consumed once and cleared, so a second
                                // refresh pass cannot reapply stale data over newer state.
                                _bootDeferredSnapshot = null;

                                var restoredModes = ViewVisibilityPresetMapper.Restore(
                                    _allCategories,
                                    _treeData,
                                    txt => FindImageForCategoryText(txt),
                                    () => _selectedCategories,
                                    () => _selectedTypeIds,
                                    () => _typeIdsInView,
                                    snapshotForRestore,
                                    viewRestore);

                                if (restoredModes != null)
                                    UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepOk(
                                        _logger,
                                        restoreStep,
                                        "Snapshot/view applied",
                                        "categoryRowsChanged={Count} refreshing={Refreshing} willSec={WillSecret}",
                                        restoredModes.Count,
                                        Refreshing,
                                        WillSecret);
                                else
                                    UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                                        _logger,
                                        _loadTrace,
                                        "Restore skipped",
                                        "reason=nothingToRestore");
                            }
                            else if (Refreshing && HasSavedState)
                            {
                                // Refresh: snapshot stays; do NOT apply modes from it.
                                // Respect what the user last saw in Revit for the new active view.
                                _logger.LogDebug("[LOAD] Refresh pass — mode-restore skipped; snapshot retained ({Count} entries)", _stateSnapshot.Count);
                                UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                                    _logger,
                                    _loadTrace,
                                    "RestoreFromSavedState skipped",
                                    "reason=refresh snapshotCount={Count}",
                                    _stateSnapshot.Count);
                            }
                            else
                            {
                                _logger.LogDebug("[LOAD] No saved state — all categories remain as loaded");
                                UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(
                                    _logger,
                                    _loadTrace,
                                    "Restore skipped",
                                    "reason=noSavedState");
                            }

                            // These three run after every restore branch because each branch may
                            // have changed modes. The filter is applied first so the counts and
                            // change flag reflect the filtered tree.
                            RefreshFilter();
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(_logger, _loadTrace, "RefreshFilter completed");
                            RefreshTreeCountInPlace();
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(_logger, _loadTrace, "RefreshTreeCountInPlace completed");
                            UpdateHasVisibilityChanges();
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Step(_logger, _loadTrace, "UpdateHasVisibilityChanges completed");

                            // Re-apply the user-chosen filter mode after a refresh.
                            // ApplyLoadContext always snaps to MirrorZero (NewViewAction=0) which
                            // would silently revert a user who had switched modes to e.g. Visual.
                            if (_bootDeferredFilterMode.HasValue)
                            {
                                // The backing field is set directly and every dependent flag is
                                // raised by hand, so a change to the set of filter properties must
                                // be copied to each of these blocks.
                                _filterMode = _bootDeferredFilterMode.Value;
                                _bootDeferredFilterMode = null;
                                OnPropertyChanged(nameof(FilterMode));
                                OnPropertyChanged(nameof(IsAllFilter));
                                OnPropertyChanged(nameof(IsViewFilter));
                                OnPropertyChanged(nameof(IsLightingRecommendationFilter));
                                OnPropertyChanged(nameof(IsVisualFilter));
                                OnPropertyChanged(nameof(IsVisualBadgeMode));
                                OnPropertyChanged(nameof(HasActiveFilter));
                                RefreshFilter();
                                _logger.LogDebug("[LOAD] FilterMode restored to {Mode} after refresh", _filterMode);
                            }

                            CategorySaved?.Invoke();
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepOk(
                                _logger, _loadTrace, "Boot or refresh pass complete (ready for UI bind / further marshal)");
                        }
                        catch (Exception ex)
                        {
                            UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepFail(
                                _logger,
                                applyStep,
                                ex,
                                _logger,
                                "ApplyLoadContext / restore / refresh failed on UI thread");
                            // The exception is rethrown so the outer catch reports it and the
                            // events below never fire for a half-applied load.
                            throw;
                        }
                    });

                    // Notify only after the inline UI-thread block finishes. If we emit before InvokeAsync and it still
                    // awaits (e.g. non-Revit dispatcher context), DataLoaded could fire ahead of ApplyLoadContext — the
                    // custom UIThread dispatcher runs its delegate inline when already on UI thread (invoke-async path).
                    _revitService.TryApplyPendingPresetFromLoad(doc);
                    ViewChanged?.Invoke();
                    DataLoaded?.Invoke();
                    UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.StepOk(_logger, _loadTrace, "DataLoaded + ViewChanged invoked");
                }
                finally
                {
                    // EndLoading runs whether the load succeeds or fails, so the busy state is
                    // always cleared. The error is then handled by the outer catch.
                    EndLoading();
                }
            }
            catch (Exception ex)
            {
                UI.VisualLighting.Helpers.CategoryTreeBootstrapLogger.Failed(
                    _logger,
                    _loadTrace,
                    ex,
                    _logger,
                    "LoadDataAsync outer failure");
                _logger.LogError(ex, "Failed to load VisibilityPage Data");
                _errorHandler.Handle(ex, "Failed to Load Visibility Data");
            }
        }

        public void SetVisualFilter()
        {
            // Selections are cleared before switching to Visual so the refreshed filter does not
            // start from items picked under the previous mode.
            _selectedCategories.Clear();
            _selectedTypeIds.Clear();

            _filterMode = CategoryFilterMode.Visual;
            OnPropertyChanged(nameof(FilterMode));
            OnPropertyChanged(nameof(IsAllFilter));
            OnPropertyChanged(nameof(IsViewFilter));
            OnPropertyChanged(nameof(IsLightingRecommendationFilter));
            OnPropertyChanged(nameof(IsVisualFilter));
            OnPropertyChanged(nameof(IsVisualBadgeMode));
            OnPropertyChanged(nameof(HasActiveFilter));

            RefreshFilter();
        }

        /// <summary>Starts a Healing run: full clear then reload of the current view.</summary>
        [RelayCommand]
        public void HealingVisibility()
        {
            var counter = new StringBuilder();
            // The reset runs synchronously before the reload starts. The reload is not awaited, so
            // the command returns while loading continues.
            ResetVisibility(counter);
            _ = LoadDataAsync(DocumentManager.Instance.CurrentDocument);
        }

        [RelayCommand(CanExecute    = nameof(CanToggleVisibility))]
        public async Task ToggleVisibilityAsync(RevitElementBase item)
        {
            // Strategy 1: resolve the effective parent inline — no scope needed.
            var effective = ConnectedCheckboxBehavior.GetEffectiveItem(item);

            var element = effective.Element;

            // Truth table: HIDDEN → click → visible | VISIBLE → click → hidden | any other → click → hidden
            var (newMode, _, newVisible) = element.Mode switch
            {
                VisibilityMode.Hide    => (VisibilityMode.Visible, 0,          true),
                VisibilityMode.Visible => (VisibilityMode.Hide,    1606415,    false),
                _                      => (VisibilityMode.Hide,    1606415,    false),
            };

            // The UI fields are updated only after the service call returns. If it throws, the
            // item keeps its previous mode.
            await TypeVisibilityService.SetTypeModeAsync(effective, newMode);

            element.IsVisible                           = newVisible;
            element.Mode                               = newMode;
            // The change flag compares against OriginalMode, so toggling back to the starting mode
            // clears it.
            element.HasVisibilityChangesFromOriginal   = newMode != element.OriginalMode;
            UpdateHasVisibilityChanges();
            return;
        }

        #region NEW IMPLEMENTATION
        public async Task ToggleCategoryVisibility(RevitCategoryDisplayItem item, bool target)
        {
            var categoryId = item.CategoryId;

            // Optimistic: update UI immediately, do NOT wait for Revit.
            SetCategoryVisibilityInUi(item, target);

            // Proceed with persistence to Revit in the background
            BeginRevitOperation();
            try
            {
                await _revitService.SetCategoryVisibilityAsync(categoryId, target);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to toggle category {Id} visibility", categoryId);
                // On failure, revert the UI state
                await UIThread.GetDispatcher().InvokeAsync(()
                => SetCategoryVisibilityInUi(item, !target));
            }
            finally
            {
                EndRevitOperation();
            }

            // The change-flag recompute runs after the try/finally on every path, so it sees
            // either the confirmed state or the reverted one, and it is marshalled because the
            // await above may resume off the UI thread.
            await UIThread.GetDispatcher().InvokeAsync(UpdateHasVisibilityChanges);
        }

        public async Task ToggleFamilyVisibility(RevitFamilyDisplayItem family, bool target)
        {
            // Step 1: collect ALL type IDs FIRST — before any mutation.
            // RefreshTreeCountInPlace() or SetCategoryVisibilityInUi may trigger
            // re-filtering/virtual-child materialisation that can change Children identity.
            var allTypeIds = family.Children.Select(t => t.FamilyTypeId).ToList();
            var familyName  = family.Name;
            var parentCategory = family.ParentCategory;
            // The parent category needs switching on only when showing a type under a hidden
            // category. Hiding never touches the category, and a family without a parent category
            // never does.
            bool needsCategoryOn = target && parentCategory != null && !parentCategory.IsVisible;

            // Step 2: suppress the sibling-hide prompt and mutate the UI.
            using (SuppressScope.Begin(
                suppressGet: () => Preferences.Current.SuppressSiblingHidePrompt,
                suppressSet: v => Preferences.Current.SuppressSiblingHidePrompt = v))
            {
                foreach (var type in family.Children)
                    type.IsVisible = target; // sets Mode + OriginalMode — no IsDirty
                if (needsCategoryOn)
                    parentCategory!.IsVisible = true; // no IsDirty
            }

            try
            {
                // Step 3: build the mutation and push it to Revit.
                var mutation = new VisibilityTypeMutation(
                    allTypeIds,
                    target,
                    familyName,
                    needsCategoryOn ? parentCategory!.CategoryId : null,
                    (needsCategoryOn
                        ? parentCategory!.Children
                              .Where(f => f.Children.Any())
                              .SelectMany(f => f.Children)
                              .Select(t => t.FamilyTypeId)
                              .ToList()
                        : null) ?? new List<long>());

                await _revitService.SetTypeVisibilityAsync(mutation);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to batch toggle family {Name}", familyName);

                // The rollback reverses both the types and, if it was switched on, the category,
                // under the same suppression as the forward change so it raises no prompts either.
                await UIThread.GetDispatcher().InvokeAsync(() =>
                {
                    using (SuppressScope.Begin(
                        suppressGet: () => Preferences.Current.SuppressSiblingHidePrompt,
                        suppressSet: v => Preferences.Current.SuppressSiblingHidePrompt = v))
                    {
                        foreach (var type in family.Children)
                            type.IsVisible = !target;
                        if (needsCategoryOn)
                            parentCategory!.IsVisible = false;
                    }
                });
            }

            await UIThread.GetDispatcher().InvokeAsync(UpdateHasVisibilityChanges);
        }

        public async Task ToggleTypeVisibility(RevitFamilyTypeDisplayItem item, bool target)
        {
            // Step 1: capture all values BEFORE any mutation — the UI mutation
            // below may trigger re-filtering that invalidates the item's identity.
            var familyTypeId = item.FamilyTypeId;
            var parentFamily = item.ParentFamily;
            // A type with no parent family yields a null category, which makes needsCategoryOn
            // false, so the category is left alone.
            var parentCategory = parentFamily?.ParentCategory;
            bool needsCategoryOn = target && parentCategory != null && !parentCategory.IsVisible;

            // Step 2: suppress the sibling-hide prompt and mutate the UI.
            using (SuppressScope.Begin(
                suppressGet: () => Preferences.Current.SuppressSiblingHidePrompt,
                suppressSet: v => Preferences.Current.SuppressSiblingHidePrompt = v))
            {
                item.IsVisible = target; // sets Mode + OriginalMode — no IsDirty
                if (needsCategoryOn)
                    parentCategory!.IsVisible = true; // row 5 — no IsDirty
            }

            try
            {
                // Step 3: build the mutation data and push it to Revit.
                var categoryTypeIds = needsCategoryOn
                    ? parentCategory!.Children
                        .Where(f => f.Children.Any())
                        .SelectMany(f => f.Children)
                        .Select(t => t.FamilyTypeId)
                        .ToList()
                    : null;
                var mutation = new VisibilityTypeMutation(
                    [familyTypeId],
                    target,
                    item.Name,
                    needsCategoryOn ? parentCategory!.CategoryId : null,
                    categoryTypeIds ?? new List<long>());

                await _revitService.SetTypeVisibilityAsync(mutation);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to toggle family type {Id}", familyTypeId);
                await UIThread.GetDispatcher().InvokeAsync(() =>
                {
                    using (SuppressScope.Begin(
                        suppressGet: () => Preferences.Current.SuppressSiblingHidePrompt,
                        suppressSet: v => Preferences.Current.SuppressSiblingHidePrompt = v))
                    {
                        item.IsVisible = !target;
                        if (needsCategoryOn)
                            parentCategory!.IsVisible = false;
                    }
                });
            }

            await UIThread.GetDispatcher().InvokeAsync(UpdateHasVisibilityChanges);
        }
        #endregion

        [RelayCommand(CanExecute = nameof(CanAssignVisibilityPreset))]
        private void AssignVisibilityPreset(string? presetKey)
        {
            // Without an application that exposes a service provider the preset cannot be
            // resolved, so the command does nothing.
            if (WpfApp.Current is not IServiceProvider services) return;

            var visibilityPresetVm = services.GetRequiredService<VisibilityPresetViewModel>();

            visibilityPresetVm.AssignDefaultVisibility(this);

            UpdateHasVisibilityChanges();
        }

        #region Visibility Preset

        /// <summary>
        /// Aggregates all categories flagged for mass visible/hidden state updates and dispatches the pending preset to Revit.
        /// </summary>
        /// <remarks>The full asynchronous handler.
        /// <para>Use the async method wherever possible so UI thread would not get freezed up when it is called. </para>
        /// </remarks>
        public async Task ApplyPendingPresetAsync()
        {
            var hiddenBics = new HashSet<BuiltInCategory>();
            var visibleBics = new HashSet<BuiltInCategory>();

            // Each category lands in exactly one set based on its mode, so no category is both
            // hidden and shown in one push.
            foreach (var cat in _allCategories)
            {
                if (cat.Mode == VisibilityMode.Off)
                    visibleBics.Add(cat.BuiltInCategory);
                else
                    hiddenBics.Add(cat.BuiltInCategory);
            }

            await PushPresetToRevitAsync(hiddenBics, visibleBics);
            UpdateHasVisibilityChanges();
        }

        public void RestoreVisibilityToUI()
        {
            // 1. Get original visibility from DB
            var (categoriesTrue, typesTrue) = _revitService.GetInitialVisibility();

            // 2. Setup preset state
            var preset = (
                ServerName: ViewVisibilityPresetKeys.MirrorZeroServerName,
                Options: new PresetWindowOptions
                {
                    NewViewAction = NewViewPresetAction.MirrorZero
                }
            );
            var toHide = new HashSet<long>();
            var toShow = new HashSet<long>();

            // Selections are cleared before walking the categories so the mapper rebuilds them
            // from scratch through the ref arguments.
            ClearAllSelections();

            // 3. Recurse through all locked! state to check their state
            bool isVisible = false;
            // Every tree image's found flag is reset before the walk so marks from an earlier pass
            // do not persist.
            foreach (var item in _treeData)
                item.Image
                    .LastFoundId = false;

            foreach (var cat in _allCategories)
            {
                // Per-category: official/active views may force specific IDs on/off.
                ViewVisibilityPresetMapper.ApplyVisibilityPresetToTree(ref isVisible, Mode: cat.Mode, cat.Name,
                    FindImageForCategoryText,
                    ref _selectedCategories,
                    ref _selectedTypeIds,
                    _typeIdsInView, preset,
                    toHide,
                    toShow);
            }

            // Sync derived state (SetNotifyingCategoryMode no longer syncs implicitly)
            _syncCategoryVisibility();

            // Re-apply the user-chosen filter mode so Restore() cannot leave a lingering Visual
            if (_bootDeferredFilterMode.HasValue)
            {
                _filterMode = _bootDeferredFilterMode.Value; // silent — no second Visual band
                _bootDeferredFilterMode = null;
                OnPropertyChanged(nameof(FilterMode));
                OnPropertyChanged(nameof(IsAllFilter));
                OnPropertyChanged(nameof(IsViewFilter));
                OnPropertyChanged(nameof(IsLightingRecommendationFilter));
                OnPropertyChanged(nameof(IsVisualFilter));
                OnPropertyChanged(nameof(IsVisualBadgeMode));
                OnPropertyChanged(nameof(HasActiveFilter));
                RefreshFilter();
            }
        }

        private void ApplyRestoredVisibilityToUi(Document doc)
        {
            var preset = (
                ServerName: ViewVisibilityPresetKeys.MirrorZeroServerName,
                Options: new PresetWindowOptions
                {
                    NewViewAction = NewViewPresetAction.MirrorZero
                }
            );

            var toHide = new HashSet<long>();
            var toShow = new HashSet<long>();

            // Captured here while doc is valid
            var snap = _revitService.CaptureVisibilitySnapshot(doc, doc.ActiveView);

            // 3. Recurse through all locked! state to check their state
            bool isVisible = false;
            foreach (var item in _treeData)
                item.Image.LastFoundId = false;

            foreach (var cat in _allCategories)
            {
                ViewVisibilityPresetMapper.ApplyVisibilityPresetToTree(
                    ref isVisible, Mode: cat.Mode, cat.Name,
                    FindImageForCategoryText,
                    ref _selectedCategories,
                    ref _selectedTypeIds,
                    _typeIdsInView, preset,
                    toHide, toShow);
            }

            _syncCategoryVisibility();

            // The modified categories and types from the snapshot are hidden again in the active
            // view after the UI has been rebuilt. Failures from the try-setters are ignored.
            foreach (var c in snap.CategoriesModified)
                _ = VisibilityRevitService.TrySetCategoryHidden(doc.ActiveView, c, hide: true);
            foreach (var tid in snap.TypesModified)
                _ = VisibilityRevitService.TrySetTypeHidden(doc.ActiveView, tid, hide: true);
        }

        public void RestoreVisibilityToUiAsync()
        {
            using var handle = new ConnectionLedger().Scope(nameof(RestoreVisibilityToUiAsync));

            if (WpfApp.Current is not IServiceProvider services) 
                return;

            var visibilityPresetVm = services.GetRequiredService<VisibilityPresetViewModel>();

            // Restore original visibility state without dirtying - avoids IDLING from publisher and consumer sent to ViewChangedEvent
            visibilityPresetVm.BackupToActiveView();
            visibilityPresetVm.FillValuesFromDb();
            visibilityPresetVm.Assign();

            // The filter is forced back to All after the restore so no earlier mode hides restored
            // rows.
            _ = _filterMode = CategoryFilterMode.All;
            OnPropertyChanged(nameof(FilterMode));
            OnPropertyChanged(nameof(IsAllFilter));
            OnPropertyChanged(nameof(IsViewFilter));
            OnPropertyChanged(nameof(IsLightingRecommendationFilter));
            OnPropertyChanged(nameof(IsVisualFilter));
            OnPropertyChanged(nameof(IsVisualBadgeMode));
            OnPropertyChanged(nameof(HasActiveFilter));

            RefreshFilter();
        }

        #endregion
    }
}
