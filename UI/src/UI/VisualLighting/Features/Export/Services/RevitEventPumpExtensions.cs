using System;
using Autodesk.Revit.UI;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

public static class RevitEventPumpExtensions
{
    /// <summary>Queues <paramref name="work"/> on the host's thread without waiting for it (a failure is logged).</summary>
    public static void Raise(this RevitEventPump pump, Action<UIApplication> work) =>
        pump.RunAsync(work).FireAndForget(null, nameof(Raise));
}
