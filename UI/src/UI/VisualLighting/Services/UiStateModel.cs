using System;
using System.Windows;

namespace UI.VisualLighting.Services;

/// <summary>Runs page-state writes on the coordination (UI) thread.</summary>
public static class UiStateModel
{
    /// <summary>
    /// On the UI thread (or without one) <paramref name="onCoordinationThread"/> runs at once; from another thread
    /// <paramref name="redirected"/> is posted to the UI thread.
    /// </summary>
    public static void RedirectToCoordinationThread<TState>(TState state, Action<TState> onCoordinationThread, Action<TState> redirected)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            onCoordinationThread(state);
        else
            dispatcher.BeginInvoke(new Action(() => redirected(state)));
    }
}
