/*
 * Draws a room boundary as a polygon: each click adds a vertex, the preview shows a polyline or a
 * live UserRegion at the panel's height, and clicking the first vertex or completing the step
 * builds a closed region and commits it. Vertices after the first are flattened to the first
 * vertex's Z. A preview region is kept between previews and updated in place, and dropped whenever
 * building or updating it throws. Undo during the command removes the last vertex.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DomainLogic.DesignCommands
{
	class CreateRoom : BaseDesignCmd
	{
		#region constructors

		/// <summary>
		/// Cached preview; null until the preview polygon has more than three points, and reset to
		/// null on failure so the next preview recreates it.
		/// </summary>
		internal UserRegion previewRegion = null;
		/// <summary>
		/// Placed vertices; the first one's Z sets the plane for all later ones.
		/// </summary>
		internal readonly List<XYZ> vertices = new();
		/// <summary>
		/// Default height, overwritten from RoomProps in the preview and in Execute.
		/// </summary>
		internal double height = 8;

		public CreateRoom(IProjectData project, Guid drawingId) : base(project, drawingId)
		{
			Name = "createroom";
			DisplayName = "Create Room";
			Description = "Create a room";
			Summary = "Create Room defines a new room boundary by drawing a closed polygon. Click to place vertices around the room perimeter and close the polygon by clicking near the first vertex or right-clicking to close automatically. Use Undo during the command to remove the last placed vertex.\n\nRoom height and label are configured in the properties panel. The finished room is added to the project and is available for auto calc grids, auto layout, and calculation commands.";
			InputMode = InputMode.Basepoint;
			HotKeys = new List<HotKey>()
			{
				new HotKey { CommandName = Name, Key = "r" },
			};
			DefaultProperties = new RoomProps(DisplayName);
			SelectableTypes = new List<Type>() { };
			CanRightClickRepeat = true;
		}

		#endregion constructors

		#region functions

		public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
		{
			var snapPt = GetSnap(point, vertices);

			if (vertices.Count == 0)
				return new DesignerCommandPreview("Left click to start boundary", GetSnapPreview(snapPt));
			else
			{
				if (DefaultProperties is RoomProps roomProps)
					height = roomProps.Height;

				var polyVerts = new List<XYZ>();
				polyVerts.AddRange(vertices);
				// The cursor is flattened onto the first vertex's Z, as clicks are.
				var cursorPoint = new XYZ(snapPt.Point.X, snapPt.Point.Y, vertices[0].Z);
				// The preview polygon is the vertices, plus the cursor unless it equals the last
				// vertex, plus the first vertex as a closing point once three vertices exist:
				// three vertices and a free cursor give five points.
				if (cursorPoint != vertices.Last())
					polyVerts.Add(cursorPoint);
				if (cursorPoint != vertices[0] && vertices.Count > 2)
					polyVerts.Add(vertices[0]);

				var previewEnts = new List<IDrawingEntity>();

				var error = "";
				// Invalid vertices yield only the snap marker and the generic prompt.
				if (Polyline3.ValidVerticies(polyVerts))
				{
					// More than three points means at least a closed triangle, so a region is
					// tried; fewer show a plain polyline.
					if (polyVerts.Count > 3)
					{
						if (previewRegion is null)
						{
							try
							{
								previewRegion = UserRegion.CreateRegion(polyVerts.ToArray(), height, drawingId, "Room");
							}
							catch (Exception ex)
							{
								error = ex.Message;
								previewRegion = null;
							}
						}
						else
						{
							if (height != previewRegion.Height)
								previewRegion.Height = height;
							try
							{
								previewRegion.UpdatePerimeter(polyVerts.ToArray());
							}
							catch (Exception ex)
							{
								error = ex.Message;
								previewRegion = null;
							}
						}
						if (previewRegion is not null)
							previewEnts.Add(previewRegion);
						else
						{
							// Failure falls back to a polyline and shows the exception text.
							previewEnts.Add(new Polyline3(polyVerts.ToArray(), drawingId));
							return new DesignerCommandPreview($"Invalid verticies {error}", previewEnts.ToArray());
						}
					}
					else
					{
						previewEnts.Add(new Polyline3(polyVerts.ToArray(), drawingId));
					}
				}

				AddSnapPreview(ref previewEnts, snapPt);

				return new DesignerCommandPreview("Left click to add more verticies to boundary", previewEnts.ToArray());
			}
		}

		internal void Execute()
		{
			if (Polyline3.ValidVerticies(vertices))
			{
				var change = new EntityChange() { Label = "Room created" };
				try
				{
					var label = "Room";
					if (DefaultProperties is RoomProps roomProps)
					{
						height = roomProps.Height;
						label = roomProps.Label;
					}
					// Closes the loop in the vertices list itself before building the region.
					if (vertices[0] != vertices.Last())
						vertices.Add(vertices[0]);
					var region = UserRegion.CreateRegion(vertices.ToArray(), height, drawingId, "Room");
					region.Label = label;
					change.TrackAdded(region);
					var result = project.CommitChange(change);
					OnEnded(new DesignerCommandResult() { Status = "Room created", Success = true, Entities = result });
				}
				catch (Exception ex)
				{
					// Any exception from building or committing ends the command as a failure
					// carrying the exception.
					OnEnded(new DesignerCommandResult() { Status = "Invalid room boundary", Success = false, Entities = null, Exception = ex });
				}
			}
			else
			{
				OnEnded(new DesignerCommandResult() { Status = "Invalid room boundary", Success = false, Entities = null });
			}
		}

		#endregion functions

		#region Commands

		public override void Start()
		{
			vertices.Clear();
			OnStatusChanged(new DesignerCommandStatus("Left click to start Room boundary"));
		}

		public override bool PointSelected(RawPickData point)
		{
			var snapPt = GetSnap(point, vertices);
			if (vertices.Count > 0)
			{
				// Only the first vertex keeps its snapped Z; later picks are flattened to it.
				XYZ pickPoint = new XYZ(snapPt.Point.X, snapPt.Point.Y, vertices[0].Z);
				// Clicking the first vertex executes; if Execute closed the list, the pick now
				// equals the last vertex, so nothing more is added and false is returned.
				if(pickPoint == vertices[0])
					Execute();
				if (pickPoint != vertices[^1])
				{
					vertices.Add(pickPoint);
					UpdateStatus();
					return true;
				}
			}
			else
			{
				vertices.Add(snapPt.Point);
				UpdateStatus();
				return true;
			}
			return false;
		}

		internal virtual void UpdateStatus()
		{
			if (vertices.Count > 1)
				OnStatusChanged(new DesignerCommandStatus($"Boundary has {vertices.Count} verticies, left click to add more or right click to complete.", HasUndoableSteps(), "remove last vertex"));
			else
				OnStatusChanged(new DesignerCommandStatus("Left click to add another vertex", HasUndoableSteps(), "remove last vertex"));
		}

		public override bool StepComplete()
		{
			// Right click or Enter always tries to finish the room, whatever the vertex count.
			Execute();
			return true;
		}

		public override bool HasUndoableSteps()
		{
			return vertices.Count > 0;
		}

		public override void UndoStep()
		{
			// The cached preview region is kept and gets the shorter perimeter on the next
			// preview.
			if (vertices.Count > 0)
				vertices.RemoveAt(vertices.Count - 1);
			UpdateStatus();
		}

		#endregion Commands
	}
}
