/*
 * Lets the user isolate one fixture family in the active 3D view and undo it. IsolateFixtureFamily
 * temporarily isolates the lighting fixture instances whose symbol carries the row's family name.
 * ResetIsolationAsync turns off the view's temporary hide/isolate mode. Each sets isolateActive
 * only once its transaction call has returned, then re-queries the reset command's CanExecute.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Temporarily isolates every lighting fixture of <paramref name="item"/>'s family in the active 3D view. Resettable
    /// via the Reset Isolation button.
    /// </summary>
    [RelayCommand]
    private void IsolateFixtureFamily(LightingFixtureItem? item)
    {
        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: Isolate Fixture Family – Start\n");
        if (Application == null)
        {
            _logger?.LogGeneric("ERROR [ProjectViewModel]: Host Application is not connected; cannot isolate fixtures.");
            return;
        }

        var familyName = item?.FamilyName;
        // A null item or an empty family name does nothing.
        if (string.IsNullOrEmpty(familyName))
            return;

        var succeeded = false;
        Application.RunOnRevitUIThread(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var view = uiDoc?.ActiveView as View3D;
            if (view == null)
                return;

            var document = uiDoc.Document;
            // Matches by family name, so every type of that family is isolated, not just the row's
            // type; instances without a symbol never match.
            var elementIds = document.GetLightingFixtureInstances()
                .Where(fi => fi.Symbol?.FamilyName == familyName)
                .Select(fi => fi.Id)
                .ToList();
            // No matching instances: no transaction, and isolateActive stays as it was.
            if (elementIds.Count == 0)
                return;

            RevitTransaction.Run(document, "Isolate Lights", () => view.IsolateElementsTemporary(elementIds), _logger);
            // Set after the transaction call returns; a non-3D view leaves it false.
            succeeded = true;
        });

        if (succeeded)
        {
            isolateActive = true;
            ResetIsolationCommand.NotifyCanExecuteChanged();
        }

        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: Isolate Fixture Family – Completed\n");
    }

    /// <summary>
    /// Clears the temporary hide/isolate state of the active 3D view that <see cref="IsolateFixtureFamily" /> applied.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetIsolation))]
    private async Task ResetIsolationAsync()
    {
        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: Reset Isolation – Start\n");
        if (Application == null)
        {
            _logger?.LogGeneric("ERROR [ProjectViewModel]: Host Application is not connected; cannot reset isolation.");
            return;
        }

        var succeeded = false;
        Application.RunOnRevitUIThread(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var view = uiDoc?.ActiveView as View3D;
            if (view == null)
                return;

            // TemporaryHideIsolate mode is turned off as a whole, so any temporary hide or isolate
            // in the view is cleared, whatever applied it.
            RevitTransaction.Run(uiDoc.Document, "Reset Isolation", () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate), _logger);
            succeeded = true;
        });

        // A non-3D active view leaves isolateActive unchanged.
        if (succeeded)
        {
            isolateActive = false;
            ResetIsolationCommand.NotifyCanExecuteChanged();
        }
        await Task.CompletedTask;

        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: Reset Isolation – Completed\n");
    }
}
