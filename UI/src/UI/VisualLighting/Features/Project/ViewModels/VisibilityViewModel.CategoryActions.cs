/*
 * Connects a category → family → type tree in the view model to Revit's view visibility. Revit API
 * work is queued through `_uiCtx.RunAsync`, and UI state and property notifications go through the
 * WPF dispatcher. The methods cover several paths: picking elements in Revit to choose categories,
 * loading and applying guided recommendation modes, switching a family's types on or off with
 * rollback on failure, cycling a category's mode, and pushing the active isolation.
 * `_suppressToggle` is raised around bulk writes to `IsVisible` and lowered before any Revit push
 * or notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using UI.VisualLighting.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RevitLinkSelection = UI.VisualLighting.Core.Selection.RevitLinkSelection;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, IExportVisibilityContext
{
    /// <summary>
    /// The window is brought forward and then hidden, and the pick runs in the Revit context. The
    /// UI is shown again on both the failure and success paths, and modes are applied only when the
    /// pick yields a category or a type id.
    /// </summary>
    public async Task RequestSelectCategoriesByElementAsync()
    {
        // These collections are filled inside the Revit callback and read only after `RunAsync`
        // has completed.
        var categories = new HashSet<BuiltInCategory>();
        var typeIds = new HashSet<long>();
        var elementIds = new List<long>();
        var handled = false;
        // Cleared in the `finally` block, so the flag drops whether the pick succeeds, fails or is
        // cancelled.
        _isPickingElements = true;

        // 1. 提升窗口并隐藏 UI
        await UIThread.GetDispatcher().InvokeAsync(() =>
        {
            if (System.Windows.Application.Current?.MainWindow is { } mainWin)
            {
                mainWin.WindowState = System.Windows.WindowState.Normal;
                mainWin.Show();
                mainWin.Activate();
                // Setting `Topmost` to true and straight back to false lifts the window above
                // other windows without leaving it pinned on top.
                mainWin.Topmost = true;
                mainWin.Topmost = false;
            }
            RequestHideRequested?.Invoke(this, EventArgs.Empty);
        }, System.Windows.Threading.DispatcherPriority.Background);

        try
        {
            // 2. 核心选择逻辑切换到 ExternalEvent 上下文
            await _uiCtx.RunAsync(uiApp =>
            {
                // 选择多个元素。
                // PickObjects 支持多选（在 Revit 中按住 Ctrl 或框选）。
                // 统一入口：使用原生 PickObjects，允许文档内及链接内的外部元素。
                List<Reference> refs = [.. uiApp.ActiveUIDocument.Selection.PickObjects(ObjectType.Element,
                    new PointCatraFilter(),
                    "请框选或匹配同类元素（可按住 Ctrl 或跨界平滑选择以匹配同类业务，按 ESC 终止选择）")];

                // The sets collapse repeated categories and type ids, while `elementIds` keeps
                // every resolved source id in pick order.
                foreach (var r in refs)
                {
                    var bic = RevitLinkSelection.GetCategoryId(r);
                    if (bic.HasValue) categories.Add(bic.Value);

                    var typeId = RevitLinkSelection.GetFamilyTypeId(r);
                    if (typeId.HasValue) typeIds.Add(typeId.Value.Value);

                    var elementId = RevitLinkSelection.GetSourceElementId(r);
                    if (elementId.HasValue) elementIds.Add(elementId.Value.Value);
                }

                // Element ids alone do not count, so a pick that resolves to neither a category
                // nor a type id leaves `handled` false and nothing is applied.
                handled = categories.Count > 0 || typeIds.Count > 0;
            });
        }
        catch (Exception ex)
        {
            // Any exception from the pick, including cancelling it with ESC, ends here; the UI is
            // shown again and no mode is applied.
            _logger.LogError(ex, "Category selection by element failed");
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                RequestShowRequested?.Invoke(this, EventArgs.Empty);
            }, System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        finally
        {
            _isPickingElements = false;
        }

        // 3. 恢复 UI 并应用所选类别
        await UIThread.GetDispatcher().InvokeAsync(() =>
        {
            RequestShowRequested?.Invoke(this, EventArgs.Empty);
            if (handled)
            {
                // Started without awaiting, so the dispatcher callback returns as soon as the UI
                // is shown.
                _ = ApplyModeToCategoriesAsync(categories, typeIds, elementIds);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}

public sealed partial class VisibilityViewModel
{
    /// <summary>
    /// Loads categories on first use or when the list is empty, forces the lighting-recommendation
    /// filter, refreshes the UI from the stored guided modes and then pushes the resolved preset to
    /// Revit.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!_isLoaded || _allCategories.Count == 0)
        {
            await LoadGuidedCategoriesAsync();
        }

        await UIThread.GetDispatcher().InvokeAsync(() =>
        {
            // The dependent-property notifications are raised only when the mode actually changes,
            // which avoids redundant rebinding on repeated loads.
            if (_filterMode != CategoryFilterMode.LightingRecommendation)
            {
                _filterMode = CategoryFilterMode.LightingRecommendation;
                OnPropertyChanged(nameof(FilterMode));
                OnPropertyChanged(nameof(IsAllFilter));
                OnPropertyChanged(nameof(IsViewFilter));
                OnPropertyChanged(nameof(IsLightingRecommendationFilter));
                OnPropertyChanged(nameof(IsVisualFilter));
                OnPropertyChanged(nameof(IsVisualBadgeMode));
                OnPropertyChanged(nameof(HasActiveFilter));
            }
            ApplyCurrentGuidedRecommendationModesToUI();
            RefreshFilter();
            UpdateFilterLabel();
            NotifySelectedCategoryDetailsChanged();
        });

        // With no categories there is nothing to push, so Revit is left untouched.
        if (_allCategories.Count > 0)
        {
            var presetCategories = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
            await PushPresetToRevitAsync(presetCategories.VisibleCategories, presetCategories.HiddenCategories);
        }
    }

    /// <summary>
    /// Sets each category's mode and visibility, either from freshly resolved recommendations
    /// (`optimize`) or from its current guided mode, then pushes matching visible and hidden sets
    /// to Revit.
    /// </summary>
    private async Task ApplyGuidedModesAsync(bool optimize)
    {
        // `&&` binds tighter than `||`, so loading always blocks the call, while an ongoing
        // complexity calculation blocks only the optimize path.
        if (IsLoading || optimize && IsComplexityCalculating)
        {
            return;
        }

        // Raised while every category and type is rewritten, and lowered again before the
        // notifications below run.
        _suppressToggle = true;
        if (optimize)
        {
            // Recommendation modes are prepared once before `ResolveRecommendationMode` is queried
            // for each category.
            PrepareRecommendationModes();
            foreach (var category in _allCategories)
            {
                var mode = ResolveRecommendationMode(category);
                var visible = mode != VisibilityMode.Off;
                category.GuidedRecommendationMode = mode;
                category.IsVisible = visible;
                category.Mode = mode;
                // Every type under the category follows the category's visibility, so a category
                // in `Off` hides all its types and any other mode shows them.
                foreach (var family in category.Children)
                {
                    foreach (var type in family.Children)
                    {
                        type.IsVisible = visible;
                    }
                }
            }
        }
        else
        {
            foreach (var category in _allCategories)
            {
                var mode = GetGuidedCurrentMode(category);
                var visible = mode != VisibilityMode.Off;
                category.GuidedRecommendationMode = mode;
                category.IsVisible = visible;
                category.Mode = mode;
                foreach (var family in category.Children)
                {
                    foreach (var type in family.Children)
                    {
                        type.IsVisible = visible;
                    }
                }
            }
        }

        _suppressToggle = false;
        UpdateHasVisibilityChanges();
        NotifySelectedCategoryDetailsChanged();
        NotifyOptimizationSummaryChanged();
        RefreshFilter();

        if (_allCategories.Count <= 0)
        {
            return;
        }

        if (optimize)
        {
            var presetCategories = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
            await PushPresetToRevitAsync(presetCategories.VisibleCategories, presetCategories.HiddenCategories);
            return;
        }

        // Example: current modes On, Off and Simplify give two visible categories and one hidden
        // one, because only `Off` counts as hidden.
        var visibleCategories = new HashSet<BuiltInCategory>();
        var hiddenCategories = new HashSet<BuiltInCategory>();
        foreach (var category in _allCategories)
        {
            (GetGuidedCurrentMode(category) == VisibilityMode.Off ? hiddenCategories : visibleCategories)
                .Add(category.BuiltInCategory);
        }

        await PushPresetToRevitAsync(visibleCategories, hiddenCategories);
    }

    /// <summary>
    /// Updates the UI first, then writes the family's type visibility to Revit. If the Revit call
    /// throws, the UI changes are undone on the dispatcher.
    /// </summary>
    private async Task ToggleFamilyVisibilityAsync(RevitFamilyDisplayItem family, bool target)
    {
        var typeIds = family.Children.Select(t => t.FamilyTypeId).ToList();
        var familyName = family.Name;
        var parentCategory = family.ParentCategory;
        // Example: showing a family whose category is hidden sets this to true, so the category is
        // also switched on. Hiding a family, or showing one in a visible category, leaves the
        // category alone.
        var needsCategoryOn = target && parentCategory != null && !parentCategory.IsVisible;

        _suppressToggle = true;
        foreach (var type in family.Children)
        {
            type.IsVisible = target;
        }

        if (needsCategoryOn)
        {
            parentCategory!.IsVisible = true;
        }
        _suppressToggle = false;

        try
        {
            // Built only when the category must be turned on: the type ids of every other family
            // in that category, passed with the category id to `ApplyFamilyTypeVisibility`.
            // Otherwise both are null.
            var hiddenSiblingTypeIds = needsCategoryOn
                ? parentCategory!.Children
                    .Where(f => !ReferenceEquals(f, family))
                    .SelectMany(f => f.Children.Select(t => t.FamilyTypeId))
                    .ToList()
                : null;
            long? catIdToEnable = needsCategoryOn ? parentCategory!.CategoryId : null;

            await _uiCtx.RunAsync(uiApp =>
                ApplyFamilyTypeVisibility(uiApp, typeIds, target, hiddenSiblingTypeIds, catIdToEnable));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to batch toggle family {Name}", familyName);
            // On failure the types are set to the opposite of `target`, and a category that was
            // switched on here is switched off again, under suppression so no further toggles
            // fire.
            await UIThread.GetDispatcher().InvokeAsync(() =>
            {
                _suppressToggle = true;
                foreach (var type in family.Children)
                {
                    type.IsVisible = !target;
                }

                if (needsCategoryOn)
                {
                    parentCategory!.IsVisible = false;
                }
                _suppressToggle = false;
            });
        }

        // Runs on both the success and failure paths, so the change flag reflects the final UI
        // state.
        await UIThread.GetDispatcher().InvokeAsync(UpdateHasVisibilityChanges);
    }
}

public sealed partial class VisibilityViewModel
{
    /// <summary>
    /// Advances the category to its next mode and applies any change in visibility. The new mode is
    /// recorded for the active filter, and `SpeedupChanged` fires when either estimate moves.
    /// </summary>
    [RelayCommand]
    private async Task IsolateOrToggleCategoryAsync(RevitCategoryDisplayItem? category)
    {
        if (category is null) return;

        // 计算前的量化基准
        var oldCalcSpeedup = CalculateTotalCalculationSpeedup();
        var oldExportSpeedup = CalculateTotalExportSpeedup();

        VisibilityMode nextMode;
        // The cycle is On → Simplify → BlockingOnly → Off → On, and any other value restarts at
        // On. Only the step into `Off` hides the category, and only the step out of `Off` shows it
        // again.
        nextMode = category.Mode switch
        {
            VisibilityMode.On => VisibilityMode.Simplify,
            VisibilityMode.Simplify => VisibilityMode.BlockingOnly,
            VisibilityMode.BlockingOnly => VisibilityMode.Off,
            _ => VisibilityMode.On
        };
        category.Mode = nextMode;

        var visible = nextMode != VisibilityMode.Off;
        if (category.IsVisible != visible)
        {
            // For a category that is actively isolated, hiding changes only the UI and records the
            // category id in `_temporarilyShownIsolationCategoryId`. In every other case the
            // change goes to Revit and that temporary state is cleared.
            if (IsCategoryActivelyIsolated(category) && !visible)
            {
                // 用户要求临时显示隔离类别时，只改界面状态，不写进 Revit 临时可见性栈。
                SetCategoryVisibilityInUi(category, false);
                _temporarilyShownIsolationCategoryId = category.CategoryId;
            }
            else
            {
                await ApplyCategoryVisibilityAsync(category, visible);
                ClearTemporaryIsolationVisibility(category);
            }
        }
        else if (visible)
        {
            ClearTemporaryIsolationVisibility(category);
        }

        // In lighting-recommendation mode the choice is keyed by `BuiltInCategory` and saved
        // straight away unless guided mode is on. In visual mode it is kept in `_visualOverrides`,
        // keyed by `CategoryId`; other filter modes store nothing.
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            _recommendationModes[category.BuiltInCategory] = nextMode;
            category.GuidedRecommendationMode = nextMode;
            _recommendationModified = true;
            if (!IsGuidedMode) SaveRecommendationModes();
            UpdateFilterLabel();
        }
        else if (_filterMode == CategoryFilterMode.Visual)
        {
            _visualOverrides ??= new Dictionary<long, VisibilityMode>();
            _visualOverrides[category.CategoryId] = nextMode;
            category.GuidedRecommendationMode = nextMode;
        }

        UpdateHasVisibilityChanges();

        if (ReferenceEquals(category, SelectedCategory))
            NotifySelectedCategoryDetailsChanged();
        NotifyOptimizationSummaryChanged();

        // 计算后的新量化百分比
        var newCalcSpeedup = CalculateTotalCalculationSpeedup();
        var newExportSpeedup = CalculateTotalExportSpeedup();

        // 判定变化方向
        var calcDir = SpeedupDirection.None;
        // Each estimate gets its own direction. Example: calculation going from 20 to 25 while
        // export stays the same gives `Increase` and `None`, and the event still fires.
        if (newCalcSpeedup > oldCalcSpeedup) calcDir = SpeedupDirection.Increase;
        else if (newCalcSpeedup < oldCalcSpeedup) calcDir = SpeedupDirection.Decrease;

        var exportDir = SpeedupDirection.None;
        if (newExportSpeedup > oldExportSpeedup) exportDir = SpeedupDirection.Increase;
        else if (newExportSpeedup < oldExportSpeedup) exportDir = SpeedupDirection.Decrease;

        if (calcDir != SpeedupDirection.None || exportDir != SpeedupDirection.None)
        {
            SpeedupChanged?.Invoke(this, new SpeedupChangedEventArgs(calcDir, exportDir));
        }
    }

    /// <summary>
    /// Collects the family type ids under the current isolation item, marks isolation as active and
    /// pushes it to Revit. It does nothing when no item is set.
    /// </summary>
    private async Task PushActiveIsolationAsync()
    {
        if (_isolationItem is null) return;

        var typeIds = new HashSet<long>();
        var isolationCategory = GetIsolationCategory(_isolationItem);
        // A category id is passed only when the isolation item's category is known and currently
        // hidden. Otherwise it is null.
        long? categoryId = isolationCategory is null || isolationCategory.IsVisible
            ? null
            : isolationCategory.CategoryId;

        // A category contributes all types of all its families, a family its own types, and a type
        // only itself. Any other item kind leaves the set empty.
        switch (_isolationItem)
        {
            case RevitCategoryDisplayItem categoryItem:
                foreach (var family in categoryItem.Children)
                {
                    foreach (var type in family.Children)
                    {
                        typeIds.Add(type.FamilyTypeId);
                    }
                }
                break;
            case RevitFamilyDisplayItem familyItem:
                foreach (var type in familyItem.Children)
                {
                    typeIds.Add(type.FamilyTypeId);
                }
                break;
            case RevitFamilyTypeDisplayItem typeItem:
                typeIds.Add(typeItem.FamilyTypeId);
                break;
        }

        // The flag and label are updated before the Revit push is awaited, so the UI shows
        // isolation as active even while the push is still running.
        _isIsolationActive = true;
        UpdateFilterLabel();
        OnPropertyChanged(nameof(IsSelectedCategoryIsolationActive));

        await PushIsolationToRevitAsync(typeIds, categoryId);
    }
}

public sealed partial class VisibilityViewModel
{
    /// <summary>
    /// Deselects everything in the active Revit document through `_uiCtx`.
    /// </summary>
    [RelayCommand]
    private async Task ClearHardwareIsolationAsync()
    {
        try
        {
            // Any exception from the deselect is swallowed, so the command completes without error
            // either way.
            await _uiCtx.DeselectAllAsync();
        }
        catch { }
    }
}
