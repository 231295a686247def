/*
 * Moves the view to a perspective camera at eye height inside a room and ends the command with
 * that display state, without editing the drawing. With a clip boundary, the target point is the
 * boundary's third face center raised by CameraHeight. Only rooms whose boxes overlap the boundary
 * are candidates, the room centered nearest the target point is picked, and FindRoomCorner places
 * the camera beside that room's first floor vertex. Without a boundary, the drawing's entity
 * bounds are used only when there are no rooms. Any exception ends the command as failed with its
 * message.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands {
    internal class GoInside : BaseDesignCmd {
        public GoInside(IProjectData project, Guid drawingId) : base(project, drawingId) {
            Name = "goinside";
            DisplayName = "Go Inside";
            Description = "Go to a walking height within a central room";
            Summary = "Go Inside positions the camera at eye level inside the room nearest to the center of the current clip boundary, giving you a first-person interior view of the lighting design.\n\nThe camera is placed at roughly standing height near a corner of the room, looking outward across the space. This is especially helpful after setting a clip boundary around a specific room to quickly evaluate how the lighting will feel from a human perspective. No drawing changes are made.";
            SelectableTypes = new List<Type>() { typeof(Region) };
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, ShiftPressed = true, Key = "w" } };
        }
        public override void Start() {
            Execute();
        }
        void Execute() {
            try {
                XYZ point = new XYZ();
                var rooms = RoomSchedule.GetAllRooms(project);
                if (ClipBoundary != null) {
                    point = ClipBoundary.GetFaceCenterPoints()[2] + CameraHeight;
                    // With no rooms, the camera goes to the raised face point using the fixed
                    // diagonal view and no clipping bounds.
                    if (rooms.Length == 0) {
                        GoToPosition(point);
                        return;
                    }
                    // If no room overlaps the boundary, FindClosestRoom gets an empty array,
                    // returns null, and the camera falls back to the face point.
                    var closetsRoomToCenter = FindRoomsInBounds(rooms, ClipBoundary);
                    var closetRooms = FindClosestRoom(closetsRoomToCenter, point);
                    if (closetRooms == null) {
                        GoToPosition(point);
                        return;
                    }
                    var c2 = FindRoomCorner(closetRooms);
                    // A corner outside the boundary keeps its X and Y but gets Z = boundary Min.Z
                    // + 5.5, so Min.Z 10 gives 15.5; both branches then look along the corner's
                    // direction.
                    if (!ClipBoundary.IsPointInside(c2.position)) {
                        c2.position.Z = ClipBoundary.Min.Z + CameraHeight.Z;
                        GoToPosition(c2.position, c2.dir);
                    }
                    else {
                        GoToPosition(c2.position, c2.dir);
                    }
                    return;
                }
                var drawing = project.GetDrawingEntities(base.drawingId);
                var bounds = new BoundingBoxCentriod();
                var list = drawing.ToArray();
                // The bounds are filled from every drawing entity but are read only in the
                // no-rooms case below.
                DisplayDrawingState.UpdateBounds(bounds, list);
                if (rooms == null || rooms.Count() == 0) {
                    GoToPosition(bounds.Average);
                    return;
                }
                // Here point is still the value built at the start of Execute, not a point taken
                // from the drawing bounds.
                var closetRoom = FindClosestRoom(rooms, point);
                if (closetRoom == null) {
                    GoToPosition(point);
                    return;
                }
                var corner = FindRoomCorner(closetRoom);
                GoToPosition(corner.position, corner.dir);
            }
            catch (Exception ex) {
                OnEnded(new DesignerCommandResult { Entities = null, Status = ex.Message, Success = false });
            }
        }
        /// <summary>
        /// Without a floor, the camera sits at the box center facing +X. Otherwise it steps 1 unit
        /// from the first edge vertex toward the room's third face center and rises 5.5; vertex
        /// (0,0,0) and face point (4,3,0) give direction (0.8,0.6,0) and position (0.8,0.6,5.5). A
        /// zero-length direction becomes (0.5,0.5,0), which is not normalized.
        /// </summary>
        static (XYZ position, XYZ dir) FindRoomCorner(Region room) {
            var floor = room.GetFloor();
            if (floor == null) {
                return new(room.BoundingBox().Center, new XYZ(1, 0, 0));
            }
            var vertices = floor.GetEdgeVertices();
            if (floor != null && vertices.Length != 0) {
                var dir = room.BoundingBox().GetFaceCenterPoints()[2] - vertices[0];
                if (dir.Magnitude > 0) {
                    dir.Normalize();
                }
                else {
                    dir = new XYZ(0.5, 0.5, 0);
                }
                return new(vertices[0] + dir * 1 + CameraHeight, dir);
            }
            // Reached only when the floor has no vertices: box center at the box's lowest Z,
            // raised by CameraHeight.
            var b = room.BoundingBox();
            return new(new XYZ(b.Center.X, b.Center.Y, b.Min.Z) + CameraHeight, new XYZ(0.5, 0.5, 0));
        }
        /// <summary>
        /// Rooms under area 100 are skipped, but rooms[0] is the starting answer. If every room is
        /// small, the first room is returned, as with areas 50 and 80; null comes only from a null
        /// or empty array.
        /// </summary>
        static Region FindClosestRoom(Region[] rooms, XYZ point) {
            if (rooms == null || rooms.Length == 0) {
                return null;
            }
            Region closestRoom = rooms[0];
            var closestDistance = double.MaxValue;
            foreach (var room in rooms) {
                var area = room.Area();
                if (area < 100) {
                    continue;
                }
                var bounds = room.BoundingBox();
                var roomCenter = bounds.Center;
                var distance = XYZ.Distance(point, roomCenter);
                if (distance < closestDistance) {
                    closestDistance = distance;
                    closestRoom = room;
                }
            }
            return closestRoom;
        }
        /// <summary>
        /// Overlap is tested on bounding boxes, so an L-shaped room can count even when its
        /// footprint misses the boundary.
        /// </summary>
        static Region[] FindRoomsInBounds(Region[] rooms, BoundingBox bounds) {
            var result = new List<Region>();
            foreach (var room in rooms) {
                if (bounds.Overlaps(room.BoundingBox())) {
                    result.Add(room);
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// This variant always looks along (0.5,0.5,0) and leaves ClippingBounds unset.
        /// </summary>
        void GoToPosition(XYZ position) {
            var display = new DomainData.Display.DisplayState {
                CameraAction = DomainData.Display.CameraAction.LookAtCamera,
                CameraUp = new XYZ(0, 0, 1),
                IsPerspective = true,
                CameraPosition = position,
                CameraDirection = new XYZ(0.5, 0.5, 0)
            };
            OnEnded(new DesignerCommandResult {
                Status = "Moved to room center",
                Success = true,
                Exception = null,
                Display = display
            });
        }
        /// <summary>
        /// Passes the current ClipBoundary as the clipping bounds; in the no-boundary path this is
        /// null.
        /// </summary>
        void GoToPosition(XYZ position, XYZ direction) {
            var display = new DomainData.Display.DisplayState {
                CameraAction = DomainData.Display.CameraAction.LookAtCamera,
                CameraUp = new XYZ(0, 0, 1),
                IsPerspective = true,
                CameraPosition = position,
                CameraDirection = direction,
                ClippingBounds = ClipBoundary
            };
            OnEnded(new DesignerCommandResult {
                Status = "Moved to room center",
                Success = true,
                Exception = null,
                Display = display
            });
        }

        /// <summary>
        /// Eye-height offset of 5.5 along Z, added to every camera position computed here and
        /// shared by all instances.
        /// </summary>
        static XYZ CameraHeight = new XYZ(0, 0, 5.50);
    }
}
