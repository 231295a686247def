/*
 * Keeps indoor calculation results in a concurrent dictionary and empties all of it when either
 * hook fires: the session's active document changes, or the Revit application reports a model
 * change. Each attach method sets its flag before subscribing, so repeated calls add no second
 * handler.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.DB.Events;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Indoor calculation results by key for the session (see <see cref="IIndoorCalculationResultCache"/>).
/// Each hook is attached once, however often it is asked for.
/// </summary>
public sealed class IndoorCalculationResultCache : IIndoorCalculationResultCache
{
    private readonly IDocumentSessionService _session;
    private readonly ConcurrentDictionary<string, object> _results = new();
    private bool _resetHookAttached;
    private bool _queryHookAttached;

    public IndoorCalculationResultCache(IDocumentSessionService session)
    {
        _session = session;
    }

    public void AttachDocumentResetHook()
    {
        if (_resetHookAttached)
            return;
        _resetHookAttached = true;
        _session.CurrentChanged += (_, _) => _results.Clear();
    }

    public void AttachQueryHook()
    {
        var app = Context.Application;
        // Without a Revit application yet, the flag stays false, so a later call can still attach
        // the hook.
        if (_queryHookAttached || app == null)
            return;
        _queryHookAttached = true;
        app.DocumentChanged += OnDocumentChanged;
    }

    /// <summary>
    /// A change in any open document clears every result.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e) => _results.Clear();
}
