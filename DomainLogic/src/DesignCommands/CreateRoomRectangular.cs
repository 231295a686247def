/*
 * Creates an axis-aligned rectangular room from two clicked corners, on top of the CreateRoom
 * command it inherits from. The first click stores one corner in the inherited vertices list.
 * While the cursor moves, GetPreviewEntities builds the rectangle from that corner and the snapped
 * cursor, then shows either a live region preview or a plain polyline. The live preview is kept in
 * the inherited previewRegion field and reused between moves. The second click replaces the stored
 * corner with the full set of rectangle corners and calls the inherited Execute. Room height comes
 * from the RoomProps default properties.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System.Text;

namespace DomainLogic.DesignCommands
{
    internal class CreateRoomRectangular : CreateRoom
    {
        /// <summary>
        /// Uses the Ctrl+R hotkey and allows no entity picking, because input is by clicked points
        /// only.
        /// </summary>
        public CreateRoomRectangular(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "createroomrectangular";
            DisplayName = "Create Room Rectangular";
            Description = "Create a rectangular room";
            InputMode = InputMode.Basepoint;
            Summary = "Create Room Rectangular defines a new room boundary by clicking opposite corners of a axis aligned rectangle.";
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "r", CtrlPressed = true } };
            DefaultProperties = new RoomProps(DisplayName);
            SelectableTypes = new List<Type>();
            CanRightClickRepeat = true;
        }

        /// <summary>
        /// Before the first corner exists, only the snap marker is shown.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            PickPointData snapped = GetSnap(point);
            if (vertices.Count == 0)
            {
                return new DesignerCommandPreview("Left click first corner", GetSnapPreview(snapped));
            }

            // Height is read again on every cursor move, so an edited property shows up in the
            // preview at once.
            if (DefaultProperties is RoomProps regionProps)
            {
                height = regionProps.Height;
            }

            // Builds the rectangle from the first stored corner and the current snapped cursor
            // point.
            var verticies = RectangularCalcGrid.CreateVerticies(vertices[0], snapped.Point).ToList();
            for (int i = 0; i < verticies.Count; i++)
            {
                //use same Z as the first vertex
                verticies[i] = new XYZ(verticies[i].X, verticies[i].Y, verticies[0].Z);
            }
                   
            var displayVerticies = new List<IDrawingEntity>();
            StringBuilder messages = new();
            // If the corners are not valid, no shape is drawn and only the snap marker is
            // returned.
            if (Polyline3.ValidVerticies(verticies))
            {
                // Appends the first point to close the ring, so more than three points means at
                // least three corners plus the closing point.
                verticies.Add(verticies[0]);
                if (verticies.Count > 3)
                {
                    // The preview region is created once and then updated in place on later moves.
                    if (previewRegion == null)
                    {
                        try
                        {
                            previewRegion = UserRegion.CreateRegion(verticies.ToArray(), height, drawingId, "Room");
                        }
                        catch (Exception e)
                        {
                            messages.Append(e.Message);
                            previewRegion = null;
                        }
                    }
                    else
                    {
                        // Height is written only when it differs from the preview's current
                        // height.
                        if (height != previewRegion.Height)
                        {
                            previewRegion.Height = height;
                        }
                        try
                        {
                            previewRegion.UpdatePerimeter(verticies.ToArray());
                        }
                        catch (Exception e)
                        {
                            messages.Append(e.Message);
                            // A failed update drops the preview, so the next move tries to create
                            // a new one.
                            previewRegion = null;
                        }
                    }
                    if (previewRegion != null)
                    {
                        displayVerticies.Add(previewRegion);
                    }
                    else
                    {
                        // Falls back to an outline polyline and returns early with the error text
                        // and no snap marker.
                        displayVerticies.Add(new Polyline3(verticies.ToArray(), drawingId));
                        return new DesignerCommandPreview("Invalid verticies " + messages.ToString(), displayVerticies.ToArray());
                    }
                }
                else
                {
                    displayVerticies.Add(new Polyline3(verticies.ToArray(), drawingId));
                }
            }

            AddSnapPreview(ref displayVerticies, snapped);

            return new DesignerCommandPreview("Left click to add more verticies to boundary", displayVerticies.ToArray());
        }

        /// <summary>
        /// Snapping gets the stored vertices as context. A second click on the same point as the
        /// stored corner is ignored and returns false.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            PickPointData snapped = GetSnap(point, vertices);
            if (vertices.Count > 0)
            {
                if (snapped.Point != vertices[^1])
                {
                    var verticies = RectangularCalcGrid.CreateVerticies(vertices[0], snapped.Point);
                    // Clears the list first so that Execute sees only the rectangle corners and
                    // not the original click as well.
                    vertices.Clear();
                    vertices.AddRange(verticies);
                    Execute();
                    return true;
                }
            }
            else
            {
                vertices.Add(snapped.Point);
                UpdateStatus();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The prompt depends only on whether the first corner has been placed.
        /// </summary>
        internal override void UpdateStatus()
        {
            if (vertices.Count > 0)
            {
                OnStatusChanged(new DesignerCommandStatus("Select opposite corner", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Left click to start room", HasUndoableSteps(), "remove last vertex"));
            }
        }
    }
}
