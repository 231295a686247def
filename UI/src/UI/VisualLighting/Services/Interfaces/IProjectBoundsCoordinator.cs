using System;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Orders the project page's bounds updates: each update takes a version and only the newest may
/// apply its result; selection changes are debounced; a view switch has its own version; an
/// apply that was started is tracked until it completes or is abandoned.
/// </summary>
public interface IProjectBoundsCoordinator
{
    /// <summary>Version of the newest bounds update.</summary>
    int CurrentVersion { get; }

    /// <summary>Version of the newest view switch.</summary>
    int CurrentViewSwitchVersion { get; }

    /// <summary>True while a bounds update shows its loading state.</summary>
    bool IsLoading { get; }

    /// <summary>The floor/ceiling drop-downs changed since the last apply (None: none).</summary>
    RoomAxes ChangedDropdownAxes { get; set; }

    /// <summary>Starts a bounds update and returns its version; every older update is superseded.</summary>
    int BeginUpdate();

    /// <summary>True when <paramref name="version"/> is still the newest bounds update.</summary>
    bool IsCurrent(int version);

    /// <summary>True when no view switch happened since <paramref name="viewSwitchVersion"/> was read.</summary>
    bool IsCurrentViewSwitch(int viewSwitchVersion);

    /// <summary>Starts a view switch: work begun before it is no longer current.</summary>
    void SupersedeViewSwitch();

    /// <summary>Cancels the previous debounce and returns the source for the new one.</summary>
    CancellationTokenSource BeginDebounce();

    /// <summary>Cancels the running debounce, if any.</summary>
    void CancelDebounce();

    /// <summary>Records that an apply is pending until it completes or is abandoned.</summary>
    void MarkPendingApply();

    /// <summary>Completes the pending apply when <paramref name="version"/> is current; false otherwise.</summary>
    bool TryCompletePendingApply(int version, bool succeeded);

    /// <summary>Completes the pending apply after the binding finished, clears the changed axes and calls <paramref name="onCompleted"/>.</summary>
    void CompleteApply(bool valueDirty, Action onCompleted);

    /// <summary>Supersedes every running update and abandons the pending apply.</summary>
    void SupersedeAndAbandonPendingApply();

    /// <summary>Supersedes running work when the page is left; true when there was work to supersede.</summary>
    bool SupersedeForNavigation();

    /// <summary>Waits until the pending apply completes or is abandoned (at once when none is pending).</summary>
    Task AwaitPendingResultAsync();

    /// <summary>Enters the loading state; false when it was already on.</summary>
    bool BeginLoading();

    /// <summary>Leaves the loading state; false when it was already off.</summary>
    bool EndLoading();

    /// <summary>Raised by <see cref="TriggerScenePreferenceWriteAsync"/>: the owner writes the scene preference of the applied bounds.</summary>
    event Func<Task>? ScenePreferenceWriteRequested;

    /// <summary>Asks the owner to write the scene preference of the applied bounds.</summary>
    Task TriggerScenePreferenceWriteAsync();
}
