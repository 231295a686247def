using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// The add-in's UI thread: the dispatcher of the WPF application the shell runs in (inside the
/// host there may be no <see cref="Application"/>, then the dispatcher captured by
/// <see cref="Initialize"/> is used).
/// </summary>
public static partial class UIThread
{
    private static Dispatcher? _dispatcher;

    /// <summary>Captures the calling thread's dispatcher as the UI dispatcher (called by the add-in's start).</summary>
    public static void Initialize() => _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>The UI dispatcher, or null when none has been captured and no WPF application runs.</summary>
    public static Dispatcher? Dispatcher => _dispatcher ?? Application.Current?.Dispatcher;

    /// <summary>The UI dispatcher; falls back to the calling thread's dispatcher.</summary>
    public static Dispatcher GetDispatcher() => Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    /// <summary>The add-in's active window (the shell), or null when none is open.</summary>
    public static Window? ActiveWindow =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
        ?? _activeWindow;

    private static Window? _activeWindow;

    /// <summary>Records the shell window that <see cref="ActiveWindow"/> reports when no window is active.</summary>
    public static void SetActiveWindow(Window? window) => _activeWindow = window;

    public static Task InvokeAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal) =>
        GetDispatcher().InvokeAsync(action, priority).Task;

    public static Task<T> InvokeAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal) =>
        GetDispatcher().InvokeAsync(func, priority).Task;
}
