using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

// The category tree: loading it from a read of the view, filtering it, the change flags, the preset
// modes and the speedup figures.
public sealed partial class VisibilityViewModel
{
    #region Load

    /// <summary>Takes a read of the view as the tree: the rows, their tree marks, and the view they came from.</summary>
    internal void ApplyLoadContext(VisibilityLoadContext context)
    {
        _allCategories.Clear();
        _allCategories.AddRange(context.Categories);
        _treeData = context.TreeData.ToList();

        IsNot3DView = context.IsNot3DView;
        SetWorkingViewElementId(context.IsNot3DView ? null : context.ViewId);

        // A load mirrors the view as it is (no preset forced); a refresh puts the user's mode back afterwards.
        _filterMode = CategoryFilterMode.All;
        NotifyFilterModeChanged();

        FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>(_allCategories);
        UpdatePresetStateFromCategoryModes();
    }

    /// <summary>Every load assigns the listed rows once the tree is filled: new rows are tracked from here.</summary>
    partial void OnFilteredCategoriesChanged(ObservableCollection<RevitCategoryDisplayItem> value)
    {
        HasLoadedCategories = _allCategories.Count > 0;
        _isLoaded = HasLoadedCategories;
        TrackLoadedRows();
    }

    private HashSet<RevitCategoryDisplayItem> _trackedRows = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// When the tree holds other rows than before (a load), listens to the new rows' check boxes and takes
    /// their visibility and modes as the baseline the change flags compare against.
    /// </summary>
    private void TrackLoadedRows()
    {
        if (_trackedRows.SetEquals(_allCategories))
            return;

        foreach (var old in _trackedRows)
            Unsubscribe(old);
        _trackedRows = new HashSet<RevitCategoryDisplayItem>(_allCategories, ReferenceEqualityComparer.Instance);
        foreach (var category in _allCategories)
            Subscribe(category);

        _initialCategoryVisibility = _allCategories.ToDictionary(c => c.CategoryId, c => c.IsVisible);
        _initialCategoryModes = _allCategories.ToDictionary(c => c.CategoryId, c => c.Mode);
        _initialTypeVisibility = AllTypes().GroupBy(t => t.FamilyTypeId).ToDictionary(g => g.Key, g => g.First().IsVisible);
        _typeIdsInView = AllTypes().Select(t => t.FamilyTypeId).ToHashSet();
        DesiredVisibility.Clear();
        foreach (var category in _allCategories)
            DesiredVisibility[category.CategoryId] = category.IsVisible;
        OnPropertyChanged(nameof(SelectedCategoryDetailsHeader));
    }

    private void Subscribe(RevitCategoryDisplayItem category)
    {
        category.PropertyChanged += OnCategoryItemPropertyChanged;
        foreach (var type in category.Children.SelectMany(f => f.Children))
            type.PropertyChanged += OnFamilyTypeItemPropertyChanged;
    }

    private void Unsubscribe(RevitCategoryDisplayItem category)
    {
        category.PropertyChanged -= OnCategoryItemPropertyChanged;
        foreach (var type in category.Children.SelectMany(f => f.Children))
            type.PropertyChanged -= OnFamilyTypeItemPropertyChanged;
    }

    private IEnumerable<RevitFamilyTypeDisplayItem> AllTypes() =>
        _allCategories.SelectMany(c => c.Children).SelectMany(f => f.Children);

    /// <summary>Empties the tree (a new target view is read next).</summary>
    private void Clear()
    {
        _allCategories.Clear();
        _treeData = new List<CategoryTreeItem>();
        SelectedCategory = null;
        FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>();
    }

    /// <summary>Full clear before a reload; <paramref name="counter"/> gets how many rows were dropped.</summary>
    private void ResetVisibility(StringBuilder counter)
    {
        _loadGuard.Invalidate();
        ResetIsolationIfActive();
        ClearSelectionFilter();
        counter?.Append(_allCategories.Count);
        Clear();
    }

    /// <summary>Puts the modes saved as the user's custom state back on the loaded rows.</summary>
    private void RestoreFromCache()
    {
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
        {
            foreach (var category in _allCategories)
            {
                if (!_stateSnapshot.TryGetValue(category.CategoryId, out var mode))
                    continue;
                category.Mode = mode;
                category.GuidedRecommendationMode = mode;
            }
        }
    }

    /// <summary>The tree rows' check marks follow their categories.</summary>
    private void SyncCategoryVisibilityFromTree()
    {
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
        {
            foreach (var item in _treeData)
            {
                var category = _allCategories.FirstOrDefault(c => c.CategoryId == item.CategoryId);
                if (category == null || item.Image == null) continue;
                category.IsVisible = item.Image.IsChecked;
                DesiredVisibility[category.CategoryId] = category.IsVisible;
            }
        }
        UpdateHasVisibilityChanges();
    }

    private void RefreshTreeCountInPlace()
    {
        foreach (var item in _treeData)
        {
            var category = _allCategories.FirstOrDefault(c => c.CategoryId == item.CategoryId);
            if (category != null && item.Image != null)
                item.Image.IsChecked = category.IsVisible;
        }
        OnPropertyChanged(nameof(SelectedCategoryDetailsHeader));
    }

    private void NotifyCategoryCountsChanged()
    {
        RefreshTreeCountInPlace();
        OnPropertyChanged(nameof(SelectedCategoryInstanceSummary));
    }

    /// <summary>The tree row's check mark for a category name (marked as found), or null.</summary>
    private SvgCheckerPaintDrawing FindImageForCategoryText(string text)
    {
        var image = _treeData.FirstOrDefault(t => string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase))?.Image;
        if (image != null)
            image.LastFoundId = true;
        return image;
    }

    private void ClearAllSelections()
    {
        _selectedCategories.Clear();
        _selectedTypeIds.Clear();
    }

    #endregion

    #region Filter

    /// <summary>
    /// Lists the categories the search text, the picked-element filter and the preset leave: the
    /// Visual preset lists the categories its overrides name (all when it names none).
    /// </summary>
    private void RefreshFilter()
    {
        IEnumerable<RevitCategoryDisplayItem> rows = _allCategories;
        if (!string.IsNullOrWhiteSpace(SearchText))
            rows = rows.Where(c => c.Name?.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) == true);
        if (IsSelectionFilterActive && (_selectedCategories.Count > 0 || _selectedTypeIds.Count > 0))
            rows = rows.Where(c => _selectedCategories.Contains(c.BuiltInCategory)
                || c.Children.SelectMany(f => f.Children).Any(t => _selectedTypeIds.Contains(t.FamilyTypeId)));
        if (_filterMode == CategoryFilterMode.Visual && _visualOverrides?.Any(o => o.Value != VisibilityMode.NoChange) == true)
            rows = rows.Where(c => _visualOverrides.TryGetValue(c.CategoryId, out var mode) && mode != VisibilityMode.NoChange);

        FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>(rows);
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(FilterIconSymbol));
    }

    private Task QueueSearchFilterRefreshAsync() => _filterRunner.RunAsync(TimeSpan.FromMilliseconds(200), RefreshFilter);

    private void ClearSelectionFilter()
    {
        _selectedCategories = new HashSet<BuiltInCategory>();
        _selectedTypeIds = new HashSet<long>();
        IsSelectionFilterActive = false;
    }

    private void UpdateFilterLabel()
    {
        var preset = _filterMode switch
        {
            CategoryFilterMode.Visual => "Visual",
            CategoryFilterMode.VisualComplexity => "Complexity",
            CategoryFilterMode.LightingRecommendation => _recommendationModified ? "Lighting (modified)" : "Lighting",
            _ => "All"
        };
        FilterLabel = _isIsolationActive ? preset + " · isolated" : preset;
        IsolateMenuLabel = _isIsolationActive ? "End isolation" : "Isolate";
        ResetIsolationMenuLabel = "Show all";
        IsIsolationMenuVisible = _isolationItem != null;
        ViewMaterialsMenuLabel = "View materials";
    }

    private void NotifyPresetListsChanged()
    {
        UpdateFilterLabel();
        OnPropertyChanged(nameof(HasActiveFilter));
    }

    #endregion

    #region Change flags and selected-category details

    private void UpdateHasVisibilityChanges()
    {
        HasVisibilityChanges = _allCategories.Any(c => HasCategoryVisibilityChanges(c) || HasCategoryModeChanges(c))
            || AllTypes().Any(HasTypeVisibilityChanges);
        UpdatePresetStateFromCategoryModes();
        OnPropertyChanged(nameof(CanSaveUserCustomOverrides));
    }

    private void NotifySelectedCategoryDetailsChanged()
    {
        OnPropertyChanged(nameof(HasSelectedCategory));
        OnPropertyChanged(nameof(HasSelectedCategoryFamilies));
        OnPropertyChanged(nameof(SelectedCategoryName));
        OnPropertyChanged(nameof(SelectedCategoryInstanceSummary));
        OnPropertyChanged(nameof(SelectedCategoryMode));
        OnPropertyChanged(nameof(IsSelectedCategoryIsolationActive));
        OnPropertyChanged(nameof(IsSelectedCategoryOnMode));
        OnPropertyChanged(nameof(IsSelectedCategoryOffMode));
        OnPropertyChanged(nameof(IsSelectedCategorySimplifyMode));
        OnPropertyChanged(nameof(IsSelectedCategoryBlockingOnlyMode));
        OnPropertyChanged(nameof(SelectedCategoryDescription));
        OnPropertyChanged(nameof(SelectedCategoryImpactDisplayLevel));
        OnPropertyChanged(nameof(SelectedCategoryBaseImpactLevel));
        OnPropertyChanged(nameof(ShowSelectedCategoryImpact));
    }

    private void SyncSelectedCategoryModeFromGuidedRecommendation()
    {
        if (SelectedCategory != null && IsGuidedMode)
        {
            using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
                SelectedCategory.Mode = SelectedCategory.GuidedRecommendationMode;
        }
        NotifySelectedCategoryDetailsChanged();
    }

    #endregion

    #region Preset modes

    private static IReadOnlyDictionary<BuiltInCategory, VisibilityMode> BuildRecommendationDefaults()
    {
        var defaults = new Dictionary<BuiltInCategory, VisibilityMode>();
        foreach (var category in RecommendedOnCategories)
            defaults[category] = VisibilityMode.On;
        foreach (var category in RecommendedOffCategories)
            defaults[category] = VisibilityMode.Off;
        return defaults;
    }

    /// <summary>The defaults with the user's saved recommendation modes over them.</summary>
    private void PrepareRecommendationModes()
    {
        var modes = new Dictionary<BuiltInCategory, VisibilityMode>(RecommendationDefaultModes);
        foreach (var (key, value) in _appearanceService.Preferences?.CustomRecommendationModes ?? new Dictionary<string, string>())
        {
            if (Enum.TryParse<BuiltInCategory>(key, out var category) && Enum.TryParse<VisibilityMode>(value, out var mode))
                modes[category] = mode;
        }
        // Edits not saved yet (the guided review keeps them in memory) stay over the saved modes.
        if (_recommendationModified)
        {
            foreach (var (category, mode) in _recommendationModes)
                modes[category] = mode;
        }
        _recommendationModes = modes;
    }

    private void SaveRecommendationModes() =>
        _appearanceService.SaveCustomRecommendationModes(_recommendationModes.ToDictionary(m => m.Key.ToString(), m => m.Value.ToString()));

    /// <summary>The lighting preset's mode for a category: the chosen mode, else On (categories it does not name stay on).</summary>
    private VisibilityMode ResolveRecommendationMode(RevitCategoryDisplayItem category) =>
        _recommendationModes.TryGetValue(category.BuiltInCategory, out var mode) ? mode : VisibilityMode.On;

    /// <summary>The guided review's current mode for a category: its override, else its own mode.</summary>
    private VisibilityMode GetGuidedCurrentMode(RevitCategoryDisplayItem category) =>
        _visualOverrides != null && _visualOverrides.TryGetValue(category.CategoryId, out var mode) && mode != VisibilityMode.NoChange
            ? ToExportMode(mode)
            : category.Mode;

    /// <summary>The mode the category had when the guided review began (its loaded mode when none was recorded).</summary>
    private VisibilityMode ExpectedCurrentMode(RevitCategoryDisplayItem category) =>
        _initialGuidedCurrentModes.TryGetValue(category.CategoryId, out var mode) && mode != VisibilityMode.NoChange
            ? ToExportMode(mode)
            : category.OriginalMode;

    /// <summary>A view mode as an export mode: hidden is Off, shown (or gray) is On.</summary>
    private static VisibilityMode ToExportMode(VisibilityMode mode) => mode switch
    {
        VisibilityMode.Hide or VisibilityMode.Hidden => VisibilityMode.Off,
        VisibilityMode.Visible or VisibilityMode.Gray or VisibilityMode.NoChange => VisibilityMode.On,
        _ => mode
    };

    /// <summary>
    /// Splits the categories into those a preset shows and those it hides (only Off hides; Simplify and
    /// BlockingOnly stay visible).
    /// </summary>
    private (HashSet<BuiltInCategory> VisibleCategories, HashSet<BuiltInCategory> HiddenCategories) ResolvePresetCategories(CategoryFilterMode mode)
    {
        var visible = new HashSet<BuiltInCategory>();
        var hidden = new HashSet<BuiltInCategory>();
        foreach (var category in _allCategories)
        {
            var categoryMode = mode switch
            {
                CategoryFilterMode.LightingRecommendation => ResolveRecommendationMode(category),
                CategoryFilterMode.Visual => GetGuidedCurrentMode(category),
                _ => category.Mode
            };
            (categoryMode == VisibilityMode.Off ? hidden : visible).Add(category.BuiltInCategory);
        }
        return (visible, hidden);
    }

    /// <summary>Puts the active preset's modes on the rows (the lighting preset's, else the guided current ones).</summary>
    private void ApplyCurrentGuidedRecommendationModesToUI()
    {
        using (SuppressScope.Begin(() => _suppressToggle, v => _suppressToggle = v))
        {
            foreach (var category in _allCategories)
            {
                var mode = _filterMode == CategoryFilterMode.LightingRecommendation
                    ? ResolveRecommendationMode(category)
                    : GetGuidedCurrentMode(category);
                category.GuidedRecommendationMode = mode;
                category.Mode = mode;
                category.IsVisible = mode != VisibilityMode.Off;
                DesiredVisibility[category.CategoryId] = category.IsVisible;
            }
        }
        _guidedRecommendationsInitialized = true;
        UpdateHasVisibilityChanges();
    }

    private void ApplyActiveRecommendationFilterToUI()
    {
        ApplyCurrentGuidedRecommendationModesToUI();
        RefreshFilter();
        UpdateFilterLabel();
    }

    private void RefreshRecommendationPreview()
    {
        ApplyCurrentGuidedRecommendationModesToUI();
        RefreshFilter();
        UpdateFilterLabel();
        NotifyOptimizationSummaryChanged();
    }

    private void RefreshVisualOverridePreview()
    {
        if (_filterMode == CategoryFilterMode.Visual)
        {
            foreach (var category in _allCategories)
                category.GuidedRecommendationMode = GetGuidedCurrentMode(category);
        }
        RefreshFilter();
        NotifyOptimizationSummaryChanged();
    }

    private void UpdatePresetStateFromCategoryModes()
    {
        _presetMatch = VisibilityPresetMatcher.Match(_allCategories.Select(CategoryModesById).ToList());
        OnPropertyChanged(nameof(IsRecommendationsPresetActive));
        OnPropertyChanged(nameof(IsCurrentPresetActive));
    }

    /// <summary>Drops preset state that was applied but not saved: the white-family cache and the preset match.</summary>
    private void ClearUnsavedPresetStamping()
    {
        _whitePresetFamilyNames = null;
        _presetMatch = PresetMatch.Custom;
    }

    /// <summary>Stores the rows' modes as the user's custom state and in the settings.</summary>
    private void SaveCurrentModesAsUserCustom()
    {
        _stateSnapshot = _allCategories.ToDictionary(c => c.CategoryId, c => c.Mode);
        foreach (var category in _allCategories)
            _recommendationModes[category.BuiltInCategory] = category.Mode;
        SaveRecommendationModes();
        _recommendationModified = false;
        CategorySaved?.Invoke();
        UpdateFilterLabel();
    }

    private void SaveGuidedRecommendationsAsDefault()
    {
        foreach (var category in _allCategories)
            _recommendationModes[category.BuiltInCategory] = category.GuidedRecommendationMode;
        SaveRecommendationModes();
        _recommendationModified = false;
        UpdateFilterLabel();
    }

    public void PrepareGuidedCategoryReview()
    {
        IsGuidedMode = true;
        _guidedRecommendationsInitialized = false;
        SelectedCategory = null;
        StatusText = null;
    }

    private void MarkGuidedPageSessionComplete()
    {
        _completedModeAssignments = new Dictionary<long, VisibilityMode>(_visualOverrides ?? new Dictionary<long, VisibilityMode>());
        IsGuidedMode = false;
    }

    private void CheckAndApplyActivePresetAfterLoad()
    {
        UpdatePresetStateFromCategoryModes();
        if (_filterMode == CategoryFilterMode.LightingRecommendation && !_isPresetApplied)
        {
            _isPresetApplied = true;
            _ = ApplyStateToggleAsync(true);
        }
    }

    #endregion

    #region Speedup

    /// <summary>Share (percent) of the view's geometry weight the modes take out of the calculation.</summary>
    private double CalculateTotalCalculationSpeedup() => Speedup(mode => mode switch
    {
        VisibilityMode.Off => 1.0,
        VisibilityMode.Simplify => 0.5,
        VisibilityMode.BlockingOnly => 0.3,
        _ => 0.0
    });

    /// <summary>Share (percent) of the view's geometry weight the modes take out of the export.</summary>
    private double CalculateTotalExportSpeedup() => Speedup(mode => mode switch
    {
        VisibilityMode.Off => 1.0,
        VisibilityMode.BlockingOnly => 0.7,
        VisibilityMode.Simplify => 0.5,
        _ => 0.0
    });

    private double Speedup(Func<VisibilityMode, double> saving)
    {
        double total = 0, saved = 0;
        foreach (var category in _allCategories)
        {
            var weight = CategoryComplexityByCategoryId.TryGetValue(category.CategoryId, out var score) ? score : category.InstanceCount;
            total += weight;
            saved += weight * saving(category.Mode);
        }
        return total <= 0 ? 0 : saved / total * 100.0;
    }

    private void NotifyOptimizationSummaryChanged()
    {
        OnPropertyChanged(nameof(TotalCalculationSpeedupText));
        OnPropertyChanged(nameof(TotalExportSpeedupText));
        OnPropertyChanged(nameof(IsSpeedupTextGray));
        OnPropertyChanged(nameof(HasGuidedOptimizationSummarySpeedup));
        OnPropertyChanged(nameof(GuidedSpeedupDescription));
    }

    private Task OpenComplexityOverlayIfRequestedAsync()
    {
        NotifyOptimizationSummaryChanged();
        return Task.CompletedTask;
    }

    #endregion
}

// Used by the visibility presets (VisibilityPresetViewModel).
public sealed partial class VisibilityViewModel
{
    internal IReadOnlyList<RevitCategoryDisplayItem> AllCategories => _allCategories;

    /// <summary>Sets the given categories' modes (Off hides) in the panel, then writes them to the target view.</summary>
    internal async Task ApplyModesAsync(IReadOnlyDictionary<long, VisibilityMode> modes)
    {
        foreach (var category in _allCategories)
        {
            if (!modes.TryGetValue(category.CategoryId, out var mode))
                continue;
            category.Mode = mode;
            category.GuidedRecommendationMode = mode;
            SetCategoryVisibilityInUi(category, mode != VisibilityMode.Off);
        }
        UpdateHasVisibilityChanges();
        var (visible, hidden) = ResolvePresetCategories(CategoryFilterMode.All);
        await PushPresetToRevitAsync(visible, hidden);
    }
}
