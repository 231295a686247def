using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// The decisions of a bounds update of the project page, kept apart from the view model:
    /// which kind of update to run, whether the bounds wait for slab elevations, what to do with
    /// the dollhouse after the baseline box was restored, and the Z range of an isolated zone.
    /// </summary>
    public static class BoundsUpdatePlanner
    {
        /// <summary>The kind of bounds update to run.</summary>
        public enum UpdateKind
        {
            /// <summary>Bounds from the selected levels and rooms.</summary>
            FromSelection = 0,

            /// <summary>Only the floor/ceiling of the isolated zone's bounds change.</summary>
            IsolatedElevation = 1,

            /// <summary>Nothing selected (or a reset pending): the view goes back to its baseline box.</summary>
            BaselineRestore = 2
        }

        /// <summary>What to do with the dollhouse cut-away after the baseline box was restored.</summary>
        public enum DollhouseRestoreAction
        {
            None = 0,
            Reapply = 1,
            Clear = 2
        }

        /// <summary>The dollhouse decision, and whether the view model must drop its dollhouse state.</summary>
        public readonly record struct DollhouseRestorePlan(DollhouseRestoreAction Action, bool ClearVmState);

        /// <summary>A Z range (feet); valid when the top lies above the bottom.</summary>
        public readonly record struct ZRange(double MinZ, double MaxZ)
        {
            public bool IsValid => !double.IsNaN(MinZ) && !double.IsNaN(MaxZ) && MaxZ > MinZ;
        }

        /// <summary>
        /// A pending reset, or an empty selection, restores the baseline; an isolated zone whose
        /// floor or ceiling drop-down changed, with bounds to adjust, only moves its elevations;
        /// anything else is computed from the selection.
        /// </summary>
        public static UpdateKind DetermineUpdateKind(
            int selectionCount,
            bool isZoneIsolated,
            bool pendingReset,
            RoomAxes changedAxes,
            bool hasSectionBoxBounds)
        {
            if (pendingReset)
                return UpdateKind.BaselineRestore;
            if (isZoneIsolated && changedAxes != RoomAxes.None && hasSectionBoxBounds)
                return UpdateKind.IsolatedElevation;
            return selectionCount == 0 ? UpdateKind.BaselineRestore : UpdateKind.FromSelection;
        }

        /// <summary>True when the floor or the ceiling is "Auto", i.e. taken from the slab elevations around the rooms.</summary>
        public static bool BoundsDependOnElevationCandidates(
            bool ceilingIsAuto,
            double? ceilingValue,
            bool floorIsAuto,
            double? floorValue)
            => ceilingIsAuto || floorIsAuto;

        /// <summary>
        /// The dollhouse stays on (is applied again to the restored box) on the session's view or a
        /// user's 3D view; on any other view it is cleared and the view model drops it; switched
        /// off, the hidden elements are shown again; with nothing hidden and nothing kept, nothing
        /// is done.
        /// </summary>
        public static DollhouseRestorePlan PlanBaselineRestoreDollhouse(
            bool isOriginalView,
            bool isUser3DView,
            bool keepDollhouse,
            int dollhouseCount)
        {
            if (keepDollhouse)
            {
                return isOriginalView || isUser3DView
                    ? new DollhouseRestorePlan(DollhouseRestoreAction.Reapply, false)
                    : new DollhouseRestorePlan(DollhouseRestoreAction.Clear, true);
            }
            return dollhouseCount > 0
                ? new DollhouseRestorePlan(DollhouseRestoreAction.Clear, false)
                : new DollhouseRestorePlan(DollhouseRestoreAction.None, false);
        }

        /// <summary>
        /// The reference Z range with the changed axes replaced by the chosen floor/ceiling
        /// elevations (an axis without a chosen value keeps the reference).
        /// </summary>
        public static ZRange ResolveIsolatedZRange(
            RoomAxes changedAxes,
            double? floorValue,
            double? ceilingValue,
            double referenceMinZ,
            double referenceMaxZ)
        {
            double minZ = (changedAxes & RoomAxes.Floor) != 0 && floorValue.HasValue ? floorValue.Value : referenceMinZ;
            double maxZ = (changedAxes & RoomAxes.Ceiling) != 0 && ceilingValue.HasValue ? ceilingValue.Value : referenceMaxZ;
            return new ZRange(minZ, maxZ);
        }
    }
}
