/*
 * Two interactive design commands that move the control points of an arrangement already placed in
 * a drawing. The arc command edits start, end and tangent points, and the circle command edits
 * center and edge points. Each command loads the first selected Arrangement and rejects it if its
 * strategy name doesn't match. It then copies the relevant settings into working fields and a
 * preview clone, and sends a status change listing the original as removed. Picks alternate: a
 * first pick snaps to the nearest handle, and a second pick writes a snapped position into the
 * matching working field and regenerates the clone. StepComplete outside Selection mode writes the
 * working values back onto the original, rebuilds its perimeter, regenerates it and commits one
 * tracked change, while Cancel sends the original back as added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DomainData.Arrangement;
using DomainData.Entity;
using DomainData.Project;
using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Edit Arc Arrangement: select an arc arrangement, then pick any of three red triangle handles
    /// (arc start, arc end, arc tangent) and pick a new position for it.
    /// </summary>
    internal class EditArrangementArc : BaseDesignCmd
    {
        /// <summary>
        /// Index into the array from GetHandlePoints of the handle being moved, or -1 while none is
        /// picked; with all three handles present, 0 is start, 1 is end and 2 is tangent.
        /// </summary>
        private int pickedVertexIndex = -1;

        // Working copies
        private XYZ? workingArcStart;
        private XYZ? workingArcEnd;
        private XYZ? workingArcTangentPt;

        // Position of the picked handle
        private XYZ? pickedVertex;

        // Reference to the selected arrangement
        private Arrangement toEdit;

        /// <summary>
        /// Clone drawn while editing; PointSelected writes each finished move into it and
        /// regenerates it, and GetPreviewEntities copies it again on every pointer move for the
        /// live preview.
        /// </summary>
        private Arrangement previewArrangement;

        /// <summary>
        /// Set after the first finished move; Execute ends with "No changes made" while it is
        /// false, so committing before any move leaves the arrangement as it was.
        /// </summary>
        private bool edited = false;

        /// <summary>
        /// The command starts in Selection mode, limited to Arrangement entities;
        /// TryLoadArrangement switches it to Basepoint, and that mode change is what makes
        /// StepComplete commit instead of load.
        /// </summary>
        public EditArrangementArc(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "editarrangementarc";
            DisplayName = "Edit Arc Arrangement";
            Description = "Edit arc arrangement control points";

            Summary = "Edit Arc Arrangement allows you to reposition the " +
                "arc start, end, and tangent points after an arc arrangement has been placed. " +
                "Pick a handle (red triangle), then pick its new position. " +
                "Right-click or Enter to commit all edits.";

            InputMode = InputMode.Selection;

            SelectableTypes = new List<Type> { typeof(Arrangement) };

            CanRightClickRepeat = true;
        }

        /// <summary>
        /// If a suitable arrangement is already selected, it is loaded and the handles are drawn at
        /// once; otherwise the command asks for a selection and waits for StepComplete.
        /// </summary>
        public override void Start()
        {
            if (!TryLoadArrangement())
            {
                OnStatusChanged(new DesignerCommandStatus("Select an arc arrangement to edit"));
                return;
            }

            // pickedVertex is still null here, so GetPreviewEntities takes its idle branch and
            // draws the clone with its red handles.
            OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
        }

        /// <summary>
        /// Returns false without ending the command when the selection is empty or holds no
        /// Arrangement, so the user can still select one; only a wrong strategy ends the command.
        /// Only the first Arrangement in the selection is used.
        /// </summary>
        private bool TryLoadArrangement()
        {
            if (SelectedEntities == null || !SelectedEntities.Any())
                return false;

            var arr = SelectedEntities.OfType<Arrangement>().FirstOrDefault();
            if (arr == null)
                return false;

            // Exact, case-sensitive comparison against the two strategy names this command
            // handles.
            if (arr.StrategyTypeName != "ArcBySpacing" && arr.StrategyTypeName != "ArcByQuantity")
            {
                // Not an arc arrangement; stop command.
                OnEnded(new DesignerCommandResult { Success = false, Status = "Selected arrangement is not an arc arrangement." });
                return false;
            }

            toEdit = arr;

            // Load working copies of arc settings
            workingArcStart = arr.Settings.ArcStart;
            // Any of the three settings may be null; a null value simply gets no handle.
            workingArcEnd = arr.Settings.ArcEnd;
            workingArcTangentPt = arr.Settings.ArcTangentPt;

            // Picks modify only this copy and the working fields, so toEdit keeps its settings
            // until Execute.
            previewArrangement = arr.Copy<Arrangement>();

            // From here on, StepComplete commits instead of reloading the selection.
            InputMode = InputMode.Basepoint;

            var change = new EntityChange();

            // The status change lists the original as removed; Cancel later sends the opposite
            // TrackAdded for the same entity.
            change.TrackRemoved(new List<IEntity> { toEdit });

            OnStatusChanged(new DesignerCommandStatus("Pick a handle to edit (start/end/tangent)", change));

            return true;
        }

        /// <summary>
        /// Handles are built from the working values in the fixed order start, end, tangent,
        /// skipping nulls; with all three set, the positions match the switch cases in
        /// PointSelected and GetPreviewEntities.
        /// </summary>
        private XYZ[] GetHandlePoints()
        {
            var pts = new List<XYZ>();
            if (workingArcStart.HasValue) pts.Add(workingArcStart.Value);
            if (workingArcEnd.HasValue) pts.Add(workingArcEnd.Value);
            if (workingArcTangentPt.HasValue) pts.Add(workingArcTangentPt.Value);
            return pts.ToArray();
        }

        /// <summary>
        /// Sends the original back as added only while an arrangement is loaded; after Execute,
        /// toEdit is null, so a later cancel adds nothing.
        /// </summary>
        public override void Cancel()
        {
            if (toEdit != null)
            {
                var change = new EntityChange();
                change.TrackAdded(new List<IEntity> { toEdit });

                OnStatusChanged(new DesignerCommandStatus("", change));
            }

            base.Cancel();
        }

        /// <summary>
        /// In Selection mode this step loads the selected arrangement and keeps the command
        /// running; in any other mode it commits through Execute. It returns true either way.
        /// </summary>
        public override bool StepComplete()
        {
            if (InputMode == InputMode.Selection)
            {
                TryLoadArrangement();
                return true;
            }

            // Right-click / Enter: commit the edit and end the command.
            Execute();
            return true;
        }

        /// <summary>
        /// Copies the working values onto the original, rebuilds its perimeter, regenerates it, and
        /// commits a single named change whose result is returned in the end result. With nothing
        /// loaded or nothing moved, it ends unsuccessfully and commits nothing.
        /// </summary>
        private void Execute()
        {
            if (toEdit == null || !edited)
            {
                OnEnded(new DesignerCommandResult { Success = false, Status = "No changes made" });
                return;
            }

            toEdit.Settings.ArcStart = workingArcStart;
            toEdit.Settings.ArcEnd = workingArcEnd;
            toEdit.Settings.ArcTangentPt = workingArcTangentPt;

            // The perimeter becomes the two-point segment from start to end; if either end is
            // null, the existing perimeter stays.
            if (workingArcStart.HasValue && workingArcEnd.HasValue)
            {
                toEdit.Perimeter = new[] { workingArcStart.Value, workingArcEnd.Value };
            }

            // Force regeneration
            toEdit.Generate(project, null, null, null);

            var change = new EntityChange("Edit Arc Arrangement");
            change.TrackChanged(new List<IEntity> { toEdit });

            var entityChange = project.CommitChange(change);

            // Clearing toEdit makes later picks in PointSelected return at once and keeps Cancel
            // from re-adding the entity.
            toEdit = null;

            OnEnded(new DesignerCommandResult
            {
                Success = true,
                Status = "Arc arrangement edited",
                Entities = entityChange
            });
        }

        /// <summary>
        /// A two-step cycle keyed on pickedVertex. With no handle held, the click snaps only to
        /// handle points and selects one. With a handle held, the click snaps normally and becomes
        /// that handle's new position. The method returns false on every path.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            if (toEdit == null) return false;

            var handles = GetHandlePoints();

            if (!pickedVertex.HasValue)
            {
                // Copies the pick's camera extents into the shared snap settings, then builds
                // local settings with endpoint snapping turned on for the handle search.
                ObjectSnap.Settings.WindowExtents = point.CameraExtents;
                SnapSettings settings = new SnapSettings(false)
                {
                    EndPoint = true,
                    Enabled = true,
                    WindowExtents = ObjectSnap.Settings.WindowExtents
                };

                // The entity and extra point lists are empty, so the handle array is the only
                // candidate set passed to this snap.
                var vertexSnap = SnapOnVertexArray.GetSnap(
                    point.Point, point.PickOrigin, point.PickDirection,
                    toEdit.Id,
                    handles,
                    new List<IDrawingEntity>(), new List<XYZ>(),
                    settings, false);

                if (vertexSnap != null && vertexSnap.PointType != PickPointType.None)
                {
                    pickedVertex = vertexSnap.Point;

                    // The snap gives back a point, not an index, so the index is found as the
                    // nearest handle. Example: handles (0,0,0), (10,0,0) and (5,5,0) with a snap
                    // at (9.9,0,0) give distances 9.9, 0.1 and about 7.0, so index 1 (end) is
                    // chosen. Strict < keeps the earlier index on a tie.
                    pickedVertexIndex = -1;
                    var minDist = double.MaxValue;
                    for (int i = 0; i < handles.Length; i++)
                    {
                        var d = XYZ.Distance(handles[i], vertexSnap.Point);
                        if (d < minDist)
                        {
                            minDist = d;
                            pickedVertexIndex = i;
                        }
                    }

                    OnStatusChanged(new DesignerCommandStatus("Pick new position for handle"));
                }
                else
                {
                    OnStatusChanged(new DesignerCommandStatus("Pick a handle (red triangle)"));
                }
            }
            else
            {
                // Second pick: move the picked handle to the new snapped position.
                var snap = GetSnap(point, null, -1, -1, false, null);
                var newPos = snap.Point;

                // An index that matches no case leaves all three working values unchanged.
                switch (pickedVertexIndex)
                {
                    case 0:
                        workingArcStart = newPos;
                        break;
                    case 1:
                        workingArcEnd = newPos;
                        break;
                    case 2:
                        workingArcTangentPt = newPos;
                        break;
                }

                edited = true;

                // Settings are assigned before Generate, so even when generation throws and the
                // error is swallowed, the clone holds the new control points.
                if (previewArrangement != null)
                {
                    previewArrangement.Settings.ArcStart = workingArcStart;
                    previewArrangement.Settings.ArcEnd = workingArcEnd;
                    previewArrangement.Settings.ArcTangentPt = workingArcTangentPt;
                    try
                    {
                        previewArrangement.Generate(project, null, null, null);
                    }
                    catch
                    {
                        // ignore preview generation errors
                    }
                }

                // Clearing the pick returns PointSelected to handle picking, so several handles
                // can be moved before one commit.
                pickedVertex = null;
                pickedVertexIndex = -1;

                OnStatusChanged(new DesignerCommandStatus("Pick another handle or right-click to commit"));
            }

            return false;
        }

        /// <summary>
        /// While a handle is held, this builds a fresh copy of the clone with that handle's value
        /// replaced by the snapped pointer position, so the arc follows the cursor without changing
        /// the working fields or the clone. Otherwise it draws the clone itself, the red handles
        /// and a handle snap.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var list = new List<IDrawingEntity>();

            var handles = GetHandlePoints();

            if (pickedVertex.HasValue && pickedVertexIndex >= 0 && previewArrangement != null)
            {
                // The same GetSnap call runs again below to produce the snap marker.
                var newPos = GetSnap(point, null, -1, -1, false, null).Point;

                XYZ? previewStart = workingArcStart;
                XYZ? previewEnd = workingArcEnd;
                XYZ? previewTangentPt = workingArcTangentPt;

                switch (pickedVertexIndex)
                {
                    case 0: previewStart = newPos; break;
                    case 1: previewEnd = newPos; break;
                    case 2: previewTangentPt = newPos; break;
                }

                // A new copy on each call means every pointer move starts from the last finished
                // state, not from the previous rubber-band position.
                var arrClone = previewArrangement.Copy<Arrangement>();
                arrClone.Settings.ArcStart = previewStart;
                arrClone.Settings.ArcEnd = previewEnd;
                arrClone.Settings.ArcTangentPt = previewTangentPt;
                try
                {
                    arrClone.Generate(project, null, null, null);
                }
                catch
                {
                    // leave arrangement as-is
                }
                list.Add(arrClone);

                // Reference: line between preview arc end and tangent point
                if (previewEnd.HasValue && previewTangentPt.HasValue &&
                    XYZ.Distance(previewEnd.Value, previewTangentPt.Value) > 1e-6)
                {
                    list.Add(new DomainData.DrawingEntity.Polyline3(
                        new List<XYZ> { previewEnd.Value, previewTangentPt.Value }, drawingId)
                    { Color = Color.Gray });
                }

                // Also preview the preview-side handles (three points)
                for (int i = 0; i < (new[] { previewStart, previewEnd, previewTangentPt }).Length; i++)
                {
                    var p = (new[] { previewStart, previewEnd, previewTangentPt })[i];
                    if (p.HasValue)
                    {
                        list.Add(new DomainData.DrawingEntity.Point(drawingId)
                        {
                            Location = p.Value,
                            Color = (i == pickedVertexIndex) ? Color.Cyan : Color.Red,
                            Style = DomainData.DrawingEntity.Point.PointStyle.PointIcon45
                        });
                    }
                }

                list.AddRange(GetSnapPreview(GetSnap(point, null, -1, -1, false, null)));
            }
            else
            {
                // Idle branch: no handle is held, so the clone is shown as last regenerated.
                if (previewArrangement != null)
                    list.Add(previewArrangement);

                // Reference: line between arc end and tangent point
                if (workingArcEnd.HasValue && workingArcTangentPt.HasValue &&
                    XYZ.Distance(workingArcEnd.Value, workingArcTangentPt.Value) > 1e-6)
                {
                    list.Add(new DomainData.DrawingEntity.Polyline3(
                        new List<XYZ> { workingArcEnd.Value, workingArcTangentPt.Value }, drawingId)
                    { Color = Color.Gray });
                }

                foreach (var handle in handles)
                {
                    list.Add(new DomainData.DrawingEntity.Point(drawingId)
                    {
                        Location = handle,
                        Color = Color.Red,
                        Style = DomainData.DrawingEntity.Point.PointStyle.PointIcon45
                    });
                }

                // Snap handles so user can pick one to edit.
                var vertexSnap = handles.Length > 0
                    ? SnapOnVertexArray.GetSnap(
                        point.Point, point.PickOrigin, point.PickDirection,
                        toEdit?.Id ?? Guid.Empty,
                        handles,
                        new List<IDrawingEntity>(), new List<XYZ>(),
                        ObjectSnap.Settings, false)
                    : null;

                if (vertexSnap == null)
                    vertexSnap = GetSnap(point, null, -1, -1, false, null);

                list.AddRange(GetSnapPreview(vertexSnap));
            }

            return new DesignerCommandPreview("Edit arc handles", list.ToArray());
        }
    }

    /// <summary>
    /// Edit Circle Arrangement: select a circle arrangement, then pick any of two red triangle handles
    /// (circle center, circle edge) and pick a new position for it.
    /// </summary>
    internal class EditArrangementCircle : BaseDesignCmd
    {
        /// <summary>
        /// Index of the held handle, or -1 while none is picked; with both handles present, 0 is
        /// the center and 1 is the edge point.
        /// </summary>
        private int pickedVertexIndex = -1;

        // Working copies
        private XYZ? workingCenter;
        private XYZ? workingEdgePt;

        // Position of the picked handle
        private XYZ? pickedVertex;

        // Reference to the selected arrangement
        private Arrangement toEdit;

        /// <summary>
        /// Clone drawn while editing; picks regenerate it, and the preview copies it again on each
        /// pointer move.
        /// </summary>
        private Arrangement previewArrangement;

        /// <summary>
        /// Execute ends with "No changes made" until a move has been finished.
        /// </summary>
        private bool edited = false;

        /// <summary>
        /// Same mode scheme as the arc command: Selection until an arrangement loads, then
        /// Basepoint, so StepComplete commits.
        /// </summary>
        public EditArrangementCircle(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "editarrangementcircle";
            DisplayName = "Edit Circle Arrangement";
            Description = "Edit circle arrangement control points";

            Summary = "Edit Circle Arrangement allows you to reposition the " +
                "circle center or edge point after a circle arrangement has been placed. " +
                "Pick a handle (red triangle), then pick its new position. " +
                "Right-click or Enter to commit all edits.";

            InputMode = InputMode.Selection;

            SelectableTypes = new List<Type> { typeof(Arrangement) };

            CanRightClickRepeat = true;
        }

        /// <summary>
        /// Loads an already selected circle arrangement and draws its handles, or asks for a
        /// selection.
        /// </summary>
        public override void Start()
        {
            if (!TryLoadArrangement())
            {
                OnStatusChanged(new DesignerCommandStatus("Select a circle arrangement to edit"));
                return;
            }

            OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
        }

        /// <summary>
        /// Only the CircleByQuantity strategy is accepted; an empty selection, or one without an
        /// Arrangement, returns false and keeps the command open.
        /// </summary>
        private bool TryLoadArrangement()
        {
            if (SelectedEntities == null || !SelectedEntities.Any())
                return false;

            var arr = SelectedEntities.OfType<Arrangement>().FirstOrDefault();
            if (arr == null)
                return false;

            if (arr.StrategyTypeName != "CircleByQuantity")
            {
                OnEnded(new DesignerCommandResult { Success = false, Status = "Selected arrangement is not a circle arrangement." });
                return false;
            }

            toEdit = arr;

            // Load working copies of circle settings
            workingCenter = arr.Settings.CircleCenter;
            workingEdgePt = arr.Settings.CircleEdgePt;

            // Make a preview clone
            previewArrangement = arr.Copy<Arrangement>();

            InputMode = InputMode.Basepoint;

            var change = new EntityChange();
            // The original is listed as removed in the status change; Cancel sends it back as
            // added.
            change.TrackRemoved(new List<IEntity> { toEdit });

            OnStatusChanged(new DesignerCommandStatus("Pick a handle to edit (center/edge)", change));

            return true;
        }

        /// <summary>
        /// Handles are built in the order center, edge, skipping nulls, which matches the switch
        /// cases when both are set.
        /// </summary>
        private XYZ[] GetHandlePoints()
        {
            var pts = new List<XYZ>();
            if (workingCenter.HasValue) pts.Add(workingCenter.Value);
            if (workingEdgePt.HasValue) pts.Add(workingEdgePt.Value);
            return pts.ToArray();
        }

        /// <summary>
        /// Sends the original back as added only while it is still loaded and uncommitted.
        /// </summary>
        public override void Cancel()
        {
            if (toEdit != null)
            {
                var change = new EntityChange();
                change.TrackAdded(new List<IEntity> { toEdit });

                OnStatusChanged(new DesignerCommandStatus("", change));
            }

            base.Cancel();
        }

        /// <summary>
        /// Loads in Selection mode, otherwise commits; returns true either way.
        /// </summary>
        public override bool StepComplete()
        {
            if (InputMode == InputMode.Selection)
            {
                TryLoadArrangement();
                return true;
            }

            // Right-click / Enter: commit the edit and end the command.
            Execute();
            return true;
        }

        /// <summary>
        /// Writes the center and edge point back, rebuilds the perimeter as a circle, regenerates
        /// the arrangement and commits one named change. With nothing loaded or nothing moved, it
        /// ends unsuccessfully.
        /// </summary>
        private void Execute()
        {
            if (toEdit == null || !edited)
            {
                OnEnded(new DesignerCommandResult { Success = false, Status = "No changes made" });
                return;
            }

            toEdit.Settings.CircleCenter = workingCenter;
            toEdit.Settings.CircleEdgePt = workingEdgePt;

            // Update perimeter from circle settings (64 segments for smooth circle)
            if (workingCenter.HasValue && workingEdgePt.HasValue)
            {
                // The radius is the 3D distance from the center to the edge point, but the circle
                // is drawn flat at the center's Z. Example: center (0,0,0) and edge (3,4,0) give
                // radius 5, and the first perimeter point is (5,0,0).
                toEdit.Perimeter = BuildCirclePolyline(
                    workingCenter.Value,
                    XYZ.Distance(workingCenter.Value, workingEdgePt.Value),
                    64);
            }

            // Force regeneration
            toEdit.Generate(project, null, null, null);

            var change = new EntityChange("Edit Circle Arrangement");
            change.TrackChanged(new List<IEntity> { toEdit });

            var entityChange = project.CommitChange(change);

            // Clearing toEdit ends further picks and keeps Cancel from re-adding the entity.
            toEdit = null;

            OnEnded(new DesignerCommandResult
            {
                Success = true,
                Status = "Circle arrangement edited",
                Entities = entityChange
            });
        }

        /// <summary>
        /// The same two-step cycle as the arc command, over two handles: the first click selects
        /// the nearest handle, and the second writes the snapped position. It returns false on
        /// every path.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            if (toEdit == null) return false;

            var handles = GetHandlePoints();

            if (!pickedVertex.HasValue)
            {
                // Copies the camera extents into the shared snap settings and builds local
                // endpoint-snap settings for the handle search.
                ObjectSnap.Settings.WindowExtents = point.CameraExtents;
                SnapSettings settings = new SnapSettings(false)
                {
                    EndPoint = true,
                    Enabled = true,
                    WindowExtents = ObjectSnap.Settings.WindowExtents
                };

                var vertexSnap = SnapOnVertexArray.GetSnap(
                    point.Point, point.PickOrigin, point.PickDirection,
                    toEdit.Id,
                    handles,
                    new List<IDrawingEntity>(), new List<XYZ>(),
                    settings, false);

                if (vertexSnap != null && vertexSnap.PointType != PickPointType.None)
                {
                    pickedVertex = vertexSnap.Point;

                    // Example: center (0,0,0), edge (5,0,0) and a snap at (4.8,0,0) give distances
                    // 4.8 and 0.2, so index 1 (edge) is chosen; ties keep the earlier index.
                    pickedVertexIndex = -1;
                    var minDist = double.MaxValue;
                    for (int i = 0; i < handles.Length; i++)
                    {
                        var d = XYZ.Distance(handles[i], vertexSnap.Point);
                        if (d < minDist)
                        {
                            minDist = d;
                            pickedVertexIndex = i;
                        }
                    }

                    OnStatusChanged(new DesignerCommandStatus("Pick new position for handle"));
                }
                else
                {
                    OnStatusChanged(new DesignerCommandStatus("Pick a handle (red triangle)"));
                }
            }
            else
            {
                // Second pick: move the picked handle to the new snapped position.
                var snap = GetSnap(point, null, -1, -1, false, null);
                var newPos = snap.Point;

                // An index that matches no case leaves both working values unchanged.
                switch (pickedVertexIndex)
                {
                    case 0:
                        workingCenter = newPos;
                        break;
                    case 1:
                        workingEdgePt = newPos;
                        break;
                }

                edited = true;

                // The clone gets the new settings before Generate, so a swallowed generation error
                // still leaves the new control points on it.
                if (previewArrangement != null)
                {
                    previewArrangement.Settings.CircleCenter = workingCenter;
                    previewArrangement.Settings.CircleEdgePt = workingEdgePt;
                    try
                    {
                        previewArrangement.Generate(project, null, null, null);
                    }
                    catch
                    {
                        // ignore preview generation errors
                    }
                }

                // Returns to handle picking so another handle can be moved before the commit.
                pickedVertex = null;
                pickedVertexIndex = -1;

                OnStatusChanged(new DesignerCommandStatus("Pick another handle or right-click to commit"));
            }

            return false;
        }

        /// <summary>
        /// Mirrors the arc preview without the guide line: while a handle is held, a per-call copy
        /// of the clone follows the snapped pointer; otherwise the clone and its red handles are
        /// drawn.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var list = new List<IDrawingEntity>();

            var handles = GetHandlePoints();

            if (pickedVertex.HasValue && pickedVertexIndex >= 0 && previewArrangement != null)
            {
                // While moving a particular handle: render preview with handle at snapped position.
                var newPos = GetSnap(point, null, -1, -1, false, null).Point;

                XYZ? previewCenter = workingCenter;
                XYZ? previewEdgePt = workingEdgePt;
                switch (pickedVertexIndex)
                {
                    case 0: previewCenter = newPos; break;
                    case 1: previewEdgePt = newPos; break;
                }

                // A fresh copy per call keeps the clone and the working values untouched during
                // hover.
                var arrClone = previewArrangement.Copy<Arrangement>();
                arrClone.Settings.CircleCenter = previewCenter;
                arrClone.Settings.CircleEdgePt = previewEdgePt;
                try
                {
                    arrClone.Generate(project, null, null, null);
                }
                catch
                {
                    // leave arrangement as-is
                }
                list.Add(arrClone);

                // Preview-side handles
                for (int i = 0; i < new[] { previewCenter, previewEdgePt }.Length; i++)
                {
                    var p = new[] { previewCenter, previewEdgePt }[i];
                    if (p.HasValue)
                    {
                        list.Add(new DomainData.DrawingEntity.Point(drawingId)
                        {
                            Location = p.Value,
                            Color = (i == pickedVertexIndex) ? Color.Cyan : Color.Red,
                            Style = DomainData.DrawingEntity.Point.PointStyle.PointIcon45
                        });
                    }
                }

                list.AddRange(GetSnapPreview(GetSnap(point, null, -1, -1, false, null)));
            }
            else
            {
                // Idle branch: no handle is held, so the clone is shown as last regenerated.
                if (previewArrangement != null)
                    list.Add(previewArrangement);

                foreach (var handle in handles)
                {
                    list.Add(new DomainData.DrawingEntity.Point(drawingId)
                    {
                        Location = handle,
                        Color = Color.Red,
                        Style = DomainData.DrawingEntity.Point.PointStyle.PointIcon45
                    });
                }

                // Snaps against the handles with the shared settings, falling back to the general
                // GetSnap when there are no handles or no result.
                var vertexSnap = handles.Length > 0
                    ? SnapOnVertexArray.GetSnap(
                        point.Point, point.PickOrigin, point.PickDirection,
                        toEdit?.Id ?? Guid.Empty,
                        handles,
                        new List<IDrawingEntity>(), new List<XYZ>(),
                        ObjectSnap.Settings, false)
                    : null;

                if (vertexSnap == null)
                    vertexSnap = GetSnap(point, null, -1, -1, false, null);

                list.AddRange(GetSnapPreview(vertexSnap));
            }

            return new DesignerCommandPreview("Edit circle handles", list.ToArray());
        }

        /// <summary>
        /// Returns segments+1 points counterclockwise from +X in the XY plane at the center's Z;
        /// the point at angle 2π repeats the first, which closes the loop. Example: segments 4,
        /// radius 2 and center (1,1,0) give roughly (3,1), (1,3), (-1,1), (1,-1) and (3,1).
        /// </summary>
        private static XYZ[] BuildCirclePolyline(XYZ center, double radius, int segments = 64)
        {
            var pts = new List<XYZ>();
            for (int i = 0; i <= segments; i++)
            {
                var angle = 2 * Math.PI * i / segments;
                pts.Add(new XYZ(center.X + radius * Math.Cos(angle),
                                center.Y + radius * Math.Sin(angle),
                                center.Z));
            }
            return pts.ToArray();
        }
    }
}
