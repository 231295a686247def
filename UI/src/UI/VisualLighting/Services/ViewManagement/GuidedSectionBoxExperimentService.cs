using System;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Reads the guided section-box state of a 3D view (see <see cref="GuidedSectionBoxStateLog"/>).</summary>
public sealed class GuidedSectionBoxExperimentService
{
    /// <summary>The view's state, handed to <paramref name="diagnostics"/> too; null without a view.</summary>
    public GuidedSectionBoxStateLog? CaptureActiveViewState(View3D? view, Action<GuidedSectionBoxStateLog>? diagnostics)
    {
        if (view == null)
            return null;
        var state = new GuidedSectionBoxStateLog(view.Id.Value, view.IsTemplate, view.IsLocked, view.IsSectionBoxActive);
        diagnostics?.Invoke(state);
        return state;
    }
}
