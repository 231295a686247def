/*
 * Runs an interactive edit that drags one side of a selected boundary-based arrangement to a new
 * position. Start and StepComplete in Selection mode call CheckForArrangment, which turns away
 * strategy types edited by other commands, snapshots the perimeter, builds a preview copy and
 * switches to Basepoint mode. Each pair of PointSelected picks (a side midpoint, then a target
 * point) moves that side through ApplyDisplacement and writes the result into the preview with
 * UpdateArrangement. Execute, reached through StepComplete in Basepoint mode, copies the preview's
 * Pt1 to Pt3 onto the original and commits; Cancel reports the original as added back.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    internal class EditArrangement : BaseDesignCmd
    {
		private Arrangement? toEdit = null;
		private Arrangement? previewArrangement = null;

		/// <summary>
		/// Start of the current drag, set by the first pick on a side midpoint and cleared with
		/// editEnd once the drag is applied.
		/// </summary>
		private XYZ? editStart = null;
		private XYZ? editEnd = null;

		/// <summary>
		/// Perimeter snapshot that a drag is applied to; refreshed from the preview before each new
		/// drag so consecutive edits build on each other.
		/// </summary>
		private XYZ[]? verticies = null;

		/// <summary>
		/// Set after the first completed drag; Execute commits only when this is true, otherwise it
		/// ends with "No changes made".
		/// </summary>
		private bool edited = false;

		private bool editingSide = false;

		/// <summary>
		/// Index of the first vertex of the picked side, so the side runs from sideIndex to
		/// sideIndex + 1; -1 until a side is found.
		/// </summary>
		private int sideIndex = -1;

        public EditArrangement(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "editarrangement";
            DisplayName = "Edit Arrangement";
            Description = "Edit arrangement boundary";
			Summary = "Edit Arrangement allows users to adjust the perimeter of an arrangement after it has been created. Select an arrangement and then start the command from the dynamic toolbar in the properties panel. \r\nThis command will not work on arragements that are based on a room boundary.";
			InputMode = InputMode.Selection;
			// Ctrl+Shift+B starts the command; only arrangements can be picked while in Selection
			// mode.
			HotKeys = new List<HotKey>() { new HotKey() { CommandName = Name, Key = "b", ShiftPressed = true, CtrlPressed = true } };
			CanRightClickRepeat = true;

			SelectableTypes = new List<Type>() { typeof(Arrangement) };
        }


		public override void Start()
		{
			if (!CheckForArrangment())
			{
				OnStatusChanged(new DesignerCommandStatus("Select a boundary based arrangement"));
			}
			else
			{
				// An empty pick gives an initial preview showing the copy and its side midpoint
				// markers before the cursor moves.
				OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
			}
		}

		private bool CheckForArrangment()
		{
			if (SelectedEntities != null && SelectedEntities.Any())
			{
				toEdit = SelectedEntities?.OfType<Arrangement>().FirstOrDefault();
				// Rejected strategies end the command and clear toEdit, so the code below does not
				// run for them.
				if (toEdit != null && toEdit.StrategyTypeName == "SmartLayoutEngine")
				{
					OnEnded(new DesignerCommandResult()
					{
						Success = false,
						Status = "Cannot edit room based arrangements"
					});
					toEdit = null;
					return false;
				}
				if (toEdit != null)
				{
					if (toEdit.StrategyTypeName == "PathBySpacing" || toEdit.StrategyTypeName == "PathByQuantity")
					{
						OnEnded(new DesignerCommandResult()
						{
							Success = false,
							Status = "Path arrangements must be edited with the editarrangementpath command"
						});
						toEdit = null;
						return false;
					}
				}
				if (toEdit != null)
				{
					if (toEdit.StrategyTypeName == "ArcBySpacing" || toEdit.StrategyTypeName == "ArcByQuantity")
					{
						OnEnded(new DesignerCommandResult()
						{
							Success = false,
							Status = "Arc arrangements must be edited with the editarrangementarc command"
						});
						toEdit = null;
						return false;
					}
				}
				if (toEdit != null)
				{
					if (toEdit.StrategyTypeName == "CircleByQuantity")
					{
						OnEnded(new DesignerCommandResult()
						{
							Success = false,
							Status = "Circle arrangements must be edited with the editarrangementcircle command"
						});
						toEdit = null;
						return false;
					}
				}
			}

			// Switching to Basepoint makes the next StepComplete call Execute. The original is
			// reported as removed in the status change so only the preview copy is edited and
			// shown.
			if (toEdit != null)
			{
				InputMode = InputMode.Basepoint;
				EntityChange ownChange = new EntityChange();
				ownChange.TrackRemoved(new List<IEntity>() { toEdit });
				verticies = toEdit.Perimeter;
				previewArrangement = toEdit.Copy();

				OnStatusChanged(new DesignerCommandStatus("Select edit point", ownChange));
				return true;
			}

			OnStatusChanged(new DesignerCommandStatus("Select an arrangement"));
			return false;
		}

		public override void Cancel()
		{
			if (toEdit != null)
			{
				EntityChange ownChange = new EntityChange();
				ownChange.TrackAdded(new List<IEntity>() { toEdit });

				// Reverses the removal reported when the arrangement was selected, so a cancelled
				// edit leaves the original in place.
				OnStatusChanged(new DesignerCommandStatus("", ownChange));
			}

			base.Cancel();
		}

		public override bool StepComplete()
		{
			if (InputMode == InputMode.Selection)
			{
				CheckForArrangment();
			}
			else if (InputMode == InputMode.Basepoint)
			{
				Execute();
			}
			return true;
		}

		public void Execute()
		{
			if (toEdit != null && previewArrangement != null && edited)
			{
				EntityChange ownChange = new EntityChange("Edit Arrangement");

				toEdit.Settings.Pt1 = previewArrangement.Settings.Pt1;
				toEdit.Settings.Pt2 = previewArrangement.Settings.Pt2;
				toEdit.Settings.Pt3 = previewArrangement.Settings.Pt3;
				toEdit.Generate(project, null, null, null);
				ownChange.TrackChanged(new List<IEntity>() { toEdit });
				var result = project.CommitChange(ownChange);

				toEdit = null;

				OnEnded(new DesignerCommandResult() { Success = true, Status = "Arrangment edited", Entities = result });
			}
			else
			{
				OnEnded(new DesignerCommandResult() { Success = false, Status = "No changes made" });
			}
		}

		private XYZ[] ApplyDisplacement(XYZ[] verticies, XYZ point)
		{
			// Works on a copy so the snapshot in verticies stays unchanged while the preview
			// follows the cursor.
			var result = verticies.ToArray();

			if (editStart == null)
			{
				return result;
			}

			XYZ displacement = point - editStart.Value;
			if(sideIndex >= 0 && sideIndex < result.Length)
			{
				int next = (sideIndex + 1) % verticies.Length;
				int nextNext = (sideIndex + 2) % verticies.Length;
				// A repeated vertex, such as the closing copy of the first point, would give a
				// zero-length direction, so the vertex after it is used instead.
				if(result[next] == result[nextNext]) 
				{
					nextNext = (sideIndex + 3) % verticies.Length;
				}

				// The side moves only along the direction of the following side. Example: square
				// (0,0),(10,0),(10,10),(0,10),(0,0), sideIndex 1: next 2, nextNext 3, direction
				// (10,0) normalized to (1,0); a drag of (3,5) projects to (3,0), moving vertices 1
				// and 2 to (13,0) and (13,10).
				XYZ sideDirection = result[next] - result[nextNext];
				if(sideDirection.Magnitude > 0)
				{
					sideDirection.Normalize();

					XYZ thisDisplacement = displacement.DotProduct(sideDirection) * sideDirection;

					result[next] += thisDisplacement;
					result[sideIndex] += thisDisplacement;
				}

				// The perimeter is handled as closed with the last vertex equal to the first, so
				// moving either end vertex must update its twin.
				if(sideIndex == 0)
				{
					result[result.Length - 1] = result[0];
				}

				if(next == verticies.Length - 1)
				{
					result[0] = result[next];
				}

				return result;
			}

			return result;
		}

		public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
		{
			var result = new List<IDrawingEntity>();
			string status = "room edit";

			if (toEdit != null && previewArrangement != null)
			{
				if (InputMode == InputMode.Basepoint)
				{
					if(editStart != null && editEnd == null && verticies != null)
					{
						// While dragging, the preview is rebuilt from the snapshot and the snapped
						// cursor each time, not added to the previous preview.
						var snap = GetSnap(point);
						var snapPoint = ApplyDisplacement(verticies, snap.Point);
						if (editingSide)
						{
							try
							{
								UpdateArrangement(previewArrangement, snapPoint);
								previewArrangement.Generate(project, null, null, null);
							}
							catch { }

							result.Add(previewArrangement);
							status = "dragging side";
						}
					}
					else
					{
						result.Add(previewArrangement);
					}

					var editPoints = GetEditPoints(previewArrangement);
					if (editPoints != null)
					{
						for (int i = 0; i < editPoints.Length; i++)
						{
							result.Add(new DomainData.DrawingEntity.Point(drawingId)
							{
								Location = editPoints[i],
								Color = System.Drawing.Color.Red,
								Style = DomainData.DrawingEntity.Point.PointStyle.x
							});
						}
					}
				}
			}

			// Before a drag, the cursor snaps to the preview perimeter; once a drag has started,
			// or if nothing on the perimeter matches, general snapping is used.
			PickPointData pickPointData = DomainLogic.ObjectSnap.OnEntity.SnapOnVertexArray.GetSnap(
				point.Point, point.PickOrigin, point.PickDirection,
				previewArrangement?.Id ?? Guid.Empty,
				previewArrangement?.Perimeter ?? Array.Empty<XYZ>(),
				new List<IDrawingEntity>(),
				new List<XYZ>(),
				ObjectSnap.Settings,
				false);
			if (pickPointData == null || editStart != null)
			{
				pickPointData = GetSnap(point);
			}
			result.AddRange(GetSnapPreview(pickPointData));

			return new DesignerCommandPreview(status, result.ToArray());
		}

        public override bool PointSelected(RawPickData point)
        {
			if(toEdit == null)
			{
				return false;
			}

			if(editStart == null && previewArrangement != null)
			{
				// Picks the latest preview perimeter so a new drag starts from the result of the
				// previous one.
				verticies = previewArrangement.Perimeter;
			}

			var editPoint = GetEditPoint(point);
			if(editPoint != null)
			{
				if(editStart == null)
				{
					editStart = editPoint;
					if(previewArrangement != null)
					{
						verticies = previewArrangement.Perimeter;
					}
				}
				else if(editEnd == null)
				{
					editEnd = editPoint;
				}
			}

			// A completed start and end pair applies the drag to the preview and resets both
			// points, so the user can pick another side.
			if(editStart != null && editEnd != null && verticies != null && previewArrangement != null)
			{
				var updatedVerticies = ApplyDisplacement(verticies, editEnd.Value);
				UpdateArrangement(previewArrangement, updatedVerticies);
				editStart = null;
				editEnd = null;
				edited = true;

				OnStatusChanged(new DesignerCommandStatus("Pick another point to edit or right click to end"));
			}

			// Always false; the command ends only through StepComplete or Cancel.
			return false;
        }

		private static void UpdateArrangement(Arrangement arrangement, XYZ[] verticies)
		{
			if (arrangement == null) return;

			// Both directions come from the current Pt1 to Pt3 before they are overwritten. The
			// perimeter lies MountingHeight along secondaryDir from those points, so the offset is
			// subtracted back out.
			XYZ primaryDir = XYZ.Normalize(arrangement.Settings.Pt1 - arrangement.Settings.Pt2);
			XYZ secondaryDir = XYZ.CrossProduct(XYZ.Normalize(arrangement.Settings.Pt3 - arrangement.Settings.Pt2), primaryDir);
			XYZ normalOffset = arrangement.Settings.MountingHeight * secondaryDir;
			// Only the first three vertices are written back, as the arrangement's three defining
			// points.
			arrangement.Settings.Pt1 = verticies[0] - normalOffset;
			arrangement.Settings.Pt2 = verticies[1] - normalOffset;
			arrangement.Settings.Pt3 = verticies[2] - normalOffset;
		}

		private XYZ? GetEditPoint(RawPickData point)
		{
			if (toEdit == null || previewArrangement == null) return null;

			double matchDistanceSq = double.MaxValue;
			this.ObjectSnap.Settings.WindowExtents = point.CameraExtents;

			// Only midpoint snapping is on, so an edit can start only from a side midpoint,
			// matching the red markers in the preview.
			ObjectSnap.SnapSettings snapSettings = new ObjectSnap.SnapSettings(false)
			{
				MidPoint = true,
				EndPoint = false,
				Enabled = true,
				WindowExtents = this.ObjectSnap.Settings.WindowExtents
			};

			PickPointData pickPoint = DomainLogic.ObjectSnap.OnEntity.SnapOnVertexArray.GetSnap(point.Point, point.PickOrigin, point.PickDirection, previewArrangement.Id, previewArrangement.Perimeter, new List<IDrawingEntity>(), new List<XYZ>(), snapSettings, false);

			// With a drag under way, the end point may be anywhere the normal snap settings allow,
			// not only on the perimeter.
			if (editStart != null)
			{
				var snap = GetSnap(point);
				return snap.Point;
			}

			// Because matchDistanceSq starts at double.MaxValue, any snap of a known type is
			// accepted.
			if (toEdit != null && pickPoint != null && pickPoint.PointType != PickPointType.NONE && pickPoint.MatchDistance < matchDistanceSq && verticies != null)
			{
				// A non-end snap means a side was picked; the scan below finds the first segment
				// that holds the point and records it as sideIndex.
				editingSide = pickPoint.PointType != PickPointType.END;

				for (int i = 0; i < verticies.Length - 1; i++)
				{
					if (DomainData.GeometryMath.ThreeD.OnSegment(verticies[i], pickPoint.Point, verticies[i + 1]))
					{
						sideIndex = i;
						break;
					}	
				}
				return pickPoint.Point;
			}

			return null;
		}

		private static XYZ[]? GetEditPoints(Arrangement? array)
		{
			if (array == null)
			{
				return null;
			}

			List<XYZ> result = new List<XYZ>();

			// The loop stops one short because the closed perimeter's last vertex repeats the
			// first, giving one midpoint per side.
			for (int i = 0; i < array.Perimeter.Length - 1; i++)
			{
				var pt = DomainData.GeometryMath.ThreeD.MidPointOfLine(array.Perimeter[i], array.Perimeter[i + 1]);
				result.Add(pt);
			}

			return result.ToArray(); 
		}
    }
}
