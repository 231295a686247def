/*
 * Turns the current isolation item, whether a category, a family or a single family type, into a
 * set of family type ids plus an optional category id, marks isolation as active in the UI, and
 * then hands both to Revit.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    // Pushes the current isolation item to Revit: all family types below it are
    // highlighted, and its category is handed over only while it is hidden.
    private async Task ApplyIsolationAsync()
    {
        if (_isolationItem == null) return;

        // A HashSet keeps each type id only once, even if it appears under more than one node.
        var typeIds = new HashSet<long>();
        var isolationCategory = GetIsolationCategory(_isolationItem);
        long? catId = isolationCategory == null || isolationCategory.IsVisible
            ? null
            : isolationCategory.CategoryId;

        if (_isolationItem is RevitCategoryDisplayItem isolatedCategory)
        {
            foreach (var family in isolatedCategory.Children)
            {
                foreach (var type in family.Children)
                    typeIds.Add(type.FamilyTypeId);
            }
        }
        else if (_isolationItem is RevitFamilyDisplayItem isolatedFamily)
        {
            foreach (var type in isolatedFamily.Children)
                typeIds.Add(type.FamilyTypeId);
        }
        else if (_isolationItem is RevitFamilyTypeDisplayItem isolatedType)
        {
            typeIds.Add(isolatedType.FamilyTypeId);
        }

        // The UI state is updated before the Revit push is awaited, so the label and the isolation
        // flag already show isolation while the push is still pending.
        _isIsolationActive = true;
        UpdateFilterLabel();
        OnPropertyChanged(nameof(IsSelectedCategoryIsolationActive));

        await PushIsolationToRevitAsync(typeIds, catId);
    }
}
