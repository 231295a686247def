using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.VisualLighting.Services;

/// <summary>
/// The active document's chosen lighting scenes and whether Revit's own lights show with them.
/// Empty until a selection is set (from the document's saved choice or from what a view showed).
/// </summary>
public sealed class ActiveSceneTracker
{
    private readonly object _lock = new();
    private Guid[]? _sceneIds;
    private bool _includeRevit;

    /// <summary>False (with an empty list) while no selection is held.</summary>
    public bool TryGetSelection(out IReadOnlyList<Guid> sceneIds, out bool includeRevit)
    {
        lock (_lock)
        {
            sceneIds = _sceneIds ?? Array.Empty<Guid>();
            includeRevit = _includeRevit;
            return _sceneIds is not null;
        }
    }

    public void SetSelection(IEnumerable<Guid> sceneIds, bool includeRevit)
    {
        lock (_lock)
        {
            _sceneIds = sceneIds.Distinct().ToArray();
            _includeRevit = includeRevit;
        }
    }

    /// <summary>Forgets the selection (the document closed or its design was reset).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _sceneIds = null;
            _includeRevit = false;
        }
    }
}
