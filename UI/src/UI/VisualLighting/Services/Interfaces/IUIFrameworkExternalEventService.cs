using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Runs the UI framework's work on the Revit main thread (Revit document access needs the API
/// context). ExportViewModel initializes it once, then queues storage reads through it.
/// </summary>
public interface IUIFrameworkExternalEventService
{
    void EnsureInitialized();

    Task RunAsync(Action<UIApplication> action, CancellationToken cancellationToken);
}
