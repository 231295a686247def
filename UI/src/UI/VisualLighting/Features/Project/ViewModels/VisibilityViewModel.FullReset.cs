/*
 * Works out which categories to change in the working Revit view during a full reset, then applies
 * them in one batch. Each category is checked against a saved visibility map and two preset lists.
 * All changes go through a single external-event call made while holding the visibility lock.
 */
#nullable disable
#pragma warning disable MVVMTK0034

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;


namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    async Task PushFullResetToRevitAsync(
        IReadOnlyDictionary<long, bool> savedState,
        List<long> presetOn, List<long> presetOff)
    {
        var toShow = new List<long>();
        var toHide = new List<long>();

        foreach (var item in _allCategories)
        {
            // Categories with no saved entry are left untouched.
            if (!savedState.TryGetValue(item.CategoryId, out var saved)) continue;

            // Membership is tested by casting BuiltInCategory to long. A category in presetOn
            // whose saved value is false is hidden, and one in presetOff whose saved value is true
            // is shown.
            if (presetOn.Contains((long)item.BuiltInCategory) && !saved)
                toHide.Add(item.CategoryId);
            else if (presetOff.Contains((long)item.BuiltInCategory) && saved)
                toShow.Add(item.CategoryId);
        }

        // With nothing to change, the lock and the Revit round trip are skipped.
        if (toShow.Count == 0 && toHide.Count == 0) return;

        await _visibilityBatchLock.WaitAsync();
        try
        {
            var targetViewId = WorkingViewElementId;
            await _externalEventRunner.RunAsync(app =>
            {
                _viewVisibilityManipulator.SetCategoryVisibility(
                    app.ActiveUIDocument.Document, toShow, toHide, targetViewId);
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, and the finally block still releases the lock.
            _logger.LogError(ex, "Failed to restore category visibility in Revit view");
        }
        finally { _visibilityBatchLock.Release(); }
    }
}
