/*
 * Turns the selected Region rooms into editable UserRegion rooms in one undoable change. Start
 * runs the conversion at once when Regions are already selected; otherwise it posts a status
 * prompt. StepComplete runs the conversion on whatever Regions are selected at that point. Execute
 * reads each room's floor outline and bounding-box height, builds a closed UserRegion that carries
 * the old label, marks the old room as removed, and points matching arrangements at the new room.
 * All additions, removals and arrangement edits go into one EntityChange, which is committed once
 * at the end, and OnEnded reports the outcome.
 */
using DomainData.DrawingEntity;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using DomainData.Project;

namespace DomainLogic.DesignCommands
{
    internal class CreateRoomFromExisting : BaseDesignCmd
    {
        /// <summary>
        /// Sets the command metadata and the Ctrl+Shift+R hotkey, and limits picking to the two
        /// listed region types.
        /// </summary>
        public CreateRoomFromExisting(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "createroomexisting";
            DisplayName = "Convert Room";
            Description = "Create a room based on a Revit room";
            Summary = "Convert Rooms replaces imported Revit room geometry with editable rooms that can be modified in the designer. Select the imported rooms you want to convert.\n\nThe command creates an editable room with the same floor perimeter and height as each selected imported room. Any luminaire arrangements referencing the original room are updated to reference the new room, keeping smart layout strategies intact. The original imported rooms are then removed. The resulting rooms can be resized with Edit Room and managed independently from the Revit source data.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "r", ShiftPressed = true, CtrlPressed = true } };
            SelectableTypes = new List<Type> { typeof(Region), typeof(EngineRegion) };
            CanRightClickRepeat = true;
        }

        /// <summary>
        /// Takes the rooms to convert, and fails without committing anything when the list is null
        /// or empty.
        /// </summary>
        private void Execute(List<Region> basis)
        {
            if (basis == null || !basis.Any())
            {
                OnEnded(new DesignerCommandResult { Status = "No rooms selected", Success = false });
                return;
            }

            var change = new EntityChange { Label = "Room converted" };
            // Where is deferred, so this filter runs again each time the inner loop below
            // enumerates it; the ToList there takes a snapshot of the matches before their RoomId
            // is rewritten.
            var arrangements = project.GetDrawingEntityType<DomainData.Arrangement.Arrangement>(drawingId)
                .Where(x => x.Settings.RoomId.HasValue);

            foreach (var toCopy in basis)
            {
                try
                {
                    var floor = toCopy.GetFloor();
                    // A room with no floor is skipped silently and adds nothing to the change.
                    if (floor != null)
                    {
                        // The height comes from the bounding box of the whole room, not from the
                        // floor outline.
                        var height = toCopy.BoundingBox().Height;
                        var verticies = floor.GetEdgeVertices().ToList();
                        // Closes the outline ring. For example, A,B,C,D becomes A,B,C,D,A, and an
                        // outline that already ends on its first point is left as it is.
                        if (verticies[0] != verticies.Last())
                        {
                            verticies.Add(verticies[0]);
                        }

                        // The new region gets the floor outline and the measured height, and it
                        // takes the old room's label on the next line.
                        var newRegion = UserRegion.CreateRegion(verticies.ToArray(), height, drawingId, "Room");
                        newRegion.Label = toCopy.Label;
                        change.TrackAdded(newRegion);
                        change.TrackRemoved(new List<DomainData.Entity.IEntity> { toCopy });

                        // Every arrangement pointing at this room is retargeted to the new room.
                        foreach (var arrangement in arrangements.Where(x => x.Settings.RoomId == toCopy.Id).ToList())
                        {
                            arrangement.Settings.RoomId = newRegion.Id;
                            change.TrackChanged(arrangement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A room that cannot be converted ends the command without committing any.
                    OnEnded(new DesignerCommandResult { Status = $"Error converting room: {ex.Message}", Success = false, Exception = ex });
                    return;
                }
            }

            // The commit and the success result happen even when every room was skipped.
            var results = project.CommitChange(change);
            OnEnded(new DesignerCommandResult { Status = "Room created", Success = true, Entities = results });
        }

        /// <summary>
        /// Only Region instances from the selection count; an empty or missing selection leaves the
        /// command waiting for picks.
        /// </summary>
        public override void Start()
        {
            var selected = SelectedEntities?.OfType<Region>().ToList();
            if (selected != null && selected.Any())
            {
                Execute(selected);
            }
            else
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// Shows the count only when more than one room is picked. For example, three picks give "
        /// 3 rooms selected, ..." and a single pick gives the generic prompt.
        /// </summary>
        private void UpdateStatus()
        {
            var selected = SelectedEntities?.OfType<Region>().Count() ?? 0;
            if (selected > 1)
            {
                OnStatusChanged(new DesignerCommandStatus($" {selected} rooms selected, select more or right click to convert rooms.", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("select rooms to convert", HasUndoableSteps(), "remove last vertex"));
            }
        }

        /// <summary>
        /// Converts whatever is selected and always reports the step as complete; a null or empty
        /// selection ends in Execute's "No rooms selected" failure.
        /// </summary>
        public override bool StepComplete()
        {
            var selected = SelectedEntities?.OfType<Region>().ToList();
            Execute(selected);
            return true;
        }
    }
}
