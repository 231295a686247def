/*
 * Forwards the host's selection changes to its own subscribers: the first added handler hooks the
 * host event once, and each host event is re-raised with this service as sender.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Passes on the host's selection-changed event (see <see cref="ISelectionEventsService"/>):
/// it listens to the UI application from the first subscriber on.
/// </summary>
public sealed class SelectionEventsService : ISelectionEventsService
{
    private readonly UIApplication? _application;
    private EventHandler<SelectionChangedEventArgs>? _handlers;
    /// <summary>
    /// Stays true once set, because remove only edits the local delegate and leaves the host hook
    /// in place.
    /// </summary>
    private bool _attached;

    public SelectionEventsService(UIApplication? application = null)
    {
        // With no application from either the argument or the toolkit's context, adds only collect
        // handlers and nothing is ever raised.
        _application = application ?? Nice3point.Revit.Toolkit.Context.UiApplication;
    }

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged
    {
        add
        {
            _handlers += value;
            if (!_attached && _application != null)
            {
                _application.SelectionChanged += OnHostSelectionChanged;
                _attached = true;
            }
        }
        remove => _handlers -= value;
    }

    private void OnHostSelectionChanged(object? sender, SelectionChangedEventArgs e) => _handlers?.Invoke(this, e);
}
