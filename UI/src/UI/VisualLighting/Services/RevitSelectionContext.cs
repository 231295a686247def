using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>
/// Runs the visibility page's work on the host's thread and clears the host's element selection.
/// </summary>
public sealed class RevitSelectionContext(RevitEventPump pump)
{
    public RevitEventPump Pump => pump;

    public Task RunAsync(Action<UIApplication> action) => pump.RunAsync(action);

    /// <summary>Clears the selection of the active document.</summary>
    public Task DeselectAllAsync() =>
        pump.RunAsync(app => app.ActiveUIDocument?.Selection.SetElementIds(new List<ElementId>()));
}
