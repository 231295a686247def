/*
 * Switches the Visibility tab into the lighting recommendation filter and applies its preset in
 * Revit. Categories are loaded first when none are loaded. The filter mode and its dependent
 * properties are then updated on the UI dispatcher. Only after that is the preset resolved from
 * the loaded categories and pushed to Revit.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using System.Threading.Tasks;
using UI.VisualLighting.Features.Project;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// ViewModel for Visibility tab
/// </summary>
public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IExportVisibilityContext
{
    [RelayCommand]
    public async Task SelectPresetLighting()
    {
        if (!HasLoadedCategories || _allCategories.Count == 0)
            await LoadGuidedCategoriesAsync();

        await UIThread.GetDispatcher().InvokeAsync(() =>
        {
            // Property change notifications are raised only when the mode actually changes, but
            // the guided modes, the filter, the label and the selected details are refreshed on
            // every call.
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

        // Loading can still yield no categories, and in that case nothing is pushed to Revit.
        if (_allCategories.Count > 0)
        {
            var (preset, notRecommended) = ResolvePresetCategories(CategoryFilterMode.LightingRecommendation);
            await PushPresetToRevitAsync(preset, notRecommended);
        }
    }
}
