using System.Collections.Concurrent;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Cross-module overrides for the session (see <see cref="IProjectOverrideService"/>); the reset
/// hook is attached once.
/// </summary>
public sealed class ProjectOverrideService : IProjectOverrideService
{
    private readonly IDocumentSessionService _session;
    private readonly ConcurrentDictionary<string, object> _overrides = new();
    private bool _resetHookAttached;

    public ProjectOverrideService(IDocumentSessionService session)
    {
        _session = session;
    }

    public void AttachDocumentResetHook()
    {
        if (_resetHookAttached)
            return;
        _resetHookAttached = true;
        _session.CurrentChanged += (_, _) => _overrides.Clear();
    }
}
