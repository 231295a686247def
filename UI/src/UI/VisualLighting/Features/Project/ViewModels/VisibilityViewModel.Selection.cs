/*
 * Lets the user pick elements in Revit to choose the categories and family type ids to filter by,
 * and clears the Revit selection. The picker reports each picked element through a callback that
 * fills two sets. The status title is built before picking starts. The results, or the cancelled
 * path, are then handed back on the UI dispatcher at background priority.
 */
using Autodesk.Revit.DB;
using UI.VisualLighting.Helpers;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export;
using UI.VisualLighting.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    // Public methods for UI controls
    public async Task ClearSelection()
    {
        try
        {
            await _elementPicker.DeselectAllAsync();
        }
        catch { }
    }

    [RelayCommand]
    private async Task SelectByElement()
    {
        var selectedCategories = new HashSet<BuiltInCategory>();
        var selectedTypeIds = new HashSet<long>();
        PickOutcome outcome = default!;

        // _isPickingElements stays true only for the pick itself, and the finally block resets it
        // on success and on failure alike.
        _isPickingElements = true;
        await UIThread.GetDispatcher().InvokeAsync(
            () => BuildSelectionStatusTitle(_allCategories),
            DispatcherPriority.Background);
        try
        {
            outcome = await RevitElementPicker.PickElementsAsync(
                _elementPicker,
                "Select elements to filter categories",
                SetRevitSelectionStatusTitle,
                (document, element) => AddPickedElement(document, element, selectedCategories, selectedTypeIds));
        }
        catch (Exception ex)
        {
            // On failure the partly filled sets are discarded, and the cancelled handler runs
            // instead of the completion handler.
            _logger.LogError(ex, "Category selection by element failed");
            await UIThread.GetDispatcher().InvokeAsync(OnElementSelectionCancelled, DispatcherPriority.Background);
            return;
        }
        finally
        {
            _isPickingElements = false;
        }

        await UIThread.GetDispatcher().InvokeAsync(() =>
            OnElementSelectionComplete(selectedCategories, selectedTypeIds, outcome),
            DispatcherPriority.Background);
    }
}
