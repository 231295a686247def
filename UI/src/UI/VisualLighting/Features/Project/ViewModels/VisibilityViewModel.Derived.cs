using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Turbolift.WarpClasses;
using UI.VisualLighting.Helpers;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

// Properties derived from the observable state (named by the [NotifyPropertyChangedFor] and
// CanExecute attributes of the other files), and the filter/export interface members.
public sealed partial class VisibilityViewModel
{
    #region Load and busy state

    /// <summary>True while a load, a complexity scoring or a host write runs.</summary>
    public bool IsBusy => IsLoading || IsComplexityCalculating || IsRevitOperationInProgress;

    public bool CanTogglePresets => !IsBusy;

    public bool IsGuidedRecommendationsLoading => IsLoading || IsComplexityCalculating;

    public bool HasCategoryLoadFailed => !string.IsNullOrEmpty(CategoryLoadError);

    /// <summary>The categories panel shows its loading placeholder until a tree is loaded (or the load failed / found no 3D view).</summary>
    public bool ShowCategoryLoadingState => IsLoading || (!HasLoadedCategories && !HasCategoryLoadFailed && !IsNot3DView);

    public bool HasStatusText => !string.IsNullOrEmpty(StatusText);

    public bool HasViewDropdown => AvailableViews?.Count > 1;

    private bool CanConfirmAcknowledge() => !IsBusy;

    private bool CanToggleVisibility(RevitElementBase item) => item != null && !IsBusy;

    private bool CanAssignVisibilityPreset(string presetKey) => HasLoadedCategories && !IsBusy;

    #endregion

    #region Selected category details

    public bool HasSelectedCategory => SelectedCategory != null;

    public bool HasSelectedCategoryFamilies => SelectedCategory?.Children.Count > 0;

    public string SelectedCategoryName => SelectedCategory?.Name ?? string.Empty;

    public string SelectedCategoryInstanceSummary => SelectedCategory == null
        ? string.Empty
        : $"{SelectedCategory.InstanceCount} instance(s) in {SelectedCategory.Children.Count} famil{(SelectedCategory.Children.Count == 1 ? "y" : "ies")}";

    public VisibilityMode SelectedCategoryMode => SelectedCategory?.Mode ?? VisibilityMode.On;

    public bool IsSelectedCategoryOnMode => SelectedCategoryMode == VisibilityMode.On;

    public bool IsSelectedCategorySimplifyMode => SelectedCategoryMode == VisibilityMode.Simplify;

    public bool IsSelectedCategoryBlockingOnlyMode => SelectedCategoryMode == VisibilityMode.BlockingOnly;

    public bool IsSelectedCategoryOffMode => SelectedCategoryMode == VisibilityMode.Off;

    public bool IsSelectedCategoryIsolationActive =>
        SelectedCategory != null && _isIsolationActive && ReferenceEquals(GetIsolationCategory(_isolationItem), SelectedCategory);

    public string SelectedCategoryDescription => SelectedCategoryMode switch
    {
        VisibilityMode.Simplify => "Exported as simplified geometry: it still blocks and reflects light.",
        VisibilityMode.BlockingOnly => "Exported only as a light blocker; it is not drawn in the scene.",
        VisibilityMode.Off => "Left out of the export and the calculation.",
        _ => "Exported with its full geometry."
    };

    /// <summary>The selected category's share of the view's geometry, 0 (none) to 3 (high).</summary>
    public int SelectedCategoryBaseImpactLevel => SelectedCategory == null ? 0 : ImpactLevel(SelectedCategory.CategoryId);

    /// <summary>The impact left with the selected mode: Off removes it, Simplify and BlockingOnly lower it by one.</summary>
    public int SelectedCategoryImpactDisplayLevel => SelectedCategoryMode switch
    {
        VisibilityMode.Off => 0,
        VisibilityMode.Simplify or VisibilityMode.BlockingOnly => System.Math.Max(0, SelectedCategoryBaseImpactLevel - 1),
        _ => SelectedCategoryBaseImpactLevel
    };

    public bool ShowSelectedCategoryImpact => SelectedCategory != null && _hasComplexityScores;

    private int ImpactLevel(long categoryId)
    {
        if (!CategoryComplexityByCategoryId.TryGetValue(categoryId, out var score) || ComplexityNormalizerMax <= 0)
            return 0;
        var share = score / ComplexityNormalizerMax;
        return share >= 0.66 ? 3 : share >= 0.33 ? 2 : share > 0 ? 1 : 0;
    }

    #endregion

    #region IFilterViewModel

    /// <summary>A search, a picked-element filter, pending visibility changes or a preset other than All.</summary>
    public bool HasActiveFilter => !_isLoadingGuidedCategories &&
        (!string.IsNullOrEmpty(SearchText) || IsSelectionFilterActive || HasVisibilityChanges || _filterMode != CategoryFilterMode.All);

    public SymbolRegular FilterIconSymbol => HasActiveFilter ? SymbolRegular.DismissCircle24 : SymbolRegular.Empty;

    public string ResetFilterToolTip => "Reset filter";

    private RelayCommand _resetFilterCommand;

    public ICommand ResetFilterCommand => _resetFilterCommand ??= new RelayCommand(ResetFilter);

    /// <summary>Clears the search and the picked-element filter and ends an isolation.</summary>
    private void ResetFilter()
    {
        ResetIsolationIfActive();
        ClearSelectionFilter();
        SearchText = string.Empty;
        RefreshFilter();
    }

    #endregion

    #region IExportVisibilityContext

    public bool IsRecommendationsPresetActive => _presetMatch == Application.PresetMatch.Recommendations;

    public bool IsCurrentPresetActive => _presetMatch == Application.PresetMatch.Current;

    /// <summary>Gray while nothing is left out (no speedup to report).</summary>
    public bool IsSpeedupTextGray => CalculateTotalCalculationSpeedup() <= 0 && CalculateTotalExportSpeedup() <= 0;

    public bool HasGuidedOptimizationSummarySpeedup => CalculateTotalCalculationSpeedup() > 0 || CalculateTotalExportSpeedup() > 0;

    public string TotalCalculationSpeedupText => FormatSpeedup(CalculateTotalCalculationSpeedup());

    public string TotalExportSpeedupText => FormatSpeedup(CalculateTotalExportSpeedup());

    public string GuidedSpeedupDescription => HasGuidedOptimizationSummarySpeedup
        ? $"About {TotalExportSpeedupText} faster export and {TotalCalculationSpeedupText} faster calculation."
        : "All categories are exported in full.";

    private static string FormatSpeedup(double percent) => $"{System.Math.Round(percent):0}%";

    /// <summary>The calculation override of every category the active preset simplifies, blocks or leaves out.</summary>
    public IReadOnlyDictionary<long, WarpCategoryCalcOverride> GetActiveVisualFilterOverrides()
    {
        var overrides = new Dictionary<long, WarpCategoryCalcOverride>();
        foreach (var category in _allCategories)
        {
            var mode = _filterMode == CategoryFilterMode.Visual && _visualOverrides != null
                && _visualOverrides.TryGetValue(category.CategoryId, out var visual)
                    ? visual
                    : category.Mode;
            switch (mode)
            {
                case VisibilityMode.Simplify: overrides[category.CategoryId] = WarpCategoryCalcOverride.Simplify; break;
                case VisibilityMode.BlockingOnly: overrides[category.CategoryId] = WarpCategoryCalcOverride.BlockingOnly; break;
                case VisibilityMode.Off:
                case VisibilityMode.Hide:
                case VisibilityMode.Hidden: overrides[category.CategoryId] = WarpCategoryCalcOverride.Exclude; break;
            }
        }
        return overrides;
    }

    /// <summary>The export page switched its view: the tree is read again for that view.</summary>
    public void OnViewChanged(long viewId, bool applyRecommendationPreset = false)
    {
        _targetViewId = viewId;
        SetWorkingViewElementId(viewId);
        Clear();
        LoadCategoriesAsync(applyRecommendationPreset: applyRecommendationPreset).FireAndForget(_logger, nameof(OnViewChanged));
    }

    #endregion
}
