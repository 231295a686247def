using System.Collections.Generic;
using System.Linq;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The host ids of the lighting fixture instances the last schedule load saw, so a document change can
/// tell whether it touched a tracked fixture.
/// </summary>
internal sealed class LightingFixtureChangeTracker
{
    private HashSet<long> _tracked = new();
    private readonly object _sync = new();

    public void ReplaceSnapshot(IEnumerable<long> elementIds)
    {
        lock (_sync)
            _tracked = new HashSet<long>(elementIds ?? Enumerable.Empty<long>());
    }

    public void Clear()
    {
        lock (_sync)
            _tracked = new HashSet<long>();
    }

    public bool IsTracked(long elementId)
    {
        lock (_sync)
            return _tracked.Contains(elementId);
    }
}
