/*
 * Moves the selected drawing entities by one displacement, collected in stages: selection, then a
 * basepoint pick, then a destination. The destination comes from a pick, typed text or the
 * properties panel. Start picks the first stage from whether a basepoint was preset through
 * ApplyParameters or entities are pre-selected, and StepComplete and PointSelected advance it.
 * Once the basepoint exists, GetPreviewEntities ghosts moved copies and caches the resolved
 * destination in lastSnapPt. Execute falls back on that cache when it is given a zero
 * displacement.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    internal class MoveCmd : BaseDesignCmd
    {
        /// <summary>
        /// Destination from the latest preview or second pick. Execute subtracts pt1 from it when
        /// asked to move by a zero displacement.
        /// </summary>
        private PickPointData lastSnapPt;
        /// <summary>
        /// Set only when the panel's argument differs from the cached commandLineArg, so the status
        /// line is refreshed only when the typed text changes.
        /// </summary>
        private bool commandLineChanged;
        private string commandLineArg = "";

        public MoveCmd(DomainData.Project.IProjectData project, System.Guid drawingId) : base(project, drawingId)
        {
            Name = "move";
            DisplayName = "Move";
            Description = "Move entities on drawing";
            Summary = "Move repositions selected entities to a new location. Start the command and select the entities to move, or pre-select them before starting. Pick a basepoint as the grip anchor, then pick the destination where you want that basepoint to land.\n\nThe command applies the same displacement to all selected entities, preserving their relative positions. A live preview shows the entities ghosted at the proposed destination as you move the cursor. Snap constraints and typed coordinate input are available for precise placement. Luminaires, calculation grids, arrangements, polylines, rooms, and measurement lines can all be moved. \n\nArrangements based on rooms cannot be moved and must be exploded first.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey>([new HotKey() { CommandName = Name, Key = "m" }]);
            CanRightClickRepeat = true;
            // Supplies the increments, typed argument, displacement and confirm button used below.
            // Every read is guarded by a type check, so other property types give zero increments
            // and no typed input.
            DefaultProperties = new DisplacementProps(DisplayName);
            DisallowPlaceholders = true;
        }

        /// <summary>
        /// Acts only on a nonzero panel displacement. Unsubscribing before Execute stops a later
        /// click from running the move again.
        /// </summary>
        private void Confirm_Clicked(object? sender, System.EventArgs e)
        {
            if (DefaultProperties is DisplacementProps props)
            {
                if (props.Displacement != default)
                {
                    props.Confirm.Clicked -= Confirm_Clicked;

                    Execute(props.Displacement);
                }
            }
        }

        /// <summary>
        /// Basepoint, set by the first pick or the "basepoint" parameter. ResolveSnapPoint reads
        /// pt1.Value unguarded, so callers must set it first.
        /// </summary>
        internal XYZ? pt1 { get; set; }

        internal XYZ? pt2 { get; set; }

        private double SnapIncrement => (DefaultProperties as DisplacementProps)?.DisplacementIncrement ?? 0;

        private double AngleIncrement => (DefaultProperties as DisplacementProps)?.AngleIncrement ?? 0;

        /// <summary>
        /// Called right after the basepoint is picked, so text typed for the basepoint is not read
        /// again as the destination.
        /// </summary>
        private void ClearCommandLineArg()
        {
            if (DefaultProperties is DisplacementProps props)
                props.CommandLineArg = "";
            commandLineArg = "";
            commandLineChanged = false;
            OnStatusChanged(new DesignerCommandStatus("", DesignerCommandStatus.StatusType.UpdateCommandLine));
        }

        /// <summary>
        /// Copies the panel's argument into commandLineArg and, on change, labels it; e.g. "3,4"
        /// shows "Typed Coordinate Displacement: 3,4" while "5" shows "Typed Total Displacement:
        /// 5".
        /// </summary>
        private void SyncCommandLineArg()
        {
            if (DefaultProperties is DisplacementProps props)
            {
                commandLineChanged = commandLineArg != props.CommandLineArg;
                commandLineArg = props.CommandLineArg;
            }

            if (commandLineChanged)
            {
                if (!string.IsNullOrWhiteSpace(commandLineArg))
                {
                    string status = TryParseCommandLineDisplacement(out _)
                        ? "Typed Coordinate Displacement"
                        : "Typed Total Displacement";
                    OnStatusChanged(new DesignerCommandStatus($"{status}: {commandLineArg}",
                        DesignerCommandStatus.StatusType.UpdateCommandLine));
                }
                else
                {
                    OnStatusChanged(new DesignerCommandStatus("", DesignerCommandStatus.StatusType.UpdateCommandLine));
                }
            }
        }

        /// <summary>
        /// Accepts "x,y" or "x,y,z" with z defaulting to 0. Trailing commas are dropped first, so
        /// "3, 4," still yields (3, 4, 0). A single part, four parts or any unparsable part returns
        /// false.
        /// </summary>
        private bool TryParseCommandLineDisplacement(out XYZ displacement)
        {
            displacement = default;
            string trimmedArg = commandLineArg.TrimEnd(',');
            if (string.IsNullOrWhiteSpace(trimmedArg))
                return false;

            string[] parts = trimmedArg.Split(',', System.StringSplitOptions.TrimEntries);
            if (parts.Length != 2 && parts.Length != 3)
                return false;

            if (double.TryParse(parts[0], out double x) && double.TryParse(parts[1], out double y))
            {
                double z = 0;
                if (parts.Length == 3 && !double.TryParse(parts[2], out z))
                    return false;

                displacement = new XYZ(x, y, z);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Typed coordinates give pt1 plus that offset with no snapping. A single number such as
        /// "5" goes to GetSnap as the increment with the extra flag set. Otherwise the panel's snap
        /// and angle increments apply.
        /// </summary>
        private PickPointData ResolveSnapPoint(RawPickData point)
        {
            string trimmedArg = commandLineArg.TrimEnd(',');
            if (pt1.HasValue && TryParseCommandLineDisplacement(out XYZ typedDisplacement))
                return new PickPointData(pt1.Value + typedDisplacement);

            if (pt1.HasValue && !string.IsNullOrWhiteSpace(trimmedArg) && double.TryParse(trimmedArg, out double typedDistance))
            {
                return GetSnap(point, [pt1.Value], typedDistance, AngleIncrement, true);
            }

            return GetSnap(point, [pt1.Value], SnapIncrement, AngleIncrement);
        }

        /// <summary>
        /// Before a basepoint exists, only the cursor's snap marker is shown. Afterwards copies are
        /// moved, so the originals stay in place until Execute.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (pt1.HasValue && SelectedEntities != null)
            {
                SyncCommandLineArg();
                lastSnapPt = ResolveSnapPoint(point);
                XYZ displacement = lastSnapPt.Point - pt1.Value;

                List<IDrawingEntity> entities = [];
                foreach (var item in SelectedEntities)
                {
                    IDrawingEntity copy = item.Copy();
                    try
                    {
                        copy.Move(displacement);
                        entities.Add(copy);
                    }
                    catch (System.Exception ex)
                    {
                        // An InvalidOperationException ends the command and yields an empty
                        // preview; any other exception propagates.
                        if (EndEarly(ex))
                            return new DesignerCommandPreview();
                        else
                            throw;
                    }
                }

                // Drawn only when the destination differs from the basepoint, together with a
                // status showing the displacement.
                if (pt1 != lastSnapPt.Point)
                {
                    List<XYZ> pts = [pt1.Value, lastSnapPt.Point];
                    var line = new WitnessLine(pts, drawingId, System.Drawing.Color.Red, point.CameraExtents, point.Camera) { ShowAngle = true };
                    OnStatusChanged(new DesignerCommandStatus($"Displacement: {displacement}"));
                    entities.Add(line);
                }

                AddSnapPreview(ref entities, lastSnapPt);

                return new DesignerCommandPreview("select offset", [.. entities]);
            }
            else
            {
                PickPointData snap = GetSnap(point);
                return new DesignerCommandPreview("", GetSnapPreview(snap));
            }
        }

        /// <summary>
        /// Always returns false, and ignores picks during selection.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            if (InputMode == InputMode.Selection) return false;

            SyncCommandLineArg();

            List<XYZ> snapWith = [];
            if (pt1.HasValue) snapWith.Add(pt1.Value);

            // The basepoint snaps against an empty list, as there is no earlier point. It also
            // sets the workplane, which Execute resets.
            if (!pt1.HasValue)
            {
                PickPointData snap = GetSnap(point, snapWith, SnapIncrement, AngleIncrement);
                pt1 = snap.Point;
                UpdateWorkplane(snap, point);
                ClearCommandLineArg();

                OnStatusChanged(new DesignerCommandStatus("Select offset for move"));
            }
            else if (!pt2.HasValue)
            {
                lastSnapPt = ResolveSnapPoint(point);
                pt2 = lastSnapPt.Point;
            }

            // E.g. a basepoint of (1,1,0) and a destination of (4,5,0) move everything by (3,4,0).
            if (pt1.HasValue && pt2.HasValue)
                Execute(pt2.Value - pt1.Value);

            return false;
        }

        /// <summary>
        /// Only an XYZ under "basepoint" is used. It presets pt1 so that Start asks straight for
        /// the offset.
        /// </summary>
        public override void ApplyParameters(Dictionary<string, object> parameters)
        {
            if (parameters != null && parameters.TryGetValue("basepoint", out object value) && value is XYZ basePoint)
            {
                pt1 = basePoint;
            }
        }

        /// <summary>
        /// With a preset pt1, the next pick in Basepoint mode is taken as the destination.
        /// </summary>
        public override void Start()
        {
            if (DefaultProperties is DisplacementProps props)
            {
                props.Confirm.Clicked += Confirm_Clicked;
                props.CommandLineArg = "";
            }

            if (pt1.HasValue)
            {
                OnStatusChanged(new DesignerCommandStatus("Select offset for move"));
                InputMode = InputMode.Basepoint;
            }
            else if (SelectedEntities != null && SelectedEntities.Any())
            {
                OnStatusChanged(new DesignerCommandStatus("Select basepoint for move"));
                InputMode = InputMode.Basepoint;
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select Visual entities to move"));
            }
        }

        /// <summary>
        /// Ending selection moves on to the basepoint stage. Ending any later stage executes with
        /// zero, so Execute uses lastSnapPt. With nothing selected, Execute reports that first.
        /// </summary>
        public override bool StepComplete()
        {
            if (InputMode == InputMode.Selection)
            {
                if (SelectedEntities == null || !SelectedEntities.Any())
                {
                    Execute(default);
                }

                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Select basepoint for move"));
            }
            else
            {
                Execute(default);
            }

            return true;
        }

        /// <summary>
        /// True tells the caller the command has already ended with the exception's message.
        /// </summary>
        private bool EndEarly(System.Exception ex)
        {
            if (ex is System.InvalidOperationException)
            {
                OnEnded(new DesignerCommandResult() { Status = ex.Message, Success = false, Entities = null });
                return true;
            }
            return false;
        }

        /// <summary>
        /// All moves form one "Moved" change, committed to the project and returned in the result.
        /// </summary>
        public void Execute(DomainData.DrawingEntity.XYZ displacement)
        {
            ResetWorkplane();

            if (displacement == default && lastSnapPt != null)
            {
                if (pt1.HasValue)
                    displacement = lastSnapPt.Point - pt1.Value;
            }

            if (SelectedEntities != null && SelectedEntities.Any())
            {
                if (displacement != default)
                {
                    EntityChange change = new() { Label = "Moved" };
                    foreach (var item in SelectedEntities)
                    {
                        try
                        {
                            item.Move(displacement);
                            change.TrackChanged([item]);
                        }
                        catch (System.Exception ex)
                        {
                            if (EndEarly(ex))
                                return;
                            else
                                throw;
                        }
                    }
                    IEntityChange output = project.CommitChange(change);
                    OnEnded(new DesignerCommandResult() { Status = "Entities Moved", Success = true, Entities = output });
                    return;
                }
            }

            // Reached with no selection or a displacement that is still zero.
            OnEnded(new DesignerCommandResult { Status = DisallowedTypesSelected ? "No editable entities selected to move" : "No entities selected to move", Success = false, Entities = null });
        }
    }
}
