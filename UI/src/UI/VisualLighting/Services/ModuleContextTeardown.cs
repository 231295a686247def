using System;
using Autodesk.Revit.DB.Events;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Raises <see cref="TeardownRequested"/> when the host closes a document (see
/// <see cref="IModuleContextTeardown"/>); the hook is attached once.
/// </summary>
public sealed class ModuleContextTeardown : IModuleContextTeardown
{
    private bool _attached;

    public event EventHandler? TeardownRequested;

    public void AttachRequestHook()
    {
        var app = Context.Application;
        if (_attached || app == null)
            return;
        _attached = true;
        app.DocumentClosing += OnDocumentClosing;
    }

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e) => TeardownRequested?.Invoke(this, EventArgs.Empty);
}
