/*
 * Lets the user rotate selected block inserts interactively about three axes (orient, tilt and
 * roll) and commit the result. Start and StepComplete call CheckForProduct, which takes the
 * originals from the selection and moves the command into Basepoint input. GetPreviewEntities then
 * duplicates them into preview copies and draws one ring per axis around the first preview's base
 * point. A mouse-down on a ring (PointSelected) records the grab vector and starting angle; later
 * previews turn the copies by the snapped drag angle until PreviewMouseUp clears the drag. The
 * next completed step runs Execute, which copies the first preview's orientation matrix onto every
 * selected block insert and commits it as one change.
 */
using DomainData;
using DomainData.DrawingEntity;
using GeometryMath = DomainData.GeometryMath;
using DrawingEntity = DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Holds the drag state shared across preview, mouse and step callbacks, so these methods only
    /// behave correctly when the host calls them in the order mouse-down, previews, mouse-up.
    /// </summary>
    internal class LiveOrient : BaseDesignCmd
    {
        /// <summary>
        /// Original selected inserts, captured by CheckForProduct; they stay untouched until
        /// Execute.
        /// </summary>
        DrawingEntity.BlockInsert[] products;
        /// <summary>
        /// Duplicates made on the first preview with a product; these are the copies that turn
        /// while dragging.
        /// </summary>
        DrawingEntity.BlockInsert[] previewProducts;
        /// <summary>
        /// Vector from the product's base point to the grabbed point on a ring; it is null whenever
        /// no drag is active, which disables the sweep drawing.
        /// </summary>
        DrawingEntity.XYZ? startVector;

        /// <summary>
        /// Axis under the cursor while hovering, or the axis being dragged; it controls which ring
        /// is drawn solid and wide.
        /// </summary>
        CurrentAxis matchAxis = CurrentAxis.none;

        /// <summary>
        /// Ring polylines rebuilt on each preview and used only for hit testing in GetSnapAxis;
        /// they are not added to the drawn entities.
        /// </summary>
        internal readonly Dictionary<CurrentAxis, Polyline3> orientLines = new Dictionary<CurrentAxis, Polyline3>();
        /// <summary>
        /// Latest drawn arc per axis, overwritten on each preview.
        /// </summary>
        internal readonly Dictionary<CurrentAxis, Arc> orientArcs = new Dictionary<CurrentAxis, Arc>();

        /// <summary>
        /// none means no ring was hit.
        /// </summary>
        internal enum CurrentAxis
        {
            none,
            orient,
            tilt,
            roll
        }

        /// <summary>
        /// Value in degrees of the dragged axis on the first preview product at mouse-down; the
        /// drag delta is added to it.
        /// </summary>
        double startAngle;

        /// <summary>
        /// Base ring radius; orient uses 1.1 times it and roll 0.9 times, so the three rings sit at
        /// 3.3, 3 and 2.7 and do not overlap.
        /// </summary>
        readonly double lineRadius = 3;
        /// <summary>
        /// While true, hovering no longer changes matchAxis.
        /// </summary>
        bool dragging;
        /// <summary>
        /// Fill of the sweep wedge, reassigned by the ring builders to the dragged axis's color.
        /// </summary>
        System.Drawing.Color sweepColor = System.Drawing.Color.Yellow;
        /// <summary>
        /// Snap step in degrees, refreshed from LiveOrientProps.SnapTo during each drag preview.
        /// </summary>
        int snapIncrement = 5;

        /// <summary>
        /// Only ProductInsert entities can be selected; the command starts in Selection input and
        /// moves to Basepoint once a product is found.
        /// </summary>
        public LiveOrient(IProjectData project, System.Guid drawingId) : base(project, drawingId)
        {
            Name = "liveorient";
            DisplayName = "Orient";
            Description = "Orient a luminaire on screen";
            Summary = @"Orient lets you interactively rotate a selected luminaire around its three axes directly in the drawing view. Select a luminaire, and three colored rotation circles appear representing the orient, tilt, and roll axes.

Click a circle to start rotating around that axis, then drag to set the angle. The luminaire updates in real time as you drag. You can adjust multiple axes in sequence within the same command session. Snap constraints can lock rotation to specific angle increments for precise positioning. Right-click or press Escape to finish.";
            InputMode = InputMode.Selection;
            HotKeys = new List<Services.HotKey>
            {
                new Services.HotKey { CommandName = Name, Key = "o" },
            };
            CanRightClickRepeat = true;
            SelectableTypes = new List<System.Type>() { typeof(DrawingEntity.ProductInsert) };
            DisallowPlaceholders = true;
            DefaultProperties = new LiveOrientProps("Orient");
        }

        /// <summary>
        /// The first original is the reference for Edited, the base point and the ring placement.
        /// </summary>
        DrawingEntity.BlockInsert product => products?.FirstOrDefault();

        /// <summary>
        /// The preview entity is the one getting orientated
        /// </summary>
        DrawingEntity.BlockInsert previewProduct => previewProducts?.FirstOrDefault();

        /// <summary>
        /// Compares only the first original against the first preview, so Execute treats the
        /// command as edited when that pair differs in any of the three angles.
        /// </summary>
        bool Edited => product != null && previewProduct != null
            && (product.Orientation != previewProduct.Orientation
            || product.Tilt != previewProduct.Tilt
            || product.Roll != previewProduct.Roll);

        /// <summary>
        /// Applies saved angles to the preview copy when one exists, otherwise to the first
        /// original, which later gets duplicated with these values.
        /// </summary>
        public override void RestoreCommandProperties(BaseCmdProperties props)
        {
            base.RestoreCommandProperties(props);
            if (props is LiveOrientProps orient && orient != null)
            {
                // sets the default orient amounts. The preview product moves and will have the previous settings
                if (previewProduct != null)
                {
                    previewProduct.Orientation = orient.Orientation;
                    previewProduct.Tilt = orient.Tilt;
                    previewProduct.Roll = orient.Roll;
                }
                else if (product != null) 
                {
                    product.Orientation = orient.Orientation;
                    product.Tilt = orient.Tilt;
                    product.Roll = orient.Roll;
                }
            }
        }

        /// <summary>
        /// Builds the frame's preview: the three rings, the sweep wedge and turned copies while
        /// dragging, then the preview copies; without a product it shows only the snap marker.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (product != null)
            {
                // Duplication happens once; later calls reuse the same copies so the angles set
                // during a drag persist between frames.
                if (previewProduct == null && SelectedEntities != null)
                {
                    List<DrawingEntity.BlockInsert> products = new List<DrawingEntity.BlockInsert>();
                    foreach (var sel in SelectedEntities.OfType<DrawingEntity.BlockInsert>())
                    {
                        var np = (DrawingEntity.BlockInsert)sel.Duplicate();
                        if (np is DrawingEntity.ProductInsert pi)
                        {
                            // Preview copies of product inserts display their photometric web
                            // while being turned.
                            pi.ShowPhotometricWeb = true;
                        }
                        products.Add(np);
                    }

                    previewProducts = products.ToArray();
                }
                List<IDrawingEntity> entities = new List<IDrawingEntity>();
                // Hover highlighting: the nearest ring under the cursor becomes matchAxis so it is
                // drawn solid.
                if (!dragging)
                {
                    matchAxis = GetSnapAxis(point).axis;
                }

                // Reached when the selection holds no block insert to duplicate.
                if (previewProduct == null)
                {
                    var currentSnap = GetSnap(point);
                    return new DesignerCommandPreview("", GetSnapPreview(currentSnap));
                }

                // Polylines are refreshed every frame because the tilt and roll rings depend on
                // the preview's current orientation and tilt.
                var bs = GetOrbitLine(CurrentAxis.orient, lineRadius, previewProduct);
                if (bs != null)
                {
                    orientLines[CurrentAxis.orient] = bs;
                }

                var bs2 = GetOrbitLine(CurrentAxis.tilt, lineRadius, previewProduct);
                if (bs2 != null)
                {
                    orientLines[CurrentAxis.tilt] = bs2;
                }

                var bs3 = GetOrbitLine(CurrentAxis.roll, lineRadius, previewProduct);
                if (bs3 != null)
                {
                    orientLines[CurrentAxis.roll] = bs3;
                }

                var arc1 = GetOrbitArc(CurrentAxis.orient, lineRadius, previewProduct);
                if (arc1 != null)
                {
                    orientArcs[CurrentAxis.orient] = arc1;
                    entities.Add(arc1);
                }

                var arc2 = GetOrbitArc(CurrentAxis.tilt, lineRadius, previewProduct);
                if (arc2 != null)
                {
                    orientArcs[CurrentAxis.tilt] = arc2;
                    entities.Add(arc2);
                }

                var arc3 = GetOrbitArc(CurrentAxis.roll, lineRadius, previewProduct);
                if (arc3 != null)
                {
                    orientArcs[CurrentAxis.roll] = arc3;
                    entities.Add(arc3);
                }

                // The sweep needs an active drag, a grab vector from PointSelected and a ring for
                // the dragged axis.
                if (startVector != null && orientLines.ContainsKey(matchAxis) && dragging)
                {
                    // draw angle sweep
                    DrawingEntity.XYZ normal = GeometryMath.ThreeD.ComputeNormal(orientLines[matchAxis].Vertices);
                    DrawingEntity.XYZ sweepPoint = new DrawingEntity.XYZ();
                    // The pick ray is intersected with the dragged ring's plane, so the angle
                    // follows the cursor even when the view is oblique to that ring.
                    GeometryMath.ThreeD.ProjectRayOntoPlane(point.PickOrigin, point.PickDirection, orientLines[matchAxis].Vertices[0], normal, out sweepPoint);
                    // The measured vector runs from the original product's base point, which the
                    // preview copies share, to the cursor's point on the plane; it is normalized
                    // only when nonzero.
                    var v = sweepPoint - product.Basepoint;
                    if (v.Magnitude > 0)
                    {
                        v.Normalize();
                    }
                    // The angle is unsigned and in radians; the cross product's side of the ring
                    // normal decides its sign, so a drag one way gives a positive angle and the
                    // other way a negative one.
                    var angle = GeometryMath.ThreeD.AngleBetweenVectors((DrawingEntity.XYZ)startVector, v);
                    var dir = DrawingEntity.XYZ.CrossProduct((DrawingEntity.XYZ)startVector, v);
                    var sign = DrawingEntity.XYZ.DotProduct(normal, dir) < 0 ? -1 : 1;

                    angle *= sign;

                    // With a 5 degree snap, a raw 0.2 radians is 2.29 steps of 0.0873 and rounds
                    // to 2 steps, 0.1745 radians or 10 degrees.
                    if (DefaultProperties is LiveOrientProps orient)
                    {
                        snapIncrement = orient.SnapTo;
                        angle = SnapAngle(angle, snapIncrement);
                    }

                    // The base point followed by the arc points forms a pie wedge from the grab
                    // direction to the current direction.
                    List<DrawingEntity.XYZ> points = new List<XYZ>() { product.Basepoint };
                    points.AddRange(GetArcPoints((DrawingEntity.XYZ)startVector, angle, normal, product.Basepoint));

                    if (Polyline3.ValidVerticies(points))
                    {
                        var g = new DrawingEntity.Polygon(points, drawingId)
                        {
                            Color = sweepColor
                        };
                        entities.Add(g);
                    }

                    // apply the preview settings to the previewProduct
                    if (previewProducts != null)
                    {
                        // Every copy gets the same absolute value: start degrees plus drag
                        // degrees, e.g. start 30 plus a 15 degree drag sets 45.
                        foreach (var prod in previewProducts)
                        {
                            if (matchAxis == CurrentAxis.orient)
                            {
                                prod.Orientation = startAngle + (angle / (System.Math.PI / 180));
                            }
                            else if (matchAxis == CurrentAxis.tilt)
                            {
                                prod.Tilt = startAngle + (angle / (System.Math.PI / 180));
                            }
                            else if (matchAxis == CurrentAxis.roll)
                            {
                                prod.Roll = startAngle + (angle / (System.Math.PI / 180));
                            }
                        }
                    }

                    // Rebuilt each frame so the properties panel shows the live angles of the
                    // first preview copy and keeps the snap step.
                    DefaultProperties = new LiveOrientProps("Orient")
                    {
                        SnapTo = snapIncrement,
                        Orientation = previewProduct.Orientation,
                        Tilt = previewProduct.Tilt,
                        Roll = previewProduct.Roll,
                    };

                    // statusbar
                    OnStatusChanged(new DesignerCommandStatus($"Angle: {(int)(angle / (System.Math.PI / 180))}"));
                }
               
                // Preview copies are drawn after the rings and wedge; the empty array covers the
                // case of no copies.
                entities.AddRange(previewProducts ?? []);
                return new DesignerCommandPreview("select offset", entities.ToArray());
            }
            else
            {
                var snapPoint = GetSnap(point);
                var snapPreview = GetSnapPreview(snapPoint);
                return new DesignerCommandPreview("", snapPreview);
            }
        }

        /// <summary>
        /// Returns count plus one points (ten) fanning from A_ around the axis in equal steps up to
        /// the angle, each scaled to A_'s length and shifted by offset; a 90 degree angle gives 10
        /// degree steps.
        /// </summary>
        static List<DrawingEntity.XYZ> GetArcPoints(DrawingEntity.XYZ A_, double angle, DrawingEntity.XYZ axis, DrawingEntity.XYZ offset)
        {
            List<DrawingEntity.XYZ> points = new List<XYZ>();

            var mag = A_.Magnitude;
            var A = DrawingEntity.XYZ.Normalize(A_);

            var count = 9;
            axis = DrawingEntity.XYZ.Normalize(axis);

            for (int i = 0; i <= count; i++)
            {
                // The first point is the start direction and the last is fully rotated, since i
                // runs through count inclusive.
                var angleInc = (float)i / (float)count * angle; // make even increments
                var crossVector = RotateVector(A, axis, angleInc);
                points.Add((crossVector * mag) + offset);
            }

            return points;
        }

        /// <summary>
        /// Rodrigues rotation of v by angle radians about axis; the axis must be unit length, which
        /// GetArcPoints ensures.
        /// </summary>
        static DrawingEntity.XYZ RotateVector(DrawingEntity.XYZ v, DrawingEntity.XYZ axis, double angle)
        {
            return v * System.Math.Cos(angle) +
                   DrawingEntity.XYZ.CrossProduct(axis, v) * System.Math.Sin(angle) +
                   axis * DrawingEntity.XYZ.DotProduct(axis, v) * (1 - System.Math.Cos(angle));
        }

        /// <summary>
        /// Converts the increment from degrees to radians and rounds the angle to the nearest
        /// multiple of it; the result stays in radians.
        /// </summary>
        static double SnapAngle(double angle, double increment)
        {
            increment = increment * (System.Math.PI / 180);
            return System.Math.Round(angle / increment) * increment;
        }

        /// <summary>
        /// Samples a ring for one axis every PI/90 radians (2 degrees, 180 points) around the
        /// product's base point, styled solid and wide when that axis is matchAxis.
        /// </summary>
        Polyline3 GetOrbitLine(CurrentAxis axis, double radius, DrawingEntity.BlockInsert prod)
        {
            List<DrawingEntity.XYZ> points = new List<XYZ>();
            System.Drawing.Color color = System.Drawing.Color.FromArgb(255, 56, 142, 60);
            var newAlpha = 90;
            var sweepAlpha = 100;
            int width = 1;
            DrawingEntity.LineStyle.DashPattern dash = DrawingEntity.LineStyle.DashPattern.Dot;
            switch (axis)
            {
                // The orient ring lies flat in the world XY plane, unaffected by the product's
                // rotation.
                case CurrentAxis.orient:
                    // create circles
                    for (double angle = 0; angle < 2 * System.Math.PI; angle += System.Math.PI / newAlpha)
                    {
                        points.Add(new DrawingEntity.XYZ(-System.Math.Cos(angle) * radius * 1.1, System.Math.Sin(angle) * radius * 1.1, 0) + prod.Basepoint);
                    }
                    if (matchAxis == CurrentAxis.orient)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(sweepAlpha, color.R, color.G, color.B);
                    }
                    break;
                // The tilt ring lies in the local YZ plane turned by the product's orientation
                // only, so it stays upright as the product tilts.
                case CurrentAxis.tilt:
                    // create circles
                    for (double angle = 0; angle < 2 * System.Math.PI; angle += System.Math.PI / newAlpha)
                    {
                        DrawingEntity.OrientationMatrix m = new DrawingEntity.OrientationMatrix(prod.OrientationMatrix.Orientation, 0, 0);
                        points.Add(m.TransformLocalLocationToWorld(new DrawingEntity.XYZ(0, System.Math.Sin(angle) * radius, System.Math.Cos(angle) * radius), prod.Basepoint));
                    }
                    color = System.Drawing.Color.FromArgb(100, 211, 47, 47);
                    if (matchAxis == CurrentAxis.tilt)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(sweepAlpha, color.R, color.G, color.B);
                    }
                    break;
                // The roll ring lies in the local XZ plane turned by orientation and tilt, so it
                // follows the tilted product.
                case CurrentAxis.roll:
                    // create circles
                    for (double angle = 0; angle < 2 * System.Math.PI; angle += System.Math.PI / newAlpha)
                    {
                        DrawingEntity.OrientationMatrix m = new DrawingEntity.OrientationMatrix(prod.OrientationMatrix.Orientation, prod.OrientationMatrix.Tilt, 0);

                        points.Add(m.TransformLocalLocationToWorld(new DrawingEntity.XYZ(System.Math.Cos(angle) * radius * 0.9, 0,  System.Math.Sin(angle) * radius * 0.9), prod.Basepoint));

                    }
                    color = System.Drawing.Color.FromArgb(100, 30, 136, 229);
                    if (matchAxis == CurrentAxis.roll)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(sweepAlpha, color.R, color.G, color.B);
                    }
                    break;
            }
            // Returns null only when no points were produced, which happens for none.
            if (points.Any())
            {
                return new Polyline3(points.ToArray(), drawingId, color)
                {
                    Style = new DrawingEntity.LineStyle(width, dash)
                };
            }
            return null;
        }

        /// <summary>
        /// Builds the drawn full-circle arc for one axis with the same radius scaling as
        /// GetOrbitLine; orient keeps a default-constructed matrix, while tilt and roll build
        /// frames from the same rotations their polylines use.
        /// </summary>
        DrawingEntity.Arc GetOrbitArc(CurrentAxis axis, double radius, DrawingEntity.BlockInsert prod)
        {
            System.Drawing.Color color = System.Drawing.Color.FromArgb(255, 56, 142, 60);
            DrawingEntity.OrientationMatrix orientProps = new DrawingEntity.OrientationMatrix();
            var alpha = 100;
            int width = 1;
            DrawingEntity.LineStyle.DashPattern dash = DrawingEntity.LineStyle.DashPattern.Dot;
            switch (axis)
            {
                case CurrentAxis.orient:
                    radius = radius * 1.1;
                    if (matchAxis == CurrentAxis.orient)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(alpha, color.R, color.G, color.B);
                    }
                    break;
                case CurrentAxis.tilt:
                    color = System.Drawing.Color.FromArgb(255, 211, 47, 47);
                    var v1 = new DrawingEntity.XYZ(0, 1, 0);
                    var v2 = new DrawingEntity.XYZ(0, 0, 1);
                    orientProps = new DrawingEntity.OrientationMatrix(prod.OrientationMatrix.Orientation, 0, 0);
                    v1 = orientProps.TransformLocalLocationToWorld(v1, new DrawingEntity.XYZ());
                    v2 = orientProps.TransformLocalLocationToWorld(v2, new DrawingEntity.XYZ());
                    var v3 = DrawingEntity.XYZ.CrossProduct(v1, v2);
                    // The third vector is the cross product of the two turned local axes.
                    orientProps = new DrawingEntity.OrientationMatrix(v1, v2, v3);
                    if (matchAxis == CurrentAxis.tilt)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(alpha, color.R, color.G, color.B);
                    }
                    break;
                // Uses the local X and Z axes turned by orientation and tilt, matching the roll
                // polyline's rotation.
                case CurrentAxis.roll:
                    radius = radius * 0.9;
                    color = System.Drawing.Color.FromArgb(255, 30, 136, 229);
                    var xv = new DrawingEntity.XYZ(1, 0, 0);
                    var zv = new DrawingEntity.XYZ(0, 0, 1);
                    orientProps = new DrawingEntity.OrientationMatrix(prod.OrientationMatrix.Orientation, prod.OrientationMatrix.Tilt, 0);
                    xv = orientProps.TransformLocalLocationToWorld(xv, new DrawingEntity.XYZ());
                    zv = orientProps.TransformLocalLocationToWorld(zv, new DrawingEntity.XYZ());
                    var yv = DrawingEntity.XYZ.CrossProduct(xv, zv);
                    orientProps = new DrawingEntity.OrientationMatrix(xv, zv, yv);
                    if (matchAxis == CurrentAxis.roll)
                    {
                        width = 2;
                        dash = DrawingEntity.LineStyle.DashPattern.Solid;
                        sweepColor = System.Drawing.Color.FromArgb(alpha, color.R, color.G, color.B);
                    }
                    break;
            }

            // A full 0 to 360 arc flagged as a UI entity.
            return new DrawingEntity.Arc(drawingId)
            {
                Basepoint = prod.Basepoint,
                Orientation = orientProps,
                Color = color,
                Style = new DrawingEntity.LineStyle(width, dash),
                StartAngle = 0,
                EndAngle = 360,
                Radius = radius,
                IsUIDrawingEntity = true
            };
        }

        /// <summary>
        /// Mouse down point selected
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            // Mouse-down handler: without a product nothing starts; otherwise dragging is set
            // before the hit test, and a ring hit records the grab vector, the axis and that
            // axis's current degrees on the first preview copy.
            if (product == null)
            {
                return false;
            }

            // Set even on a miss; startVector stays null then, so no sweep is drawn until
            // PreviewMouseUp resets.
            dragging = true;

            var axisHit = GetSnapAxis(point);
            if (axisHit.axis != CurrentAxis.none)
            {
                startVector = axisHit.p;
                matchAxis = axisHit.axis;
                if (previewProduct != null)
                {
                    switch (matchAxis)
                    {
                        case CurrentAxis.orient:
                            startAngle = previewProduct.Orientation;
                            break;
                        case CurrentAxis.tilt:
                            startAngle = previewProduct.Tilt;
                            break;
                        case CurrentAxis.roll:
                            startAngle = previewProduct.Roll;
                            break;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks to see if any of the axis are snapped to
        /// Returns the point and axis
        /// </summary>
        public (DrawingEntity.XYZ p, CurrentAxis axis) GetSnapAxis(RawPickData point)
        {
            // Snaps the pick against each ring polyline and keeps the closest match by
            // MatchDistance; with no hit, or before the first preview filled orientLines, it
            // returns a zero vector and none.
            double distance = double.MaxValue;
            CurrentAxis axis = CurrentAxis.none;
            DrawingEntity.XYZ p = new DrawingEntity.XYZ();

            // Shared snap settings are updated with the current camera extents before snapping.
            ObjectSnap.Settings.WindowExtents = point.CameraExtents;

            foreach (var pl in orientLines)
            {
                var psnap = DomainLogic.ObjectSnap.OnEntity.SnapOnVertexArray.GetSnap(point.Point, point.PickOrigin, point.PickDirection, pl.Value.Id, pl.Value.Vertices, new List<DrawingEntity.IDrawingEntity>(), new List<DrawingEntity.XYZ>(), ObjectSnap.Settings);
                if (product != null && psnap != null && psnap.PointType != PickPointType.None)
                {
                    if (psnap.MatchDistance < distance)
                    {
                        axis = pl.Key;
                        // Stored relative to the base point so it can serve directly as the
                        // sweep's start vector.
                        p = psnap.Point - product.Basepoint;
                        distance = psnap.MatchDistance;
                    }
                }
            }

            return (p, axis);
        }

        /// <summary>
        /// Ends any drag; the returned false leaves the command's step unfinished.
        /// </summary>
        public override bool PreviewMouseUp(RawPickData point)
        {
            dragging = false;
            startVector = null;
            matchAxis = CurrentAxis.none;
            return false;
        }

        /// <summary>
        /// With a product already selected, the initial preview is built from an empty pick.
        /// </summary>
        public override void Start()
        {
            if (!CheckForProduct())
            {
                OnStatusChanged(new DesignerCommandStatus("Select a luminaire"));
            }
            else
            {
                OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
            }
        }

        /// <summary>
        /// Refreshes products from the current selection only when it is nonempty, so an earlier
        /// capture survives an empty selection.
        /// </summary>
        bool CheckForProduct()
        {
            if (SelectedEntities != null && SelectedEntities.Any())
            {
                products = SelectedEntities.OfType<DrawingEntity.BlockInsert>().ToArray();
            }

            // A found product moves input to Basepoint, so the next completed step runs Execute
            // instead of selecting again.
            if (products != null && products.Any())
            {
                InputMode = InputMode.Basepoint;
                var entityChange = new EntityChange();
                // Reports the originals as removed while the preview copies stand in; Cancel
                // reports them as added again.
                entityChange.TrackRemoved(products);

                DefaultProperties = new LiveOrientProps("Orient")
                {
                    Orientation = product?.Orientation ?? 0,
                    Tilt = product?.Tilt ?? 0,
                    Roll = product?.Roll ?? 0,
                };

                OnStatusChanged(new DesignerCommandStatus("Select rotation axis", entityChange));
                return true;
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select a luminaire"));
                return false;
            }
        }

        public override void Cancel()
        {
            if (products != null)
            {
                var entityChange = new EntityChange();
                // Undoes the removal reported by CheckForProduct.
                entityChange.TrackAdded(products);
                OnStatusChanged(new DesignerCommandStatus("", entityChange));
            }
            base.Cancel();
        }

        /// <summary>
        /// Always reports the step as complete, whichever branch ran.
        /// </summary>
        public override bool StepComplete()
        {
            if (InputMode == InputMode.Selection)
            {
                CheckForProduct();
            }
            else if (InputMode == InputMode.Basepoint)
            {
                Execute();
            }
            return true;
        }

        /// <summary>
        /// Commits the first preview's orientation matrix to every selected block insert as one
        /// change labeled Re-orient, or ends unsuccessfully with a message explaining why.
        /// </summary>
        public void Execute()
        {
            ResetWorkplane();
            
            if (product != null && previewProduct != null && Edited
                && SelectedEntities != null)
            {
                // Targets the current selection, not the preview copies, so every selected insert
                // gets the same matrix.
                List<DrawingEntity.BlockInsert> updated = SelectedEntities.OfType<DrawingEntity.BlockInsert>().ToList();

                var ec = new EntityChange
                {
                    Label = "Re-orient"
                };

                foreach (var u in updated)
                {
                    u.OrientationMatrix = previewProduct.OrientationMatrix;
                }

                ec.TrackChanged(updated.Cast<DomainData.Entity.IEntity>().ToList());

                // The entities returned by the commit are handed back in the result.
                var entities = project.CommitChange(ec);

                OnEnded(new DesignerCommandResult()
                {
                    Status = "Reorient complete",
                    Success = true,
                    Entities = entities
                });
            }
            else
            {
                // An unchanged product overrides the selection message with the no-change message.
                string msg = DisallowedTypesSelected ? "No editable entities selected to orient" : "No entities selected to orient";
                if (product != null && !Edited)
                {
                    msg = "No orientation change";
                }
                OnEnded(new DesignerCommandResult()
                {
                    Status = msg,
                    Success = false,
                    Entities = null
                });
            }
        }
    }
}
