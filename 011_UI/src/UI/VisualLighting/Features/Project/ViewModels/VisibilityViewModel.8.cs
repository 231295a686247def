using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Display;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Infrastructure.Persistence;
using UI.VisualLighting.Infrastructure.WPF;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.V2;
using UI.VisualLighting.Services.V2.Eligibility;
using UI.VisualLighting.Services.V2.Presets;
using UI.VisualLighting.Services.V2.Serialization;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, IExportVisibilityContext
{
    private static readonly HashSet<BuiltInCategory> RecommendedOnCategories = new()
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
        (BuiltInCategory)(-2000090),
        BuiltInCategory.OST_Site,
        BuiltInCategory.OST_Topography,
    };

    private static readonly HashSet<BuiltInCategory> RecommendedOffCategories = new()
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
        BuiltInCategory.OST_TelephoneDevices,
    };

    private static readonly IReadOnlyDictionary<BuiltInCategory, VisibilityMode> RecommendationDefaultModes = BuildRecommendationDefaults();

    [ObservableProperty]
    private bool _isNot3DView;

    [ObservableProperty]
    private bool _isSelectionFilterActive;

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

    private bool CanReviewCategoryModeChange(RevitCategoryDisplayItem category)
    {
        // Both the current override and the initial guided mode must be recorded; if either is
        // missing, the category is not offered for review.
        if (!_visualOverrides.TryGetValue(category.CategoryId, out var visualMode) ||
            !_initialGuidedCurrentModes.TryGetValue(category.CategoryId, out var initialGuidedMode))
            return false;

        return visualMode != initialGuidedMode;
    }

    private bool CanReviewUserCustomModeChange(RevitCategoryDisplayItem category)
    {
        // Same rule against the initial user mode: without both entries there is nothing to
        // compare, so no change is reported.
        if (!_initialCategoryModes.TryGetValue(category.CategoryId, out var initialMode) ||
            !_visualOverrides.TryGetValue(category.CategoryId, out var currentMode))
            return false;

        return currentMode != initialMode;
    }

    private bool IsAtGuidedRecommendation(RevitCategoryDisplayItem category)
    {
        // A category with no override compares as the default VisibilityMode, so an untouched
        // category counts as at its recommendation only when that recommendation is the default.
        var currentMode = _visualOverrides.TryGetValue(category.CategoryId, out var mode) ? mode : default(VisibilityMode);
        return category.GuidedRecommendationMode == currentMode;
    }

    private bool CanRestoreInitialMode(RevitCategoryDisplayItem category)
    {
        // Compares the item's stored guided recommendation with a freshly resolved one for the
        // same category.
        return category.GuidedRecommendationMode == ResolveRecommendationMode(category);
    }

    private VisibilityMode AfterRestoreGuidedRecommendation(RevitCategoryDisplayItem category)
    {
        return ResolveRecommendationMode(category);
    }

    private VisibilityMode AfterRestoreInitialMode(RevitCategoryDisplayItem category)
    {
        return ResolveRecommendationMode(category);
    }

    partial void OnSelectedCategoryChanged(RevitCategoryDisplayItem? value)
    {
        // Choosing another category collapses the family section before the mode display is synced
        // to that category's guided recommendation.
        FamilySectionExpanded = false;
        SyncSelectedCategoryModeFromGuidedRecommendation();
    }

    partial void OnSearchTextChanged(string? value)
    {
        // Clearing the search text while a selection filter is active also drops the captured
        // category and type sets and deselects in Revit, so an empty search box always ends
        // selection filtering.
        if (IsSelectionFilterActive && string.IsNullOrEmpty(value))
        {
            _selectedCategories = new HashSet<BuiltInCategory>();
            _selectedTypeIds = new HashSet<long>();
            IsSelectionFilterActive = false;
            // Fire-and-forget: the Revit deselection runs without awaiting, and any failure is
            // logged under the method name instead of reaching the property setter.
            DeselectAllInRevitAsync().FireAndForget(_log, nameof(DeselectAllInRevitAsync));
        }
        // HasActiveFilter is computed from search text, selection filtering and visibility
        // changes, so each of those change handlers raises it by name.
        OnPropertyChanged("HasActiveFilter");
        QueueSearchFilterRefreshAsync().FireAndForget(_log, nameof(QueueSearchFilterRefreshAsync));
    }

    partial void OnSelectedViewChanged(ViewItem? value)
    {
        // A null selection does not trigger a view switch.
        if (value == null)
            return;

        SwitchToViewAsync(value).FireAndForget(_log, nameof(SwitchToViewAsync));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        // Preset state and the optimization summary are recomputed only when loading finishes, not
        // while it is still running.
        if (!value)
        {
            UpdatePresetStateFromCategoryModes();
            NotifyOptimizationSummaryChanged();
        }
    }

    partial void OnIsComplexityCalculatingChanged(bool value)
    {
        // Same recomputation when the complexity calculation ends, since category modes may have
        // changed meanwhile.
        if (!value)
        {
            UpdatePresetStateFromCategoryModes();
            NotifyOptimizationSummaryChanged();
        }
    }

    partial void OnIsSelectionFilterActiveChanged(bool value)
    {
        OnPropertyChanged("HasActiveFilter");
    }

    partial void OnHasVisibilityChangesChanged(bool value)
    {
        OnPropertyChanged("HasActiveFilter");
    }

    private void ApplyLightingRecommendationFilterMode()
    {
        // Mode-dependent properties are raised only on an actual switch, but the guided modes,
        // filter, label and details below are reapplied on every call.
        if (_filterMode != CategoryFilterMode.LightingRecommendation)
        {
            _filterMode = CategoryFilterMode.LightingRecommendation;
            OnPropertyChanged("FilterMode");
            OnPropertyChanged("IsAllFilter");
            OnPropertyChanged("IsViewFilter");
            OnPropertyChanged("IsLightingRecommendationFilter");
            OnPropertyChanged("IsVisualFilter");
            OnPropertyChanged("IsVisualBadgeMode");
            OnPropertyChanged("HasActiveFilter");
        }
        // Guided modes are pushed to the items before RefreshFilter so the recommendation filter
        // evaluates the updated modes.
        ApplyCurrentGuidedRecommendationModesToUI();
        RefreshFilter();
        UpdateFilterLabel();
        NotifySelectedCategoryDetailsChanged();
    }

    /// <summary>
    /// Returns the assigned value, which is always false here.
    /// </summary>
    private bool EndComplexityCalculation() => IsComplexityCalculating = false;

    /// <summary>
    /// Returns the assigned value, which is always true here.
    /// </summary>
    private bool BeginComplexityCalculation() => IsComplexityCalculating = true;

    private bool CanReviewHasChanged(RevitCategoryDisplayItem category)
    {
        // Categories missing from the initial snapshot never report a change, whatever their
        // current visibility.
        return _initialCategoryVisibility.TryGetValue(category.CategoryId, out var initialVisible)
            && category.IsVisible != initialVisible;
    }

    private bool CanReviewModeHasChanged(RevitCategoryDisplayItem category)
    {
        return _initialCategoryModes.TryGetValue(category.CategoryId, out var initialMode)
            && category.Mode != initialMode;
    }

    private bool CanReviewVisibilityHasChanged(RevitFamilyTypeDisplayItem type)
    {
        return _initialTypeVisibility.TryGetValue(type.FamilyTypeId, out var initialVisible)
            && type.IsVisible != initialVisible;
    }

    private string SetSelectionPlaceholder() => SearchPlaceholder = "Select an element in Revit project";

    private void SetSearchPlaceholder()
    {
        SearchPlaceholder = "Search category";
        // Going back to search mode always turns off selection filtering.
        IsSelectionFilterActive = false;
    }
}
