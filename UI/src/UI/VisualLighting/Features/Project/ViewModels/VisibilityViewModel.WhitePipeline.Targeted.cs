/*
 * Routes visibility toggles from category, family and family-type rows to their apply methods;
 * while _suppressToggle is set, no toggle is forwarded. The handlers are async void, so a caller
 * cannot await them, and each catches and logs errors itself because an exception escaping an
 * async void method is raised on the synchronization context.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    // PropertyChanged handlers — side effects (push to Revit) are dispatched to
    // async paths because WPF requires synchronous PropertyChanged handling.
    #region Targeted Element Visibility

    /// <usage journey>Project category visibility toggle.</usage>
    private async void OnCategoryItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not RevitCategoryDisplayItem category)
            return;

        // This runs before the suppression check, so any property change on the selected row
        // refreshes its details, even while toggles are suppressed.
        if (ReferenceEquals(category, SelectedCategory))
            NotifySelectedCategoryDetailsChanged();

        // Only IsVisible changes push to Revit; other property changes stop here.
        if (_suppressToggle || e.PropertyName != nameof(RevitCategoryDisplayItem.IsVisible))
            return;

        try
        {
            // The row's new IsVisible value is the target state to apply.
            await ApplyCategoryVisibilityAsync(category, category.IsVisible);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply category visibility for '{Name}'", category.Name);
        }
    }

    /// <usage journey>Project family visibility toggle.</usage>
    private async void OnFamilyVisibilityToggled(RevitFamilyDisplayItem family, bool target)
    {
        // The target state arrives as an argument rather than being read from the row.
        if (_suppressToggle)
            return;

        try
        {
            await ApplyFamilyVisibilityAsync(family, target);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply family visibility for '{Name}'", family.Name);
        }
    }

    /// <usage journey>Project family-type visibility toggle.</usage>
    private async void OnFamilyTypeItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Suppression and property name are checked before the sender type because this handler
        // has no selected-row details to refresh.
        if (_suppressToggle || e.PropertyName != nameof(RevitFamilyTypeDisplayItem.IsVisible))
            return;

        if (sender is not RevitFamilyTypeDisplayItem familyType)
            return;

        try
        {
            await ApplyFamilyTypeVisibilityAsync(familyType, familyType.IsVisible);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply family-type visibility for '{Name}'", familyType.Name);
        }
    }

    #endregion
}
