using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Models;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>
/// Maps a view's saved visibility (hidden categories and types) onto the visibility tree, and a
/// category's mode onto its tree row, the selection sets and the ids to show or hide.
/// </summary>
public static class ViewVisibilityPresetMapper
{
    /// <summary>
    /// Applies the saved snapshot (or, without one, the view's saved visibility) to the tree: a hidden
    /// category turns Off, a hidden type turns invisible. Returns the category rows that changed, or
    /// null when there was nothing to restore.
    /// </summary>
    public static List<RevitCategoryDisplayItem> Restore(
        IReadOnlyList<RevitCategoryDisplayItem> categories,
        IReadOnlyList<CategoryTreeItem> treeData,
        Func<string, SvgCheckerPaintDrawing> findImage,
        Func<HashSet<BuiltInCategory>> selectedCategories,
        Func<HashSet<long>> selectedTypeIds,
        Func<HashSet<long>> typeIdsInView,
        CategoryVisibilitySnapshot snapshot,
        CategoryVisibilitySnapshot viewRestore)
    {
        var source = snapshot ?? viewRestore;
        if (source == null)
            return null;

        var changed = new List<RevitCategoryDisplayItem>();
        foreach (var category in categories)
        {
            var visible = !source.CategoriesModified.Contains(category.CategoryId);
            if (category.IsVisible != visible)
            {
                category.IsVisible = visible;
                category.Mode = visible ? VisibilityMode.On : VisibilityMode.Off;
                changed.Add(category);
            }

            if (findImage(category.Name) is { } image)
                image.IsChecked = visible;
            if (visible) selectedCategories().Add(category.BuiltInCategory);
            else selectedCategories().Remove(category.BuiltInCategory);

            foreach (var type in category.Children.SelectMany(f => f.Children))
            {
                var typeVisible = !source.TypesModified.Contains(type.FamilyTypeId);
                type.IsVisible = typeVisible;
                if (typeVisible && typeIdsInView().Contains(type.FamilyTypeId)) selectedTypeIds().Add(type.FamilyTypeId);
                else selectedTypeIds().Remove(type.FamilyTypeId);
            }
        }
        return changed;
    }

    /// <summary>
    /// Maps one category's mode onto its tree row: the row's check mark, the selection sets and the id
    /// to show or hide. <paramref name="isVisible"/> is set to the category's resulting visibility.
    /// </summary>
    public static void ApplyVisibilityPresetToTree(
        ref bool isVisible,
        VisibilityMode Mode,
        string name,
        Func<string, SvgCheckerPaintDrawing> findImage,
        ref HashSet<BuiltInCategory> selectedCategories,
        ref HashSet<long> selectedTypeIds,
        HashSet<long> typeIdsInView,
        (string ServerName, PresetWindowOptions Options) preset,
        HashSet<long> toHide,
        HashSet<long> toShow)
    {
        isVisible = preset.Options?.NewViewAction switch
        {
            NewViewPresetAction.ShowAll => true,
            _ => Mode is not (VisibilityMode.Off or VisibilityMode.Hide or VisibilityMode.Hidden)
        };

        var image = findImage(name);
        if (image == null)
            return;

        image.IsChecked = isVisible;
        var category = (BuiltInCategory)image.CategoryId;
        if (isVisible)
        {
            selectedCategories.Add(category);
            toShow.Add(image.CategoryId);
            toHide.Remove(image.CategoryId);
        }
        else
        {
            selectedCategories.Remove(category);
            toHide.Add(image.CategoryId);
            toShow.Remove(image.CategoryId);
        }
    }
}
