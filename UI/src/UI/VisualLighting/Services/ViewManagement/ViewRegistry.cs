using System.Collections.Generic;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The views the user closed during the session (by element id value). A view marked closed is
/// not restored as the active view until it is removed from the registry.
/// </summary>
public sealed class ViewRegistry
{
    private readonly HashSet<long> _closed = new();
    private readonly object _gate = new();

    public void MarkClosed(long viewId)
    {
        lock (_gate) _closed.Add(viewId);
    }

    public bool IsClosed(long viewId)
    {
        lock (_gate) return _closed.Contains(viewId);
    }

    public void Remove(long viewId)
    {
        lock (_gate) _closed.Remove(viewId);
    }
}
