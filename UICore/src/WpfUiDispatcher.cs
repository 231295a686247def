/*
 * Routes actions to the WPF application dispatcher. An action runs inline when there is no
 * Application or dispatcher, and most methods also run it inline when the caller is already on the
 * dispatcher thread.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace UICore;

public sealed class WpfUiDispatcher : IUiDispatcher
{
    public bool CheckAccess()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess();
    }

    public void BeginInvoke(Action action)
    {
        BeginInvoke(action, DispatcherPriority.Normal);
    }

    public void BeginInvoke(Action action, DispatcherPriority priority)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // The action is queued and the caller does not wait for it to run.
        dispatcher.BeginInvoke(priority, action);
    }

    public void Post(Action action, DispatcherPriority priority)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Unlike BeginInvoke, Post queues the action even from the dispatcher thread, so it runs
        // after the current work rather than inline. It runs inline only when no dispatcher
        // exists.
        if (dispatcher is null)
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(priority, action);
    }

    public void Invoke(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Blocks the calling thread until the dispatcher has run the action.
        dispatcher.Invoke(action);
    }

    public Task InvokeAsync(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            return Task.FromResult(func());

        return dispatcher.InvokeAsync(func).Task;
    }
}
