using System.Threading.Tasks;
using System.Windows.Threading;

namespace UICore;

/// <summary>
/// Runs work on the UI thread; view models take it so they can be driven without a WPF dispatcher.
/// </summary>
public interface IUiDispatcher
{
    bool CheckAccess();
    void BeginInvoke(Action action);
    void BeginInvoke(Action action, DispatcherPriority priority);
    void Post(Action action, DispatcherPriority priority);
    void Invoke(Action action);
    Task InvokeAsync(Action action);
    Task<T> InvokeAsync<T>(Func<T> func);
}
