using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

// Writes to the host: category, family and type visibility, isolation, element picks, switching the
// target view, and pushing the staged guided modes.
public sealed partial class VisibilityViewModel
{
    #region Category, family and type visibility

    /// <summary>Shows or hides a category in the panel, then in the view; the panel goes back when the write fails.</summary>
    private async Task ApplyCategoryVisibilityAsync(RevitCategoryDisplayItem category, bool visible)
    {
        SetCategoryVisibilityInUi(category, visible);
        PendingRevitVisibility[category.CategoryId] = visible;
        BeginRevitOperation();
        try
        {
            await _revitService.SetCategoryVisibilityAsync(category.CategoryId, visible);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set category {Id} visibility", category.CategoryId);
            SetCategoryVisibilityInUi(category, !visible);
        }
        finally
        {
            PendingRevitVisibility.Remove(category.CategoryId);
            EndRevitOperation();
        }
        UpdateHasVisibilityChanges();
    }

    /// <summary>The panel's side of a category toggle: the row, its types and its tree check mark (no host write).</summary>
    private void SetCategoryVisibilityInUi(RevitCategoryDisplayItem category, bool visible)
    {
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
        {
            category.IsVisible = visible;
            foreach (var type in category.Children.SelectMany(f => f.Children))
                type.IsVisible = visible;
            foreach (var family in category.Children)
                family.IsVisible = visible;
        }
        DesiredVisibility[category.CategoryId] = visible;
        var image = _treeData.FirstOrDefault(t => t.CategoryId == category.CategoryId)?.Image;
        if (image != null)
            image.IsChecked = visible;
    }

    private async Task ApplyFamilyVisibilityAsync(RevitFamilyDisplayItem family, bool target)
    {
        Task toggle;
        // The rows change before the first await of the toggle; their change events are not echoed to the host.
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
            toggle = ToggleFamilyVisibility(family, target);
        await toggle;
    }

    private async Task ApplyFamilyTypeVisibilityAsync(RevitFamilyTypeDisplayItem type, bool target)
    {
        Task toggle;
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
            toggle = ToggleTypeVisibility(type, target);
        await toggle;
    }

    /// <summary>
    /// On the host's thread: shows or hides the types in the active view; with <paramref name="categoryIdToEnable"/>
    /// the category is turned on first and <paramref name="hiddenSiblingTypeIds"/> are hidden.
    /// </summary>
    private static void ApplyFamilyTypeVisibility(UIApplication app, IReadOnlyCollection<long> typeIds, bool target,
        IReadOnlyCollection<long> hiddenSiblingTypeIds, long? categoryIdToEnable)
    {
        var view = app.ActiveUIDocument?.ActiveView;
        if (view == null)
            return;

        using var transaction = new Transaction(view.Document, "Family visibility");
        transaction.Start();
        if (categoryIdToEnable is long categoryId)
        {
            VisibilityRevitService.TrySetCategoryHidden(view, categoryId, hide: false);
            foreach (var sibling in hiddenSiblingTypeIds ?? Array.Empty<long>())
                VisibilityRevitService.TrySetTypeHidden(view, sibling, hide: true);
        }
        foreach (var typeId in typeIds)
            VisibilityRevitService.TrySetTypeHidden(view, typeId, hide: !target);
        transaction.Commit();
    }

    /// <summary>Applies the preset (or Visual) modes to the rows, then writes them to the view, unless a newer toggle began.</summary>
    private async Task ApplyStateToggleViewVisibilityAsync(bool isLightingPreset, int visibilityVersion)
    {
        var mode = isLightingPreset ? CategoryFilterMode.LightingRecommendation : CategoryFilterMode.Visual;
        if (isLightingPreset)
            PrepareRecommendationModes();
        ApplyCurrentGuidedRecommendationModesToUI();
        if (!_loadGuard.IsCurrent(visibilityVersion) || _allCategories.Count == 0)
            return;

        var (visible, hidden) = ResolvePresetCategories(mode);
        await PushPresetToRevitAsync(visible, hidden);
        _isPresetApplied = true;
    }

    /// <summary>Executes the active preset: its modes are saved, the modified flag cleared, and the view updated.</summary>
    private async Task ApplyStylingAsync()
    {
        _isLightingRecommendationModified = false;
        _isPresetApplied = true;
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
            SaveRecommendationModes();
        else
            SaveCurrentModesAsUserCustom();
        var (visible, hidden) = ResolvePresetCategories(EffectiveFilterMode(_filterMode));
        await PushPresetToRevitAsync(visible, hidden);
    }

    private async Task ApplyCurrentCategoryModesToProjectAsync()
    {
        var (visible, hidden) = ResolvePresetCategories(_filterMode);
        await PushPresetToRevitAsync(visible, hidden);
    }

    /// <summary>Writes the staged guided modes to the view (Off hidden, the others shown) and makes them the new baseline.</summary>
    private async Task FlushGuidedStagedChangesAsync()
    {
        var visible = new HashSet<BuiltInCategory>();
        var hidden = new HashSet<BuiltInCategory>();
        foreach (var category in _allCategories)
            (GetGuidedCurrentMode(category) == VisibilityMode.Off ? hidden : visible).Add(category.BuiltInCategory);
        if (_allCategories.Count > 0)
            await PushPresetToRevitAsync(visible, hidden);
        _initialGuidedCurrentModes = new Dictionary<long, VisibilityMode>(_visualOverrides ?? new Dictionary<long, VisibilityMode>());
    }

    private Task CommitCategoryVisibilityAsync() => FlushGuidedStagedChangesAsync();

    /// <summary>Puts the visible families of the preset back in the view (reads them from the rows when none are cached).</summary>
    private async Task ReapplyWhitePresetFamiliesAsync()
    {
        _whitePresetFamilyNames ??= _allCategories.SelectMany(c => c.Children).Where(f => f.IsVisible)
            .Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        var (visible, hidden) = ResolvePresetCategories(_filterMode);
        await PushPresetToRevitAsync(visible, hidden);
        StatusText = null;
    }

    /// <summary>The export page's target view changed: read that view's tree.</summary>
    private async Task SwitchToViewAsync(ViewItem view)
    {
        _targetViewId = view.ElementId;
        Clear();
        await LoadCategoriesAsync(preserveGuidedMode: IsGuidedMode);
    }

    private async Task RefreshVisualOverridesAsync() => await ReloadVisualOverridesAsync();

    /// <summary>Scores the categories of the view (geometry weight) for the impact and speedup figures.</summary>
    private async Task RefreshCategoryComplexityScoresAsync(long? viewId)
    {
        MarkComplexityCalculating();
        try
        {
            CategoryComplexityByCategoryId = await _complexityService.CalculateCategoryWeightedScoresAsync(viewId, CancellationToken.None);
            _hasComplexityScores = true;
            OnPropertyChanged(nameof(CategoryComplexityByCategoryId));
            NotifySelectedCategoryDetailsChanged();
        }
        finally
        {
            EndComplexityCalculating();
        }
    }

    #endregion

    #region Isolation

    private static RevitCategoryDisplayItem GetIsolationCategory(object item) => item switch
    {
        RevitCategoryDisplayItem category => category,
        RevitFamilyDisplayItem family => family.ParentCategory,
        RevitFamilyTypeDisplayItem type => type.ParentFamily?.ParentCategory,
        _ => null
    };

    private bool IsCategoryActivelyIsolated(RevitCategoryDisplayItem category) =>
        _isIsolationActive && ReferenceEquals(GetIsolationCategory(_isolationItem), category);

    private void ClearTemporaryIsolationVisibility(RevitCategoryDisplayItem category)
    {
        if (_temporarilyShownIsolationCategoryId == category.CategoryId)
            _temporarilyShownIsolationCategoryId = null;
    }

    private void SetIsolationSelection(object item)
    {
        _isolationItem = item;
        _lastIsolationCategoryId = GetIsolationCategory(item)?.CategoryId ?? long.MinValue;
        UpdateFilterLabel();
    }

    private Task IsolateSelectedAsync() => ApplyIsolationAsync();

    private Task ToggleSelectedCategoryIsolationAsync() => ToggleIsolationAsync();

    /// <summary>Isolates the elements of the types in the active view (showing the category first when it is hidden).</summary>
    private async Task PushIsolationToRevitAsync(HashSet<long> typeIds, long? categoryId)
    {
        BeginRevitOperation();
        try
        {
            await _uiCtx.RunAsync(app =>
            {
                var view = app.ActiveUIDocument?.ActiveView;
                if (view == null) return;
                if (categoryId is long id)
                {
                    using var transaction = new Transaction(view.Document, "Isolation");
                    transaction.Start();
                    VisibilityRevitService.TrySetCategoryHidden(view, id, hide: false);
                    transaction.Commit();
                }
                var ids = new FilteredElementCollector(view.Document).WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId() is { } t && typeIds.Contains(t.Value)).Select(e => e.Id).ToList();
                view.IsolateElementsTemporary(ids);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to isolate elements in the view");
        }
        finally
        {
            EndRevitOperation();
        }
    }

    private void ResetIsolation()
    {
        _isIsolationActive = false;
        _isolationItem = null;
        _lastIsolationCategoryId = long.MinValue;
        _uiCtx.RunAsync(app => app.ActiveUIDocument?.ActiveView?.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
            .FireAndForget(_logger, nameof(ResetIsolation));
        UpdateFilterLabel();
        OnPropertyChanged(nameof(IsSelectedCategoryIsolationActive));
    }

    private void ResetIsolationIfActive()
    {
        if (_isIsolationActive)
            ResetIsolation();
    }

    #endregion

    #region Element picks and selection

    private Task DeselectAllInRevitAsync() => _uiCtx.DeselectAllAsync();

    /// <summary>Lists only the categories and types of the elements selected in the host.</summary>
    private async Task ApplySelectionFilterAsync()
    {
        var categories = new HashSet<BuiltInCategory>();
        var typeIds = new HashSet<long>();
        await _uiCtx.RunAsync(app =>
        {
            var uiDocument = app.ActiveUIDocument;
            if (uiDocument == null) return;
            foreach (var id in uiDocument.Selection.GetElementIds())
                if (uiDocument.Document.GetElement(id) is { } element)
                    AddPickedElement(uiDocument.Document, element, categories, typeIds);
        });
        _selectedCategories = categories;
        _selectedTypeIds = typeIds;
        RefreshFilter();
    }

    private static void AddPickedElement(Document document, Element element, HashSet<BuiltInCategory> categories, HashSet<long> typeIds)
    {
        if (element.Category != null)
            categories.Add(element.Category.BuiltInCategory);
        if (element.GetTypeId() is { } typeId && typeId != ElementId.InvalidElementId)
            typeIds.Add(typeId.Value);
    }

    /// <summary>Lists the picked categories and types and selects the first listed category.</summary>
    private Task ApplyModeToCategoriesAsync(HashSet<BuiltInCategory> categories, HashSet<long> typeIds, List<long> elementIds)
    {
        _selectedCategories = categories;
        _selectedTypeIds = typeIds;
        IsSelectionFilterActive = true;
        RefreshFilter();
        SelectedCategory = FilteredCategories.FirstOrDefault();
        return Task.CompletedTask;
    }

    private async Task ToggleSelectionFilterAsync()
    {
        if (IsSelectionFilterActive)
        {
            ClearSelectionFilter();
            RefreshFilter();
            return;
        }
        await SelectByElement();
    }

    private void BuildSelectionStatusTitle(IReadOnlyCollection<RevitCategoryDisplayItem> categories)
    {
        ShowSelectionPlaceholderUi();
        StatusText = $"Select elements in the model ({categories.Count} categories listed)";
        RequestHideRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SetRevitSelectionStatusTitle(string title) => StatusText = title;

    private void OnElementSelectionCancelled()
    {
        RestoreSearchPlaceholderAfterGesture();
        StatusText = null;
        RequestShowRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnElementSelectionComplete(HashSet<BuiltInCategory> categories, HashSet<long> typeIds, PickOutcome outcome)
    {
        if (outcome == null || !outcome.Handled)
        {
            OnElementSelectionCancelled();
            return;
        }
        RequestShowRequested?.Invoke(this, EventArgs.Empty);
        StatusText = null;
        SearchPlaceholder = "Search category";
        _ = ApplyModeToCategoriesAsync(categories, typeIds, outcome.ElementIds);
    }

    /// <summary>Ends waiting for a pick: the panel comes back (the host's own pick is ended by the user there).</summary>
    private void AbortActivePick()
    {
        _isPickingElements = false;
        RestoreSearchPlaceholderAfterGesture();
        RequestShowRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Selects the collected elements in the host and lists their materials in the status line.</summary>
    private void ShowMaterialsInRevit(List<long> elementIds, List<string> materialNames, string filterLabel)
    {
        _uiCtx.RunAsync(app => app.ActiveUIDocument?.Selection.SetElementIds(elementIds.Select(id => new ElementId(id)).ToList()))
            .FireAndForget(_logger, nameof(ShowMaterialsInRevit));
        StatusText = materialNames.Count == 0
            ? $"{filterLabel}: no materials in the view"
            : $"{filterLabel}: {string.Join(", ", materialNames.OrderBy(n => n))}";
        SwitchToMaterialsRequested?.Invoke();
    }

    /// <summary>Stops a complexity scoring in progress (the Project page is left); its late result is ignored.</summary>
    public void CancelComplexityScoring()
    {
        Interlocked.Increment(ref _complexityScoreVersion);
        try
        {
            _complexityCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        EndComplexityCalculating();
    }

    #endregion

    #region Commands without a body elsewhere

    private Task CycleCategoryModeAsync(RevitCategoryDisplayItem category) => ToggleCategoryMode(category);

    private Task SaveUserCustomOverridesAsync() => ExecuteFilterModeToggleAsync();

    private Task ResetToInitialVisibilityAsync() => RestoreCategoryVisibilityFromProjectAsync();

    #endregion
}
