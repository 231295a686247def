using System.Threading.Tasks;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Getting the working view ready for a guided scope (GuidedScope.cs's Full Project scope).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Prepares the working view for a scope: with <paramref name="clearSectionBoxGraphics" /> an active section box of
    /// the session working view is switched off; with <paramref name="resetIsolationState" /> the fixture isolation is
    /// cleared. Without <paramref name="force" /> nothing is done when there is no working view.
    /// <paramref name="clearBoundsWhenGraphicsModeOff" /> and <paramref name="resetDynamicViewState" /> are passed false
    /// by the only caller and ask for nothing here.
    /// </summary>
    private async Task PrepareViewContext(
        bool force,
        bool clearBoundsWhenGraphicsModeOff,
        bool clearSectionBoxGraphics,
        bool resetIsolationState,
        bool resetDynamicViewState)
    {
        if (!force && !_viewService.WorkingViewExists)
            return;

        if (clearSectionBoxGraphics && _viewService.WorkingViewExists)
        {
            await _revit.RunAsync(app =>
            {
                var document = app.ActiveUIDocument?.Document;
                var view = document == null ? null : _viewService.FindSessionWorkingView(document);
                if (view is { IsSectionBoxActive: true })
                    RevitTransaction.Run(document, "Clear Section Box", () => view.IsSectionBoxActive = false, _logger);
            });
        }

        if (resetIsolationState)
            await ClearFixtureIsolationAsync();
    }
}
