using System.Collections.Generic;

namespace UI.VisualLighting.Services;

/// <summary>
/// The working views adopted into the session (with the document save each belongs to), and the
/// views on which the user is still making a view by hand (their deletion waits for it).
/// </summary>
public sealed class ActiveViewLifecycleService
{
    private readonly object _gate = new();
    private readonly Dictionary<long, int> _workingViews = new();
    private readonly HashSet<long> _manualCreationPending = new();

    public void RegisterWorkingView(long viewId, int version)
    {
        lock (_gate) _workingViews[viewId] = version;
    }

    public bool GetManualViewCreationPending(long viewId)
    {
        lock (_gate) return _manualCreationPending.Contains(viewId);
    }

    public void ClearManualViewCreationPending(long viewId)
    {
        lock (_gate) _manualCreationPending.Remove(viewId);
    }
}
