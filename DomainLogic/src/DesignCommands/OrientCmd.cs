/*
 * Runs an interactive 3D rotation of selected block inserts about a picked pivot point. The
 * command moves from Selection to Basepoint input: the first point pins the pivot, makes
 * index-aligned copies of the selection as preview entities and hides the originals, and later
 * points start a drag on whichever of three axis circles the cursor snaps to. During a drag, each
 * preview frame measures the signed angle swept around that axis and snaps it. It then rebuilds
 * the previews from a drag-start snapshot and mirrors the result into the LiveOrientProps angles;
 * angles typed into those properties flow back as pending deltas. Execute copies preview
 * basepoints and orientations onto the originals and commits one project change, while Cancel and
 * reselection give the hidden originals back their recorded visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using DomainLogic.DesignCommands.Properties;

namespace DomainLogic.DesignCommands
{
    internal class OrientCmd : BaseDesignCmd
    {
        /// <summary>
        /// Selects which circle is hovered or dragged; none means no circle is under the cursor,
        /// and every switch below treats it as a zero rotation or a Z normal.
        /// </summary>
        internal enum AxisChoice
        {
            none,
            orient,
            tilt,
            roll,
        }

        /// <summary>
        /// Null until the first point pick or a persisted pivot parameter; most preview and commit
        /// paths bail out while it is unset.
        /// </summary>
        internal XYZ? pivot = null;

        private bool dragging;
        /// <summary>
        /// Vector from the pivot to the snapped point on the grabbed circle at drag start; it is
        /// the zero-angle reference for the swept angle.
        /// </summary>
        private XYZ? startVector;
        /// <summary>
        /// While not dragging, this follows the hovered circle each preview frame; during a drag it
        /// stays fixed on the grabbed axis.
        /// </summary>
        internal AxisChoice matchAxis = AxisChoice.none;
        /// <summary>
        /// Copies of SelectedEntities in the same order, so index i of both arrays refers to the
        /// same entity when Execute pairs them.
        /// </summary>
        internal IDrawingEntity[] previewEntities;
        /// <summary>
        /// Preview insert state keyed by Id, taken when a drag begins and cleared on mouse up, so
        /// every frame of one drag starts from the same pose.
        /// </summary>
        readonly Dictionary<Guid, (XYZ basepoint, OrientationMatrix orientation)> dragStartSnapshot = new Dictionary<Guid, (XYZ basepoint, OrientationMatrix orientation)>();
        /// <summary>
        /// Two selected inserts whose angle on an axis differs by more than this many degrees make
        /// that axis seed as 0.
        /// </summary>
        private const double SeedAngleToleranceDegrees = 0.1;
        /// <summary>
        /// Degree angles already reflected in the preview entities; the difference from the
        /// property angles is the rotation still to apply.
        /// </summary>
        private (double orient, double tilt, double roll) appliedAngles;
        /// <summary>
        /// Property angles captured at drag start; a drag writes baseline plus its own delta, so
        /// deltas never stack within one drag.
        /// </summary>
        private (double orient, double tilt, double roll) dragStartAngles;
        /// <summary>
        /// True only when hiding actually tracked a change, which gates the restore path.
        /// </summary>
        private bool originalsHidden;

        /// <summary>
        /// Latest circle geometry per axis, refreshed every preview frame and hit-tested by
        /// GetSnapAxis; it is empty until the first frame after the pivot is set.
        /// </summary>
        internal readonly Dictionary<AxisChoice, Polyline3> orientLines = new Dictionary<AxisChoice, Polyline3>();

        /// <summary>
        /// Circle radius in drawing units; the sweep wedge reuses the grab vector's length, so it
        /// reaches the circle.
        /// </summary>
        readonly double lineRadius = 3;
        /// <summary>
        /// Angle snap step in degrees, refreshed from LiveOrientProps.SnapTo; zero or negative
        /// disables snapping.
        /// </summary>
        int snapIncrement = 5;
        /// <summary>
        /// Overwritten by BuildAxisCircle with a translucent copy of the active circle's color, so
        /// the circles must be built before the wedge in a frame.
        /// </summary>
        System.Drawing.Color sweepColor = Color.Yellow;

        public OrientCmd(DomainData.Project.IProjectData project, Guid drawingId)
            : base(project, drawingId)
        {
            Name = "orient";
            DisplayName = "Rotate About Point";
            Description = "Rotate selected entities about a pivot in 3D";
            Summary = "Rotate selected luminaires and product inserts in 3D about a user-picked pivot point. " +
                      "Select the entities to rotate (or pre-select), pick a pivot point, then drag one of " +
                      "the three colored axis circles at the pivot to set an angle: green = world Z (orient), " +
                      "red = world X (tilt), blue = world Y (roll). The same rotation is applied to every " +
                      "selected entity, preserving their relative positions. Right-click or press Escape to commit.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey>();
            CanRightClickRepeat = true;

            // Only these two insert types can be picked; rotation itself only touches entities
            // that are BlockInsert.
            SelectableTypes = new List<Type>
            {
                typeof(BlockInsert),
                typeof(ProductInsert),
            };

            DisallowPlaceholders = true;
            // Carries the target orient, tilt and roll angles and the snap step shared with the
            // property panel.
            DefaultProperties = new LiveOrientProps("Rotate");
        }

        /// <summary>
        /// Build a per-axis delta-only OrientationMatrix.  The drag state is the delta angle, not
        /// the running total, so the matrix is a fresh per-axis rotation each frame.
        /// </summary>
        internal static OrientationMatrix MakeAxisDelta(AxisChoice axis, double angleRad)
        {
            // Any axis other than the three named ones yields a zero rotation.
            switch (axis)
            {
                case AxisChoice.orient: return new OrientationMatrix(angleRad, 0.0, 0.0);
                case AxisChoice.tilt: return new OrientationMatrix(0.0, angleRad, 0.0);
                case AxisChoice.roll: return new OrientationMatrix(0.0, 0.0, angleRad);
                default: return new OrientationMatrix(0.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Each normal is perpendicular to the plane of the matching circle built in
        /// BuildAxisCircle: Z for the XY circle, X for the YZ circle, Y for the XZ circle.
        /// </summary>
        static XYZ AxisNormal(AxisChoice axis)
        {
            switch (axis)
            {
                case AxisChoice.orient: return new XYZ(0.0, 0.0, 1.0);
                case AxisChoice.tilt: return new XYZ(1.0, 0.0, 0.0);
                case AxisChoice.roll: return new XYZ(0.0, 1.0, 0.0);
                default: return new XYZ(0.0, 0.0, 1.0);
            }
        }

        public override void Start()
        {
            // A pre-selection skips the Selection step and goes straight to picking the pivot.
            if (SelectedEntities != null && SelectedEntities.Any())
            {
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Select pivot point for rotation"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select Visual entities to rotate"));
            }
        }

        public override bool StepComplete()
        {
            // Finishing an empty selection goes to Execute, which ends the command with a failure
            // status because there is no pivot or preview.
            if (InputMode == InputMode.Selection)
            {
                if (SelectedEntities == null || !SelectedEntities.Any())
                {
                    Execute();
                    return true;
                }
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Select pivot point for rotation"));
                return true;
            }
            // In any later input mode, completing the step commits whatever the preview currently
            // shows.
            Execute();
            return true;
        }

        /// <summary>
        /// Takes the pivot from the persisted parameters, when a <c>pivot</c> entry is present.
        /// </summary>
        public override void ApplyParameters(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            if (parameters == null) return;
            // Entries of any other type are ignored, leaving the pivot unchanged.
            if (parameters.TryGetValue("pivot", out var p) && p is XYZ v)
            {
                pivot = v;
            }
        }

        public override bool PointSelected(RawPickData point)
        {
            // Points are only meaningful once the command is in pivot and drag mode.
            if (InputMode == InputMode.Selection) return false;

            if (!pivot.HasValue)
            {
                // First click: pin the pivot and stay live so the user
                // can then drag any axis to set the rotation without a second click.
                PickPointData pivotSnap = GetSnap(point);
                pivot = pivotSnap.Point;
                // The order matters: previews must exist before the pending property delta is
                // applied to them, and the originals are hidden only after being copied.
                UpdateWorkplane(pivotSnap, point);
                EnsurePreviewEntities();
                ApplyPendingPropertyDeltaIfReady();
                HideOriginalsForPreview();
                OnStatusChanged(new DesignerCommandStatus("Drag a colored circle to rotate. Right-click to finish."));
                return true;
            }

            // Subsequent click: see if the cursor selects an axis to drive
            (XYZ vector, AxisChoice axis) = GetSnapAxis(point);
            if (axis != AxisChoice.none)
            {
                dragging = true;
                startVector = vector;
                matchAxis = axis;
                // Both snapshots are taken at press time so every drag frame is measured against
                // the pose and angles at the start of this drag.
                SnapshotPreviewState();
                BeginDragPropertySnapshot();
                return true;
            }
            return false;
        }

        public override bool PreviewMouseUp(RawPickData point)
        {
            // Dropping the snapshot here means the next drag snapshots the already-rotated
            // preview, so separate drags accumulate.
            dragging = false;
            startVector = null;
            matchAxis = AxisChoice.none;
            dragStartSnapshot.Clear();
            return false;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // Before the pivot exists, only the cursor snap marker is drawn.
            if (!pivot.HasValue || previewEntities == null)
            {
                PickPointData snap = GetSnap(point);
                return new DesignerCommandPreview("", GetSnapPreview(snap));
            }

            List<IDrawingEntity> outPoints = new List<IDrawingEntity>();

            // Hover over the three axis circles to pick which axis drag will orbit; the active
            // (matched) circle is rendered thicker and a sweep wedge appears at the pivot.
            if (!dragging)
            {
                (_, AxisChoice hover) = GetSnapAxis(point);
                matchAxis = hover;
            }

            // Circles are rebuilt every frame around the current pivot and stored so hit-testing
            // uses exactly what was drawn; building them also sets sweepColor for the active axis.
            Polyline3 orientCircle = BuildAxisCircle(AxisChoice.orient);
            if (orientCircle != null)
            {
                orientLines[AxisChoice.orient] = orientCircle;
                outPoints.Add(orientCircle);
            }
            Polyline3 tiltCircle = BuildAxisCircle(AxisChoice.tilt);
            if (tiltCircle != null)
            {
                orientLines[AxisChoice.tilt] = tiltCircle;
                outPoints.Add(tiltCircle);
            }
            Polyline3 rollCircle = BuildAxisCircle(AxisChoice.roll);
            if (rollCircle != null)
            {
                orientLines[AxisChoice.roll] = rollCircle;
                outPoints.Add(rollCircle);
            }

            // Each drag-frame restores the pre-drag positions and reapplies the delta from
            // scratch instead of composing a per-frame delta onto the previous frame's result.
            if (dragging && startVector.HasValue && matchAxis != AxisChoice.none && pivot.HasValue)
            {
                XYZ normal = AxisNormal(matchAxis);
                // The projected point lies on the plane through the pivot with the axis normal;
                // subtracting the pivot gives a direction in that plane, and normalizing is
                // skipped for a zero vector.
                XYZ currentVector = new XYZ();
                ThreeD.ProjectRayOntoPlane(point.PickOrigin, point.PickDirection, pivot.Value, normal, out currentVector);
                XYZ normalized = currentVector - pivot.Value;
                if (normalized.Magnitude > 0.0) normalized.Normalize();

                // The angle is unsigned, so the cross product's side of the normal gives its sign.
                // For example, with startVector +X, the cursor at +Y and normal +Z, the cross is
                // +Z, the dot is positive and the rotation stays positive.
                double rotation = ThreeD.AngleBetweenVectors(startVector.Value, normalized);
                XYZ cross = XYZ.CrossProduct(startVector.Value, normalized);
                int sign = (XYZ.DotProduct(normal, cross) < 0) ? -1 : 1;
                rotation *= sign;

                if (DefaultProperties is LiveOrientProps preOrient)
                {
                    snapIncrement = preOrient.SnapTo;
                    // With the default 5 degrees, a raw angle of 0.12 rad (about 6.9 degrees)
                    // becomes one increment, 0.0873 rad.
                    rotation = SnapAngle(rotation, snapIncrement);
                }

                // The matrix and property sync use the negated angle, while the wedge and status
                // text use the unnegated one.
                OrientationMatrix deltaMatrix = MakeAxisDelta(matchAxis, -rotation);
                SyncPropertiesFromDragForPreview(matchAxis, -rotation);
                ApplyDragDeltaToPreview(deltaMatrix);

                List<XYZ> points = new List<XYZ> { pivot.Value };
                // The pivot plus ten arc points form a fan polygon showing the swept wedge;
                // ValidVerticies gates whether it is drawn, such as for a zero sweep.
                points.AddRange(GetArcPoints(startVector.Value, rotation, normal, pivot.Value));
                if (Polyline3.ValidVerticies(points))
                {
                    var mesh = new Polygon(points, drawingId) { Color = sweepColor };
                    outPoints.Add(mesh);
                }

                // The cast truncates toward zero, so -4.9 degrees shows as -4.
                OnStatusChanged(new DesignerCommandStatus($"Angle: {(int)(rotation / (System.Math.PI / 180))} ({matchAxis})"));
            }

            outPoints.AddRange(previewEntities);
            if (pivot.HasValue)
            {
                outPoints.Add(new DomainData.DrawingEntity.Point(drawingId)
                {
                    Location = pivot.Value,
                    Color = Color.Yellow,
                    Style = DomainData.DrawingEntity.Point.PointStyle.Crosshair,
                    IsUIDrawingEntity = true,
                });
            }
            return new DesignerCommandPreview(Name, outPoints.ToArray());
        }

        public override List<Guid> EntitiesSelected(IList<IDrawingEntity> selected)
        {
            // Hidden originals get their recorded visibility back first. Then all pivot, preview
            // and drag state is cleared, so the next point pick starts a fresh pivot with new
            // copies.
            RestoreOriginalVisibility();
            List<Guid> createdIds = base.EntitiesSelected(selected);
            previewEntities = null;
            dragStartSnapshot.Clear();
            pivot = null;
            dragging = false;
            startVector = null;
            matchAxis = AxisChoice.none;
            // The property angles are reseeded from the new selection so typed angles start from
            // the entities' current values.
            SeedPropertiesFromSelection();
            return createdIds;
        }

        public override void RestoreCommandProperties(BaseCmdProperties props)
        {
            base.RestoreCommandProperties(props);
            if (props is LiveOrientProps orientProps)
            {
                snapIncrement = orientProps.SnapTo;
                // New property values may differ from appliedAngles; the difference is applied to
                // the preview right away when a pivot and previews exist.
                ApplyPendingPropertyDeltaIfReady();
            }
        }

        public override void Cancel()
        {
            RestoreOriginalVisibility();
            dragging = false;
            startVector = null;
            matchAxis = AxisChoice.none;
            dragStartSnapshot.Clear();
            base.Cancel();
        }

        public void Execute()
        {
            ResetWorkplane();

            // Every precondition for a commit: a pivot, previews and a non-empty selection;
            // otherwise the command ends unsuccessfully with the originals' visibility restored.
            if (!pivot.HasValue
                || previewEntities == null
                || SelectedEntities == null
                || !SelectedEntities.Any())
            {
                RestoreOriginalVisibility();
                OnEnded(new DesignerCommandResult
                {
                    Status = DisallowedTypesSelected
                        ? "No editable entities selected to rotate"
                        : "No rotation to apply",
                    Success = false,
                    Entities = null,
                });
                return;
            }

            // Verify at least one rotation actually happened.
            bool anyChange = false;
            // Index pairing relies on EnsurePreviewEntities copying in selection order; the
            // minimum guards against the two arrays differing in length.
            int count = System.Math.Min(SelectedEntities.Count, previewEntities.Length);
            for (int i = 0; i < count; i++)
            {
                if (SelectedEntities[i] is BlockInsert orig
                    && previewEntities[i] is BlockInsert prev
                    && (orig.Basepoint != prev.Basepoint || !orig.OrientationMatrix.Equals(prev.OrientationMatrix)))
                {
                    anyChange = true;
                    break;
                }
            }
            if (!anyChange)
            {
                RestoreOriginalVisibility();
                OnEnded(new DesignerCommandResult
                {
                    Status = "No rotation applied",
                    Success = false,
                    Entities = null,
                });
                return;
            }

            var change = new DomainData.Project.EntityChange { Label = "Rotated" };
            for (int i = 0; i < count; i++)
            {
                if (!(SelectedEntities[i] is BlockInsert originalAsInsert)) continue;
                if (!(previewEntities[i] is BlockInsert preview)) continue;
                // The originals were hidden for the preview, so they are made visible directly
                // before their pose is overwritten with the preview's.
                originalAsInsert.IsVisible = true;
                originalAsInsert.Basepoint = preview.Basepoint;
                originalAsInsert.OrientationMatrix = preview.OrientationMatrix;
                change.TrackChanged(new List<DomainData.Entity.IEntity> { originalAsInsert });
            }
            // The visibility snapshot is dropped and the flag cleared because visibility was set
            // above; a later restore would otherwise undo it.
            selectedVisibilitySnapshot.Clear();
            originalsHidden = false;
            var result = project.CommitChange(change);
            OnEnded(new DesignerCommandResult
            {
                Status = "Entities Rotated",
                Success = true,
                Entities = result,
            });
        }

        internal void EnsurePreviewEntities()
        {
            // Idempotent: existing previews survive so their accumulated rotation is not lost;
            // there is nothing to copy without a selection.
            if (previewEntities != null) return;
            if (SelectedEntities == null) return;
            previewEntities = (from e in SelectedEntities select e.Copy()).ToArray();
            foreach (var entity in previewEntities.OfType<BaseDrawingEntity>())
            {
                // The copies are forced visible so they still render after their originals are
                // hidden.
                entity.IsVisible = true;
            }
        }

        internal void SnapshotPreviewState()
        {
            // Cleared first so entries from an earlier drag can't be reused; only BlockInsert
            // previews are recorded.
            dragStartSnapshot.Clear();
            if (previewEntities == null) return;
            foreach (var e in previewEntities)
            {
                if (!(e is BlockInsert insert)) continue;
                dragStartSnapshot[insert.Id] = (insert.Basepoint, insert.OrientationMatrix);
            }
        }

        // Apply the cumulative delta to every preview entity, rebuilding from the drag-start
        // snapshot each frame so the matrix never accumulates floating-point drift.
        internal void ApplyDragDeltaToPreview(OrientationMatrix delta)
        {
            if (previewEntities == null || !pivot.HasValue) return;
            foreach (var e in previewEntities)
            {
                if (!(e is BlockInsert insert)) continue;
                // Inserts missing from the snapshot are left as they are for this frame.
                if (!dragStartSnapshot.TryGetValue(insert.Id, out var start)) continue;
                insert.Basepoint = start.basepoint;
                insert.OrientationMatrix = start.orientation;
                // Resetting basepoint and matrix before Rotate makes the result depend only on the
                // total drag delta, not on how many frames ran.
                insert.Rotate(pivot.Value, delta);
            }
        }

        private Polyline3 BuildAxisCircle(AxisChoice axis)
        {
            if (!pivot.HasValue) return null;
            var points = new List<XYZ>();
            // Inactive circles are thin and dash-dot; the matched axis switches to a width of 2
            // and a continuous line below.
            int lineWidth = 1;
            const int color_opacity = 100;
            const int segments = 90;
            DomainData.DrawingEntity.LineStyle.DashPattern pattern = DomainData.DrawingEntity.LineStyle.DashPattern.DashDot;

            Color color;
            switch (axis)
            {
                case AxisChoice.orient:
                    color = Color.FromArgb(255, (int)Color.FromArgb(255, 56, 142, 60).R, (int)Color.FromArgb(255, 56, 142, 60).G, (int)Color.FromArgb(255, 56, 142, 60).B);
                    // A step of pi/90 is 2 degrees, giving about 180 vertices per circle in the XY
                    // plane around the pivot.
                    for (double th = 0; th < 2 * System.Math.PI; th += Math.PI / segments)
                    {
                        points.Add(new XYZ(System.Math.Cos(th) * lineRadius, System.Math.Sin(th) * lineRadius, 0.0) + pivot.Value);
                    }
                    break;
                case AxisChoice.tilt:
                    color = Color.FromArgb(255, (int)Color.FromArgb(255, 211, 47, 47).R, (int)Color.FromArgb(255, 211, 47, 47).G, (int)Color.FromArgb(255, 211, 47, 47).B);
                    for (double th = 0; th < 2 * System.Math.PI; th += Math.PI / segments)
                    {
                        // The tilt circle lies in the YZ plane, matching the X normal from
                        // AxisNormal.
                        points.Add(new XYZ(0.0, System.Math.Cos(th) * lineRadius, System.Math.Sin(th) * lineRadius) + pivot.Value);
                    }
                    break;
                case AxisChoice.roll:
                    color = Color.FromArgb(255, (int)Color.FromArgb(255, 30, 136, 229).R, (int)Color.FromArgb(255, 30, 136, 229).G, (int)Color.FromArgb(255, 30, 136, 229).B);
                    for (double th = 0; th < 2 * System.Math.PI; th += Math.PI / segments)
                    {
                        // The roll circle lies in the XZ plane, matching the Y normal from
                        // AxisNormal.
                        points.Add(new XYZ(System.Math.Cos(th) * lineRadius, 0.0, System.Math.Sin(th) * lineRadius) + pivot.Value);
                    }
                    break;
                default:
                    return null;
            }

            if (matchAxis == axis)
            {
                lineWidth = 2;
                pattern = DomainData.DrawingEntity.LineStyle.DashPattern.Continuous;
                // An alpha of 100 out of 255 makes the sweep wedge a translucent copy of the
                // active circle color.
                sweepColor = Color.FromArgb(color_opacity, (int)color.R, (int)color.G, (int)color.B);
            }

            return new Polyline3(points.ToArray(), drawingId, color)
            {
                Style = new DomainData.DrawingEntity.LineStyle(lineWidth, pattern),
                IsUIDrawingEntity = true
            };
        }

        public (XYZ vector, AxisChoice AxisMatch) GetSnapAxis(RawPickData point)
        {
            double snapDis = double.MaxValue;
            // This local shadows the field of the same name; this method reports its result and
            // never sets the field.
            AxisChoice matchAxis = AxisChoice.none;
            XYZ delta = new XYZ();

            // The snap settings get the current camera extents before the circle vertices are
            // tested.
            this.ObjectSnap.Settings.WindowExtents = point.CameraExtents;
            foreach (var pairValue in orientLines)
            {
                PickPointData snap = DomainLogic.ObjectSnap.OnEntity.SnapOnVertexArray.GetSnap(
                    point.Point,
                    point.PickOrigin,
                    point.PickDirection,
                    pairValue.Value.Id,
                    pairValue.Value.Vertices,
                    new List<IDrawingEntity>(),
                    new List<XYZ>(),
                    this.ObjectSnap.Settings,
                    false
                );
                // Among circles that snap, the one with the smallest match distance wins; ties
                // keep the first circle enumerated.
                if (pivot.HasValue && snap != null && snap.PointType != PickPointType.None && snap.MatchDistance < snapDis)
                {
                    matchAxis = pairValue.Key;
                    // The returned vector keeps the circle's length, about lineRadius, rather than
                    // being normalized.
                    delta = snap.Point - pivot.Value;
                    snapDis = snap.MatchDistance;
                }
            }

            return (delta, matchAxis);
        }

        private static List<XYZ> GetArcPoints(XYZ A, double angle, XYZ axis, XYZ offset)
        {
            List<XYZ> sweepPoints = new List<XYZ>();
            // The length is kept so the arc is drawn at the grab distance from the pivot while the
            // rotation works on a unit vector.
            double mag = A.Magnitude;
            A = XYZ.Normalize(A);
            const int segments = 9;
            axis = XYZ.Normalize(axis);

            // Ten points from 0 to the full angle inclusive; for 45 degrees they are 5 degrees
            // apart.
            for (int i = 0; i <= segments; ++i)
            {
                double theta = ((float)i / (float)segments) * angle;
                XYZ result = RotateVector(A, axis, theta);

                sweepPoints.Add((result * mag) + offset);
            }
            return sweepPoints;
        }

        private static XYZ RotateVector(XYZ v, XYZ axis, double angle)
        {
            // Rodrigues' rotation formula; it assumes a unit axis, which GetArcPoints provides by
            // normalizing.
            return v * Math.Cos(angle) + (XYZ.CrossProduct(axis, v) * Math.Sin(angle)) + axis * (XYZ.DotProduct(axis, v) * (1 - Math.Cos(angle)));
        }

        static double SnapAngle(double angle, double increment)
        {
            // The increment arrives in degrees and is converted to radians before the guard, so 0
            // or negative returns the angle unsnapped.
            increment *= Math.PI / 180;
            if (increment <= 0) return angle;
            // Math.Round defaults to round-half-to-even, so an angle exactly halfway between two
            // steps goes to the even multiple.
            return Math.Round(angle / increment) * increment;
        }

        private void SeedPropertiesFromSelection()
        {
            if (SelectedEntities == null || !SelectedEntities.Any())
            {
                // With no selection, the targets and applied angles both reset to 0, so no pending
                // delta exists.
                SetTargetAngles(0.0, 0.0, 0.0);
                appliedAngles = GetTargetAngles();
                return;
            }

            var inserts = SelectedEntities.OfType<BlockInsert>().ToArray();
            if (!inserts.Any())
            {
                // Non-BlockInsert selections leave the current property angles as they are.
                return;
            }

            double orientation = SeedAxis(inserts.Select(x => x.Orientation));
            double tilt = SeedAxis(inserts.Select(x => x.Tilt));
            double roll = SeedAxis(inserts.Select(x => x.Roll));

            // appliedAngles is set equal to the targets so seeding itself never rotates the
            // preview.
            SetTargetAngles(orientation, tilt, roll);
            appliedAngles = GetTargetAngles();
        }

        private static double SeedAxis(IEnumerable<double> values)
        {
            double[] sequence = values.ToArray();
            if (sequence.Length == 0)
            {
                return 0.0;
            }

            // For example, 359.95 and -0.02 are 0.03 degrees apart circularly, within tolerance,
            // so 359.95 is returned; 10 and 20 differ, so the axis seeds as 0.
            double first = NormalizeDegrees(sequence[0]);
            foreach (double value in sequence.Skip(1))
            {
                if (Math.Abs(CircularDeltaDegrees(first, value)) > SeedAngleToleranceDegrees)
                {
                    return 0.0;
                }
            }

            return first;
        }

        private void ApplyPendingPropertyDeltaIfReady()
        {
            if (!pivot.HasValue || previewEntities == null)
            {
                return;
            }

            var target = GetTargetAngles();
            double orientDelta = CircularDeltaDegrees(appliedAngles.orient, target.orient);
            double tiltDelta = CircularDeltaDegrees(appliedAngles.tilt, target.tilt);
            double rollDelta = CircularDeltaDegrees(appliedAngles.roll, target.roll);

            // double.Epsilon is the smallest positive double, so this only accepts deltas that are
            // effectively exactly zero.
            if (Math.Abs(orientDelta) <= double.Epsilon
                && Math.Abs(tiltDelta) <= double.Epsilon
                && Math.Abs(rollDelta) <= double.Epsilon)
            {
                appliedAngles = target;
                return;
            }

            // The pending change goes on top of the current preview pose rather than a snapshot,
            // which is why appliedAngles must advance afterwards.
            OrientationMatrix pendingDelta = new OrientationMatrix(
                orientDelta * (Math.PI / 180.0),
                tiltDelta * (Math.PI / 180.0),
                rollDelta * (Math.PI / 180.0)
            );

            foreach (var e in previewEntities)
            {
                if (!(e is BlockInsert insert))
                {
                    continue;
                }
                // Each insert turns about the shared pivot, so relative positions among the
                // selection are kept.
                insert.Rotate(pivot.Value, pendingDelta);
            }

            appliedAngles = target;
        }

        internal void BeginDragPropertySnapshot()
        {
            // Taken when a drag starts so SyncPropertiesFromDragForPreview always adds to the same
            // baseline.
            dragStartAngles = GetTargetAngles();
        }

        internal void SyncPropertiesFromDragForPreview(AxisChoice axis, double angleRad)
        {
            double deltaDegrees = angleRad / (Math.PI / 180.0);
            var baseline = dragStartAngles;

            switch (axis)
            {
                case AxisChoice.orient:
                    // Only the dragged axis changes; the other two keep their drag-start values.
                    baseline.orient = NormalizeDegrees(baseline.orient + deltaDegrees);
                    break;
                case AxisChoice.tilt:
                    baseline.tilt = NormalizeDegrees(baseline.tilt + deltaDegrees);
                    break;
                case AxisChoice.roll:
                    baseline.roll = NormalizeDegrees(baseline.roll + deltaDegrees);
                    break;
                default:
                    return;
            }

            SetTargetAngles(baseline.orient, baseline.tilt, baseline.roll);
            // The preview already carries this rotation through ApplyDragDeltaToPreview, so the
            // applied angles match the targets and no pending delta is applied twice.
            appliedAngles = baseline;
        }

        /// <summary>
        /// Visibility of each hidden original by Id, recorded before hiding so a restore returns it
        /// as it was.
        /// </summary>
        readonly Dictionary<Guid, bool> selectedVisibilitySnapshot = new Dictionary<Guid, bool>();

        private void HideOriginalsForPreview()
        {
            // Guarded by originalsHidden so a second call doesn't overwrite the snapshot with
            // already-hidden values.
            if (originalsHidden || SelectedEntities == null || !SelectedEntities.Any()) return;
            var change = new DomainData.Project.EntityChange { Label = "Orient Preview Hidden" };
            foreach (var e in SelectedEntities.OfType<BlockInsert>())
            {
                selectedVisibilitySnapshot[e.Id] = e.IsVisible;
                e.IsVisible = false;
                change.TrackChanged(e);
            }
            // The flag is true only if some insert was tracked, so a selection without BlockInsert
            // never enters the restore path.
            originalsHidden = change.GetChanged().Any();
            if (originalsHidden)
            {
                // The hiding change rides on the status event.
                OnStatusChanged(new DesignerCommandStatus(
                    "Drag a colored circle to rotate. Right-click to finish.",
                    change));
            }
        }

        private void RestoreOriginalVisibility()
        {
            if (!originalsHidden || SelectedEntities == null || !SelectedEntities.Any()) return;
            var change = new DomainData.Project.EntityChange { Label = "Orient Preview Restored" };
            foreach (var e in SelectedEntities.OfType<BlockInsert>())
            {
                // Only entities recorded when hiding are touched; others keep their current
                // visibility.
                if (selectedVisibilitySnapshot.TryGetValue(e.Id, out bool wasVisible))
                {
                    e.IsVisible = wasVisible;
                    change.TrackChanged(e);
                }
            }
            selectedVisibilitySnapshot.Clear();
            originalsHidden = false;
            if (change.GetChanged().Any())
            {
                OnStatusChanged(new DesignerCommandStatus("Orient preview ended", change));
            }
        }

        private static double NormalizeDegrees(double value)
        {
            // The C# remainder keeps the sign of the dividend, so -30 gives -30 and is shifted to
            // 330; results fall in [0, 360).
            double normalized = value % 360.0;
            if (normalized < 0.0)
            {
                normalized += 360.0;
            }
            return normalized;
        }

        private static double CircularDeltaDegrees(double from, double to)
        {
            // Returns the shortest signed turn: from 350 to 10 the raw difference is -340, which
            // becomes +20.
            double delta = NormalizeDegrees(to) - NormalizeDegrees(from);
            if (delta > 180.0)
            {
                delta -= 360.0;
            }
            else if (delta < -180.0)
            {
                delta += 360.0;
            }
            return delta;
        }

        private LiveOrientProps EnsureOrientProps()
        {
            // If DefaultProperties holds some other property type, it is replaced by a fresh
            // LiveOrientProps carrying the current snap step.
            if (DefaultProperties is LiveOrientProps orientProps) return orientProps;
            var props = new LiveOrientProps("Orient")
            {
                SnapTo = snapIncrement,
            };
            DefaultProperties = props;
            return props;
        }

        private (double orient, double tilt, double roll) GetTargetAngles()
        {
            LiveOrientProps orientProps = EnsureOrientProps();
            // Angles come back in degrees within [0, 360) whatever the panel holds.
            return (
                NormalizeDegrees(orientProps.Orientation),
                NormalizeDegrees(orientProps.Tilt),
                NormalizeDegrees(orientProps.Roll)
            );
        }

        private void SetTargetAngles(double orient, double tilt, double roll)
        {
            LiveOrientProps orientProps = EnsureOrientProps();
            // The snap step is written back along with the angles so the properties and this
            // command agree on it.
            orientProps.SnapTo = snapIncrement;
            orientProps.Orientation = NormalizeDegrees(orient);
            orientProps.Tilt = NormalizeDegrees(tilt);
            orientProps.Roll = NormalizeDegrees(roll);
        }
    }
}
