/*
 * Interactive measuring command. The first pick fixes a start vertex, the cursor then drives a
 * preview line, and a second pick, the step-complete action or the Confirm button finishes. Picks
 * go through ResolveSnapPoint, which prefers typed input from the properties panel (a dx,dy[,dz]
 * offset or a single length) over ordinary snapping. Execute reports the summed length, records
 * the first segment's offset in the properties' history and, when Persist is on, commits a
 * WitnessLine. Every path through Execute ends the command. The vertices list is the shared state,
 * and UndoStep pops from it.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System.Collections.Generic;
using System.Drawing;

namespace DomainLogic.DesignCommands
{
    internal class DistanceCmd : BaseDesignCmd
    {
        /// <summary>
        /// Camera state from the most recent pick or preview, passed to the persisted WitnessLine.
        /// </summary>
        private DomainData.Display.DisplayState lastDisplayState;
        /// <summary>
        /// Last resolved snap, kept so Execute can use it as the end point when the command
        /// finishes without a second pick.
        /// </summary>
        private PickPointData lastSnapPt;
        internal readonly List<XYZ> vertices = new List<XYZ>();
        /// <summary>
        /// Stays -1 until a pick or preview records real camera extents.
        /// </summary>
        private double lastCameraExtents = -1;
        /// <summary>
        /// Copy of the typed command-line text; GetPreviewEntities compares it with the properties
        /// value to detect edits.
        /// </summary>
        private string lastCommandLine = "";

        public DistanceCmd(IProjectData project, System.Guid drawingId) : base(project, drawingId)
        {
            Name = "distance";
            DisplayName = "Distance";
            Description = "Measure between two points";
            Summary = "Distance measures the straight-line distance between two points you pick in the drawing. Click the first point, then click the second. The measured distance is shown in the status bar.\n\nA live preview line connects the first picked point to your cursor as you move toward the second pick. If Persist is enabled in the properties panel, the measurement line is saved to the drawing. Without Persist, the result is shown temporarily in the status bar only.";
            this.InputMode = InputMode.Basepoint;
            HotKeys = new List<HotKey>
            {
                new HotKey { CommandName = this.Name, Key = "d" }
            };
            CanRightClickRepeat = true;
            DefaultProperties = new DistanceProps(DisplayName);
        }

        /// <summary>
        /// Each setting reads from DistanceProps and falls back to a fixed default (black, no
        /// angle, no persist, zero increments) when the properties are another type.
        /// </summary>
        private Color Color => (DefaultProperties as DistanceProps)?.Color ?? Color.Black;
        private bool ShowAngle => (DefaultProperties as DistanceProps)?.ShowAngle ?? false;
        private bool Persist => (DefaultProperties as DistanceProps)?.Persist ?? false;
        private double SnapIncrement => (DefaultProperties as DistanceProps)?.DisplacementIncrement ?? 0;

        private double AngleIncrement => (DefaultProperties as DistanceProps)?.AngleIncrement ?? 0.0;

        /// <summary>
        /// Parses the command line argument as a displacement vector (dx,dy,dz or dx,dy)
        /// relative to the start point. Returns true if successful.
        /// </summary>
        private bool TryParseCommandLineDisplacement(out DomainData.DrawingEntity.XYZ displacement)
        {
            displacement = default;
            // Trailing commas are dropped, so "3,4," parses as two parts, while "3," collapses to
            // one part and fails here; ResolveSnapPoint then reads it as a length.
            string cleaned = lastCommandLine.TrimEnd(',');
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return false;
            }

            var parts = cleaned.Split(',', System.StringSplitOptions.TrimEntries);
            // Only two or three parts are accepted; a two-part entry gets dz = 0, so "3,4" becomes
            // (3, 4, 0).
            if (parts.Length is not (2 or 3))
            {
                return false;
            }

            // If any part fails double.TryParse with the current culture, the whole entry is
            // rejected.
            if (double.TryParse(parts[0], out double dx) &&
                double.TryParse(parts[1], out double dy))
            {
                double dz = 0.0;
                if (parts.Length == 3 && !double.TryParse(parts[2], out dz)) return false;

                displacement = new DomainData.DrawingEntity.XYZ(dx, dy, dz);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the target snap point based on command typed input (dx,dy,dz or distance)
        /// or mouse position.
        /// </summary>
        private PickPointData ResolveSnapPoint(RawPickData point)
        {
            string cleaned = lastCommandLine.TrimEnd(',');
            // Order of precedence: a coordinate offset first, then a single typed length, then
            // normal snapping; both typed forms need a start vertex. Example: start (1,1,0) with
            // "3,4" gives exactly (4,5,0), 5 units away.
            if (vertices.Count > 0 && TryParseCommandLineDisplacement(out var displacement))
            {
                var absPoint = vertices[0] + displacement;
                // Absolutely lock to exact displacement (bypass normal axis snap threshold)
                return new PickPointData(absPoint);
            }

            if (vertices.Count > 0 && !string.IsNullOrWhiteSpace(cleaned) && double.TryParse(cleaned, out double typedLen))
            {
                // If user entered a single number, force the target length along direction exactly
                return GetSnap(point, vertices, typedLen, AngleIncrement, true);
            }

            // Standard snap to nearest multiple/axis enforcement
            return GetSnap(point, vertices, SnapIncrement, AngleIncrement, false);
        }

        /// <summary>
        /// Clears the command line buffer after locking a point, so subsequent segment typing
        /// always starts empty.
        /// </summary>
        private void ClearCommandLineArg()
        {
            if (DefaultProperties is DistanceProps dp)
            {
                dp.CommandLineArg = "";
            }
        }

        public override void Start()
        {
            // Clearing the list makes a repeated run start a fresh measurement; the Confirm
            // handler attached here detaches itself once it acts.
            vertices.Clear();

            if (DefaultProperties is DistanceProps dp)
            {
                dp.Confirm.Clicked += Confirm_Clicked;
                dp.CommandLineArg = "";
            }
            OnStatusChanged(new DesignerCommandStatus("Left click to start Line"));
        }

        private void Confirm_Clicked(object? sender, System.EventArgs e)
        {
            // Acts only when the properties are DisplacementProps with a non-default Displacement
            // and a start vertex exists; otherwise the click is ignored and the handler stays
            // attached.
            if (DefaultProperties is DisplacementProps dp)
            {
                if (dp.Displacement != default && vertices.Count > 0)
                {
                    dp.Confirm.Clicked -= Confirm_Clicked;
                    var absPoint = vertices[0] + dp.Displacement;
                    // An offset that lands on the start adds no vertex. Otherwise the end point is
                    // appended, or replaces an existing second vertex, before Execute reports the
                    // result and ends the command.
                    if (absPoint != vertices[0])
                    {
                        if (vertices.Count == 1)
                        {
                            vertices.Add(absPoint);
                        }
                        else if (vertices.Count > 1)
                        {
                            vertices[1] = absPoint;
                        }
                    }
                    Execute();
                }
            }
        }

        public override bool StepComplete()
        {
            // With only a start vertex, Execute uses the last snap as the end point; without a
            // usable end, it ends the command as failed.
            Execute();
            return true;
        }

        public override bool PointSelected(RawPickData point)
        {
            if (this.DefaultProperties is DistanceProps dp)
            {
                // The typed text is read at pick time so that ResolveSnapPoint sees input entered
                // since the last preview.
                lastCommandLine = dp.CommandLineArg;
            }

            var snap = ResolveSnapPoint(point);
            lastSnapPt = snap;
            if (vertices.Count > 0)
            {
                // A pick on the current last vertex is ignored and returns false, so no
                // zero-length segment is added.
                if (snap.Point != vertices[^1])
                {
                    vertices.Add(snap.Point);
                    lastCameraExtents = point.CameraExtents;
                    lastDisplayState = point.Camera;
                    Execute();
                }
            }
            else
            {
                // First pick: store the start, update the workplane from it and clear the typed
                // text so the next entry applies to the end point. Only this branch returns true.
                vertices.Add(snap.Point);
                lastCameraExtents = point.CameraExtents;
                lastDisplayState = point.Camera;
                UpdateWorkplane(snap, point);
                ClearCommandLineArg();
                UpdateStatus();
                return true;
            }
            return false;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (vertices.Count == 1)
            {
                bool inputChanged = false;
                if (DefaultProperties is DistanceProps dp)
                {
                    // A status for the typed text is sent only when it changed since the previous
                    // preview, not on every cursor move.
                    inputChanged = lastCommandLine != dp.CommandLineArg;
                    lastCommandLine = dp.CommandLineArg;
                }
                if (inputChanged)
                {
                    if (!string.IsNullOrWhiteSpace(lastCommandLine))
                    {
                        bool hasDisplacement = TryParseCommandLineDisplacement(out _);
                        // The label shows which form was recognised: a parsable offset, or
                        // anything else, which is treated as a total length.
                        string prefix = hasDisplacement ? "Typed Coordinate Displacement" : "Typed Total Displacement";
                        OnStatusChanged(new DesignerCommandStatus($"{prefix}: {lastCommandLine}", DesignerCommandStatus.StatusType.UpdateCommandLine));
                    }
                    else
                    {
                        OnStatusChanged(new DesignerCommandStatus("", DesignerCommandStatus.StatusType.UpdateCommandLine));
                    }
                }
                lastSnapPt = ResolveSnapPoint(point);
                lastCameraExtents = point.CameraExtents;
                lastDisplayState = point.Camera;

                var displacement = lastSnapPt.Point - vertices[0];
                var entities = new List<IDrawingEntity>();
                // No line is drawn while the resolved point sits on the start, but snap markers
                // are still added.
                if (vertices[0] != lastSnapPt.Point)
                {
                    List<XYZ> lineVertices = new(2) { vertices[0], lastSnapPt.Point };
                    WitnessLine wl = new(lineVertices, drawingId, this.Color, point.CameraExtents, point.Camera)
                    {
                        ShowAngle = this.ShowAngle,
                        IsUIDrawingEntity = true,
                    };
                    OnStatusChanged(new DesignerCommandStatus("Displacement: " + displacement.ToString()));
                    entities.Add(wl);
                }
                AddSnapPreview(ref entities, lastSnapPt);
                return new DesignerCommandPreview("select offset", entities.ToArray());
            }
            // Hover snap markers when not measuring from a single start point
            var hoverSnap = GetSnap(point, vertices, -1, -1, false);
            return new DesignerCommandPreview("", GetSnapPreview(hoverSnap));
        }

        internal virtual void UpdateStatus()
        {
            // Both messages carry the undo flag and label so the designer can offer removing the
            // last vertex.
            if (vertices.Count > 1)
            {
                OnStatusChanged(new DesignerCommandStatus($"Line has {vertices.Count} verticies, Current length: {GetLineLength(vertices):N2}", this.HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus($"Left click to add another vertex", this.HasUndoableSteps(), "remove last vertex"));
            }
        }

        #region execute
        /// <summary>
        /// report the measured length and optionally persist the line
        /// </summary>
        internal virtual void Execute()
        {
            // When finishing with only a start vertex, the last previewed snap becomes the end
            // point unless it coincides with the start.
            if (vertices.Count == 1 && lastSnapPt != null && lastSnapPt.Point != vertices[0])
            {
                vertices.Add(lastSnapPt.Point);
            }

            // need at least 2 vertices
            if (vertices.Count > 1)
            {
                // The total of all segments is passed through Units.ShowValue as a distance and
                // sent as a MeasureResult status.
                OnStatusChanged(new DesignerCommandStatus($"{Units.ShowValue(GetLineLength(vertices), Units.UnitKind.Distance):0.###}", DesignerCommandStatus.StatusType.MeasureResult));

                // add displacement to history list
                if (this.DefaultProperties is DistanceProps dp)
                {
                    // Only the first segment's offset is recorded, even when more vertices exist.
                    dp.AddToLast5Distances(vertices[1] - vertices[0]);
                }

                // only persist if requested
                if (this.Persist)
                {
                    // The persisted line uses all vertices and the camera values from the last
                    // pick or preview; the committed changes are returned in the result.
                    var entities = new EntityChange();
                    entities.Label = "Line created";
                    var line = new WitnessLine(vertices, drawingId, this.Color, lastCameraExtents, lastDisplayState)
                    {
                        ShowAngle = this.ShowAngle,
                    };

                    entities.TrackAdded(line);

                    var changes = project.CommitChange(entities);

                    base.OnEnded(new DesignerCommandResult { Status = "Line created", Success = true, Entities = changes });
                }
                else
                {
                    base.OnEnded(new DesignerCommandResult { Status = "Measure complete", Success = true, Entities = null });
                }
            }
            else
            {
                // With fewer than two vertices the command ends with Success false.
                base.OnEnded(new DesignerCommandResult { Status = "Not enough points to create line", Success = false, Entities = null });
            }
        }
        #endregion execute

        public override bool HasUndoableSteps()
        {
            return vertices.Count > 0;
        }

        public override void UndoStep()
        {
            if (vertices.Count > 0)
            {
                // Removal is skipped on an empty list, but the status is refreshed either way.
                vertices.RemoveAt(vertices.Count - 1);
            }
            UpdateStatus();
        }
        internal static double GetLineLength(List<XYZ> pts)
        {
            // Sums the lengths of consecutive segments, so 0 or 1 point gives 0, and
            // (0,0,0),(3,4,0),(3,4,12) gives 5 + 12 = 17.
            double length = 0;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                length += XYZ.Distance(pts[i], pts[i + 1]);
            }
            return length;
        }

    }
}
