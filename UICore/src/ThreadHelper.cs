using System.Windows;

namespace UICore;

public static class ThreadHelper
{
    /// <summary>
    /// Runs the action at once when the caller is on the UI thread (or there is no application),
    /// otherwise hands it to the UI dispatcher and waits for it.
    /// </summary>
    public static void InvokeIfNecessary(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action);
    }
}
