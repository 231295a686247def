/*
 * Tracks whether a bounds update on the project page is still wanted. Each update takes a version
 * number, and its result applies only while that version is current. A view switch has its own
 * version counter. One lock guards the debounce token, the pending-apply task that callers can
 * await, and the loading flag. Cancelling and completing tasks happen outside that lock.
 * Superseding raises the version, cancels the debounce and resolves the pending task with false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Services;

/// <summary>
/// The project page's bounds-update versions, debounce, view-switch version, pending apply and
/// loading state (see <see cref="IProjectBoundsCoordinator"/>).
/// </summary>
public sealed class ProjectBoundsCoordinator : IProjectBoundsCoordinator
{
    private readonly object _gate = new();
    private int _version;
    private int _viewSwitchVersion;
    private CancellationTokenSource? _debounce;
    private TaskCompletionSource<bool>? _pendingApply;
    private bool _isLoading;

    public int CurrentVersion => Volatile.Read(ref _version);

    public int CurrentViewSwitchVersion => Volatile.Read(ref _viewSwitchVersion);

    public bool IsLoading
    {
        get { lock (_gate) return _isLoading; }
    }

    public RoomAxes ChangedDropdownAxes { get; set; }

    public event Func<Task>? ScenePreferenceWriteRequested;

    public int BeginUpdate() => Interlocked.Increment(ref _version);

    public bool IsCurrent(int version) => version == CurrentVersion;

    public bool IsCurrentViewSwitch(int viewSwitchVersion) => viewSwitchVersion == CurrentViewSwitchVersion;

    public void SupersedeViewSwitch() => Interlocked.Increment(ref _viewSwitchVersion);

    /// <summary>
    /// Only the newest debounce survives, because the token it replaces is cancelled. Cancel runs
    /// outside the lock, so callbacks on the old token never run while the lock is held.
    /// </summary>
    public CancellationTokenSource BeginDebounce()
    {
        var next = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_gate)
        {
            previous = _debounce;
            _debounce = next;
        }
        previous?.Cancel();
        return next;
    }

    public void CancelDebounce()
    {
        CancellationTokenSource? previous;
        lock (_gate)
        {
            previous = _debounce;
            _debounce = null;
        }
        previous?.Cancel();
    }

    public void MarkPendingApply()
    {
        lock (_gate)
        {
            // ??= keeps a pending task that already exists, so repeated marks share one result.
            // Continuations run asynchronously, so awaiters do not run inside CompletePending's
            // TrySetResult.
            _pendingApply ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public bool TryCompletePendingApply(int version, bool succeeded)
    {
        // For example, update 3 starts and a later BeginUpdate makes 4 current; then
        // TryCompletePendingApply(3, true) returns false and the pending task is left as it is.
        if (!IsCurrent(version))
            return false;
        CompletePending(succeeded);
        return true;
    }

    public void CompleteApply(bool valueDirty, Action onCompleted)
    {
        CompletePending(valueDirty);
        ChangedDropdownAxes = RoomAxes.None;
        onCompleted?.Invoke();
    }

    public void SupersedeAndAbandonPendingApply()
    {
        BeginUpdate();
        CancelDebounce();
        CompletePending(false);
    }

    public bool SupersedeForNavigation()
    {
        bool hadWork;
        lock (_gate)
        {
            // With no debounce and no pending apply, nothing is changed and the method returns
            // false.
            hadWork = _debounce != null || _pendingApply != null;
        }
        if (!hadWork)
            return false;
        SupersedeAndAbandonPendingApply();
        return true;
    }

    public Task AwaitPendingResultAsync()
    {
        lock (_gate)
        {
            // With nothing pending, awaiters get a completed task at once.
            return _pendingApply?.Task ?? Task.CompletedTask;
        }
    }

    public bool BeginLoading()
    {
        lock (_gate)
        {
            // A second BeginLoading returns false; callers can tell whether they were the one to
            // set the flag.
            if (_isLoading) return false;
            _isLoading = true;
            return true;
        }
    }

    public bool EndLoading()
    {
        lock (_gate)
        {
            if (!_isLoading) return false;
            _isLoading = false;
            return true;
        }
    }

    public Task TriggerScenePreferenceWriteAsync() => ScenePreferenceWriteRequested?.Invoke() ?? Task.CompletedTask;

    private void CompletePending(bool succeeded)
    {
        TaskCompletionSource<bool>? pending;
        lock (_gate)
        {
            // The task is cleared under the lock, so it is resolved only once even when several
            // callers complete at the same time.
            pending = _pendingApply;
            _pendingApply = null;
        }
        pending?.TrySetResult(succeeded);
    }
}
