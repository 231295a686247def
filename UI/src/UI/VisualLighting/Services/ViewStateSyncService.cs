using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Services;

/// <summary>
/// Follows the bounds state (section box, scope box) of each document's active 3D view across the host's
/// committed changes, so an edit made in the host itself — dragging the section box, assigning a scope box,
/// undo — reaches the Project tab as a <see cref="ViewStateDiff"/>. The view model is asked for only when it
/// exists; nothing is built for it.
/// </summary>
public sealed class ViewStateSyncService
{
    private readonly Func<IProjectBoundsStateSync?> _boundsTarget;
    /// <summary>The last state seen, per document (session hash) and view id.</summary>
    private readonly Dictionary<(int Document, long View), ViewStateSnapshot> _known = new();

    public ViewStateSyncService(Func<IProjectBoundsStateSync?> boundsTarget)
    {
        _boundsTarget = boundsTarget;
    }

    public void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
        var document = e?.GetDocument();
        if (document is null || document.IsFamilyDocument)
            return;

        var documentKey = document.GetHashCode();
        foreach (var deleted in e!.GetDeletedElementIds())
            _known.Remove((documentKey, deleted.Value));

        // Section box and scope box edits are changes of the view element itself.
        if (document.ActiveView is not View3D view || !e.GetModifiedElementIds().Contains(view.Id))
            return;

        var key = (documentKey, view.Id.Value);
        var current = Read(view);
        var diff = ViewStateDiff.Between(_known.TryGetValue(key, out var previous) ? previous : null, current);
        _known[key] = current;
        if (!diff.SectionBoxChanged && !diff.ScopeBoxAssignmentChanged)
            return;

        _boundsTarget()?.SyncBoundsStateFromCoordinator(diff);
    }

    /// <summary>The view's bounds state: its section box (bottom and top in model coordinates) and its scope box.</summary>
    internal static ViewStateSnapshot Read(View3D view)
    {
        var box = view.GetSectionBox();
        var transform = box.Transform ?? Transform.Identity;
        var minZ = transform.OfPoint(box.Min).Z;
        var maxZ = transform.OfPoint(box.Max).Z;
        var scopeBox = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();
        return new ViewStateSnapshot(
            view.IsSectionBoxActive,
            Math.Min(minZ, maxZ),
            Math.Max(minZ, maxZ),
            scopeBox is null || scopeBox == ElementId.InvalidElementId ? -1 : scopeBox.Value);
    }
}
