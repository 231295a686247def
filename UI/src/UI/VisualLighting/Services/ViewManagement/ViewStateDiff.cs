using System;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// What changed in a working view between two snapshots: its section box (activity or extent)
/// and its scope-box assignment; <see cref="NewState"/> is the later snapshot.
/// </summary>
public sealed record ViewStateDiff(ViewStateSnapshot NewState, bool SectionBoxChanged, bool ScopeBoxAssignmentChanged)
{
    private const double Tolerance = 1e-6;

    /// <summary>The diff from <paramref name="previous"/> (null: nothing known before, so everything changed) to <paramref name="current"/>.</summary>
    public static ViewStateDiff Between(ViewStateSnapshot? previous, ViewStateSnapshot current)
    {
        if (previous == null)
            return new ViewStateDiff(current, true, true);

        bool sectionBoxChanged = previous.IsSectionBoxActive != current.IsSectionBoxActive
            || Math.Abs(previous.MinZ - current.MinZ) > Tolerance
            || Math.Abs(previous.MaxZ - current.MaxZ) > Tolerance;
        return new ViewStateDiff(current, sectionBoxChanged, previous.ScopeBoxId != current.ScopeBoxId);
    }
}
