/*
 * Builds a room in one step from the active clip boundary: on StepComplete it takes the boundary's
 * floor outline, closes it, creates a UserRegion of the boundary's height with the label from
 * RoomNameProps (default "Boundary"), makes that label unique among existing regions, and commits
 * it. The preview draws the boundary's box line, and no point picking is involved.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
	class CreateRoomFromClipBoundary : BaseDesignCmd
	{
		public CreateRoomFromClipBoundary(IProjectData project, Guid drawingId) : base(project, drawingId)
		{
			Name = "createroomclipboundary";
			DisplayName = "Create Room From Boundary";
			Description = "Create a room based on current clip boundary";
			Summary = "Create Room from Clip Boundary quickly creates a room whose perimeter matches the current clip boundary rectangle. This is useful when you have framed a specific area with the clip boundary and want a calculation room that exactly matches that framed region.\n\nNo point picking is required. The command reads the current clip boundary and uses it as the room perimeter. If a room with the same label already exists, a numeric suffix is added to keep names unique.";
			InputMode = InputMode.Selection;
			HotKeys = new List<HotKey>()
			{
				new HotKey { CommandName = Name, Key = "r", AltPressed = true },
			};
			DefaultProperties = new RoomNameProps(DisplayName);
			SelectableTypes = new List<Type>() { };
			CanRightClickRepeat = true;
		}

		private void Execute()
		{
			if (ClipBoundary is null || !ClipBoundary.IsValid)
			{
				OnEnded(new DesignerCommandResult() { Status = "No clip boundary active", Success = false });
			}
			else
			{
				var change = new EntityChange() { Label = "Room based on clip boundary" };
				try
				{
					if (ClipBoundary is not null)
					{
						// set the bottom of the room to the isolation boundary elevation
						var verts = ClipBoundary.GetFloorBoundary().ToList();
						// Closes the outline by repeating its first vertex when needed.
						if (verts[0] != verts.Last())
							verts.Add(verts[0]);
						var boundary = "Boundary";
						if (DefaultProperties is RoomNameProps roomProps && !string.IsNullOrWhiteSpace(roomProps.Label))
							boundary = roomProps.Label;
						var region = UserRegion.CreateRegion(verts.ToArray(), ClipBoundary.Height, drawingId, boundary);
						var existingRegions = project.GetEntityType<UserRegion>();
						var count = 0;
						// Tests the label the region was created with, then tries numbered
						// suffixes: if "Lobby" and "Lobby 1" exist, the region ends up as "Lobby
						// 2".
						while (existingRegions.Any(x => x.Label == region.Label))
						{
							count++;
							region.Label = $"{boundary} {count}";
						}
						change.TrackAdded(region);
					}
				}
				catch (Exception ex)
				{
					OnEnded(new DesignerCommandResult() { Status = $"Error creating room: {ex.Message}", Success = false, Exception = ex });
					return;
				}
				// Reached only when building succeeded, since the catch ends the command and
				// returns.
				var result = project.CommitChange(change);
				OnEnded(new DesignerCommandResult() { Status = "Room created", Success = true, Entities = result });
			}
		}

		public override bool StepComplete()
		{
			Execute();
			return true;
		}

		public override void Start()
		{
			OnStatusChanged(new DesignerCommandStatus("Enter a label for your room, then right click to create room from current isolation"));
		}

		public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
		{
			if (ClipBoundary is null)
				return new DesignerCommandPreview("No active clip boundary", null);
			// The preview uses the box boundary line, while Execute uses GetFloorBoundary.
			var boundaryVerts = ClipBoundary.GetBoxBoundaryLine();
			if (Polyline3.ValidVerticies(boundaryVerts))
			{
				IDrawingEntity[] previewEnts = [new Polyline3(boundaryVerts.ToArray(), drawingId)];
				return new DesignerCommandPreview("", previewEnts);
			}
			return new DesignerCommandPreview("No valid boundary line", null);
		}
	}
}
