using System.Collections.Generic;
using System.Threading;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>One cancellation source per named job ("Summary", "Update", ...); a new job of a name cancels the old one.</summary>
internal sealed class CancellationTokenRegistry
{
    private readonly Dictionary<string, CancellationTokenSource> _sources = new();
    private readonly object _sync = new();

    public CancellationTokenSource GetOrCreate(string key)
    {
        lock (_sync)
        {
            if (!_sources.TryGetValue(key, out var cts) || cts.IsCancellationRequested)
                _sources[key] = cts = new CancellationTokenSource();
            return cts;
        }
    }

    public void CancelAndDispose(string key)
    {
        CancellationTokenSource cts;
        lock (_sync)
        {
            if (!_sources.Remove(key, out cts))
                return;
        }
        cts.Cancel();
        cts.Dispose();
    }
}
