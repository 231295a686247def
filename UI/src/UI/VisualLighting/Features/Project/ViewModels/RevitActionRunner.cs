using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Visual.ViewComposition;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Queues work on the host's API thread without waiting for it; a failure is logged, not thrown
/// (the fixture demolish / restore actions of the schedule).
/// </summary>
internal sealed class RevitActionRunner
{
    private readonly Func<RevitEventPump> _pump;
    private readonly ILogger _logger;

    public RevitActionRunner(Func<RevitEventPump> pump, ILogger logger)
    {
        _pump = pump;
        _logger = logger;
    }

    public void TryAction(Action<UIApplication> action)
    {
        _pump().RunAsync(action).ContinueWith(
            t => _logger?.LogWarning(t.Exception, "[Revit] Queued action failed"),
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The floor and ceiling candidate elevations (feet) around a room of the active document (host thread); empty
    /// when the room is not found or has no extent.
    /// </summary>
    public (IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings) GetRoomCandidateElevations(ElementId roomId)
    {
        var document = Context.ActiveDocument;
        var box = roomId == null ? null : document?.GetElement(roomId)?.get_BoundingBox(null);
        return box == null
            ? (Array.Empty<double>(), Array.Empty<double>())
            : ViewBoundsComposer.FetchRoomCandidates(document, box, _logger);
    }
}
