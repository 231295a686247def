using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit.External.Handlers;

namespace UI.VisualLighting.Services;

/// <summary>Runs work on the host's API thread from anywhere (a ribbon click, the UI) and hands back its task.</summary>
public sealed class RevitHelper
{
    private readonly AsyncEventHandler handler = new();

    /// <summary>Completes once the host has run the action at its next idle moment.</summary>
    public Task RunAsync(Action<UIApplication> action) => handler.RaiseAsync(action);
}
