using System;
using System.Collections.Generic;

namespace UI.VisualLighting.Services;

/// <summary>A scene selection was applied to a view: which scenes, and whether Revit's lights show.</summary>
public sealed class SceneSelectionAppliedEventArgs : EventArgs
{
    public SceneSelectionAppliedEventArgs(long viewId, IReadOnlyList<Guid> sceneIds, bool includeRevit)
    {
        ViewId = viewId;
        SceneIds = sceneIds;
        IncludeRevit = includeRevit;
    }

    public long ViewId { get; }

    public IReadOnlyList<Guid> SceneIds { get; }

    public bool IncludeRevit { get; }
}
