/*
 * Hands out generation tokens so async work for the Export page can tell when it has gone stale,
 * and lets one settings load run at a time. A caller captures a generation, calls
 * TryBeginSettingsLoad, and on success later calls CompleteSettingsLoad with that same value.
 * Abandon and ResetForNewWindow raise the generation, which makes every earlier token fail
 * IsCurrent. One lock guards all fields.
 */
namespace UI.TalvoTo.Features.Export.Application;

/// <summary>
/// Coordinates async load tokens for the Export page window.
/// </summary>
internal sealed class ExportPageLoadGate
{
    private readonly object _gate = new();
    private int _generation = 1;
    /// <summary>
    /// 0 means no load is running; generations start at 1 and only count up.
    /// </summary>
    private int _settingsOwner;
    private bool _pendingReload;

    internal int CaptureGeneration()
    {
        lock (_gate)
        {
            return _generation;
        }
    }

    internal bool IsCurrent(int generation)
    {
        lock (_gate)
        {
            return generation == _generation;
        }
    }

    internal bool IsSettingsLoadInFlight
    {
        get
        {
            lock (_gate)
            {
                return _settingsOwner != 0;
            }
        }
    }

    internal bool TryBeginSettingsLoad(int generation)
    {
        lock (_gate)
        {
            // A stale token can neither start a load nor queue a reload.
            if (generation != _generation) return false;

            if (_settingsOwner == 0)
            {
                _settingsOwner = generation;
                _pendingReload = false;
                return true;
            }

            // The owning generation asking again while its load runs gets one queued reload, not a
            // second concurrent load.
            if (_settingsOwner == generation)
            {
                _pendingReload = true;
            }

            return false;
        }
    }

    internal SettingsLoadCompletion CompleteSettingsLoad(int generation)
    {
        lock (_gate)
        {
            // A caller that does not own the load gets default (WasOwner and ShouldReload both
            // false), and no state changes.
            if (_settingsOwner != generation)
            {
                return default;
            }

            _settingsOwner = 0;
            // The queued reload is dropped if the generation has moved on since the load began.
            var shouldReload = _pendingReload && generation == _generation;
            _pendingReload = false;
            return new SettingsLoadCompletion(true, shouldReload);
        }
    }

    internal bool Abandon(int generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return false;

            // Abandoning generation 2 moves the counter to 3, so IsCurrent(2) turns false for work
            // still running.
            _generation++;
            if (_settingsOwner == generation)
            {
                _settingsOwner = 0;
            }

            _pendingReload = false;
            return true;
        }
    }

    internal bool ResetForNewWindow()
    {
        lock (_gate)
        {
            _generation++;
            var hadSettingsInFlight = _settingsOwner != 0;
            _settingsOwner = 0;
            _pendingReload = false;
            // True tells the caller a settings load was cut off by the reset.
            return hadSettingsInFlight;
        }
    }

    internal readonly record struct SettingsLoadCompletion(bool WasOwner, bool ShouldReload);
}
