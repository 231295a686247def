/*
 * Runs an interactive copy: it gathers a selection, then a basepoint, then any number of
 * destinations, and commits one duplicate of the whole selection per destination as its own
 * project change. The preview path (GetPreviewEntities) and the click path (PointSelected) both
 * resolve the cursor through ResolveSnapPoint, measured from GetStepStartPoint, so what is
 * previewed is what gets committed. Typed command-line text is held both in DisplacementProps and
 * in a cached field, and SyncCommandLineArg must run before any resolution so the two agree. Every
 * copy's offset is destination minus Basepoint, never the previous destination.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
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
	/// <summary>
	/// Duplicates selected entities and places each copy at one or more user-chosen destination points.
	///
	/// Flow:
	///   Selection mode  — user selects objects to copy (or pre-selects before invoking).
	///   Basepoint mode  — first click sets the copy anchor point.
	///   Additional clicks — each added click plants a copy at that location; the user can keep
	///                       clicking to create multiple copies.
	///
	/// Right-click or Execute ends the command, leaving the originals untouched.
	///
	/// Each copy step is committed immediately when the user picks a destination. That gives
	/// the project undo manager real redo-stack entries, allowing users to remove work with undo
	/// and redo it again with redo.
	/// </summary>
	class CopyCmd : BaseDesignCmd
	{
		#region State

		/// <summary>
		/// Null until the first pick after selection; once set, every copy's offset is measured
		/// from it.
		/// </summary>
		private XYZ? Basepoint = null;
		/// <summary>
		/// Committed destinations in pick order; the last entry is the start of the next step.
		/// </summary>
		private readonly List<XYZ> DestinationPoints = new();

		/// <summary>
		/// Last point resolved by a preview or click; StepComplete reuses it to commit typed input
		/// without another click, and it is null until the first resolution after the basepoint.
		/// </summary>
		private PickPointData lastSnapPt;

		#endregion State

		public CopyCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
		{
			Name = "copy";
			DisplayName = "Copy";
			Description = "Copy entities on drawing";
			Summary = "Copy duplicates selected entities and places the copies at one or more new locations. Start the command and select the entities to copy, or pre-select them first. Pick a basepoint as the grip anchor, then pick a destination for the first copy.\n\nUnlike Move, the originals remain in place while copies are created at each destination. Continue picking additional points to place multiple copies. A live preview shows each copy at the cursor position as you work. Right-click or press Escape when done.";
			InputMode = InputMode.Selection;
			HotKeys = new List<HotKey>()
			{
				new HotKey { CommandName = Name, Key = "c", CtrlPressed = true },
				new HotKey { CommandName = Name, Key = "c" },
			};
			CanRightClickRepeat = true;
			DefaultProperties = new DisplacementProps(DisplayName);
			DisallowPlaceholders = true;
		}

		/// <summary>
		/// Plants a copy at the step start plus the panel's Displacement, e.g. a previous
		/// destination (10,0,0) and displacement (5,0,0) give a destination (15,0,0); nothing
		/// happens while the displacement is zero or no basepoint exists.
		/// </summary>
		private void Confirm_Clicked(object sender, EventArgs e)
		{
			if (DefaultProperties is DisplacementProps d)
				if (d.Displacement != default(XYZ) && Basepoint.HasValue)
				{
					var nextPoint = GetStepStartPoint() + d.Displacement;
					TryAddDestinationAndCommit(nextPoint);
				}
		}

		/// <summary>
		/// Both increments fall back to 0 when the properties are not DisplacementProps.
		/// </summary>
		private double SnapIncrement => (DefaultProperties as DisplacementProps)?.DisplacementIncrement ?? 0;
		private double AngleIncrement => (DefaultProperties as DisplacementProps)?.AngleIncrement ?? 0;

		private string commandLineArg = "";

		private string GetNormalizedCommandLineArg()
		{
			// Trailing commas are dropped so "3,4," splits into two parts instead of three with an
			// empty last one.
			return commandLineArg.TrimEnd(',');
		}

		/// <summary>
		/// Clears the typed text in both places and blanks the command line shown to the user.
		/// </summary>
		private void ClearCommandLineArg()
		{
			if (DefaultProperties is DisplacementProps d)
				d.CommandLineArg = "";
			commandLineArg = "";
			OnStatusChanged(new DesignerCommandStatus("", DesignerCommandStatus.StatusType.UpdateCommandLine));
		}

		/// <summary>
		/// Pulls the panel's text into the cached field and reports it only when it changed; text
		/// that parses as comma-separated coordinates is labeled a coordinate displacement,
		/// anything else (such as a single number) a total displacement.
		/// </summary>
		private void SyncCommandLineArg()
		{
			if (DefaultProperties is not DisplacementProps d)
				return;

			var changed = commandLineArg != d.CommandLineArg;
			commandLineArg = d.CommandLineArg;

			if (changed)
			{
				if (!string.IsNullOrWhiteSpace(commandLineArg))
				{
					bool hasDelta = TryParseCommandLineDisplacement(out _);
					var prefix = hasDelta ? "Typed Coordinate Displacement" : "Typed Total Displacement";
					OnStatusChanged(new DesignerCommandStatus($"{prefix}: {commandLineArg}", DesignerCommandStatus.StatusType.UpdateCommandLine));
				}
				else
					OnStatusChanged(new DesignerCommandStatus("", DesignerCommandStatus.StatusType.UpdateCommandLine));
			}
		}

		private List<XYZ> HintPoints()
		{
			// Basepoint first, then every destination, used as snap reference points in normal
			// snapping.
			var result = new List<XYZ>();
			if (Basepoint.HasValue)
				result.Add(Basepoint.Value);
			result.AddRange(DestinationPoints);
			return result;
		}

		/// <summary>
		/// The snap distance baseline for the current copy step.
		/// The first copy is measured from Basepoint; subsequent copies are measured
		/// from the most recently committed copy location.
		/// </summary>
		private XYZ GetStepStartPoint()
		{
			// Precondition: Basepoint must be set when no destination exists, or Value throws.
			if (DestinationPoints.Any())
				return DestinationPoints[DestinationPoints.Count - 1];
			return Basepoint.Value;
		}

		private bool TryParseCommandLineDisplacement(out XYZ displacement)
		{
			// Accepts "dx,dy" or "dx,dy,dz" with dz defaulting to 0: "3, 4" gives (3,4,0), while
			// "5" or "1,2,3,4" return false.
			displacement = default;
			string input = GetNormalizedCommandLineArg();

			if (string.IsNullOrWhiteSpace(input))
				return false;

			var parts = input.Split(',', StringSplitOptions.TrimEntries);
			if (parts.Length != 2 && parts.Length != 3)
				return false;

			if (double.TryParse(parts[0], out double dx) &&
				double.TryParse(parts[1], out double dy))
			{
				double dz = 0;
				if (parts.Length == 3 && !double.TryParse(parts[2], out dz))
					return false;

				displacement = new XYZ(dx, dy, dz);
				return true;
			}

			return false;
		}

		private PickPointData ResolveSnapPoint(RawPickData point, XYZ stepStartPoint)
		{
			string input = GetNormalizedCommandLineArg();

			// Resolution order: a coordinate displacement bypasses snapping and lands exactly at
			// step start plus delta.
			if (TryParseCommandLineDisplacement(out var displacement))
				return new PickPointData(stepStartPoint + displacement);

			// A single number is passed to GetSnap as a distance, with only the step start as
			// reference.
			if (!string.IsNullOrWhiteSpace(input) && double.TryParse(input, out double dynamicDistance))
				return GetSnap(point, new List<XYZ> { stepStartPoint }, dynamicDistance, AngleIncrement, true);

			// No usable typed text: normal snapping with all hint points and the panel increments.
			return GetSnap(point, HintPoints(), SnapIncrement, AngleIncrement, false);
		}

		/// <summary>
		/// Adds a new destination and immediately commits that step to the project,
		/// so it participates in the normal undo/redo stack.
		/// Duplicate destinations are ignored.
		/// </summary>
		private bool TryAddDestinationAndCommit(XYZ point)
		{
			// A point equal to any earlier destination, not only the last, is rejected and nothing
			// is committed.
			if (DestinationPoints.Contains(point))
				return false;

			// Must be added before CommitStep, which returns without committing while
			// DestinationPoints is empty.
			DestinationPoints.Add(point);
			CommitStep(point);
			return true;
		}

		#region Commands

		public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
		{
			if (SelectedEntities is not null && Basepoint.HasValue)
			{
				// Syncing first makes newly typed text affect this preview.
				SyncCommandLineArg();
				var stepStartPoint = GetStepStartPoint();
				lastSnapPt = ResolveSnapPoint(point, stepStartPoint);

				var previewEntities = new List<IDrawingEntity>();
				// Offset from Basepoint, e.g. basepoint (0,0,0), previous destination (10,0,0) and
				// cursor (15,0,0) shift the preview copies by (15,0,0), matching CommitStep.
				XYZ movement = lastSnapPt.Point - Basepoint.Value;

				foreach (var entity in SelectedEntities)
				{
					var displaced = (IDrawingEntity)entity.Duplicate();
					try
					{
						displaced.Move(movement);
						previewEntities.Add(displaced);
					}
					catch (Exception ex)
					{
						// An InvalidOperationException ends the command and yields an empty
						// preview; other exceptions propagate.
						if (EndEarly(ex))
							return new DesignerCommandPreview();
						throw;
					}
				}

				// The displacement status and red witness line appear only when the cursor is away
				// from the step start.
				if (stepStartPoint != lastSnapPt.Point)
				{
					var totalDistance = lastSnapPt.Point - stepStartPoint;
					OnStatusChanged(new DesignerCommandStatus($"Displacement: {totalDistance}"));
					var lineCopyWitness = new WitnessLine(new List<XYZ>() { stepStartPoint, lastSnapPt.Point }, drawingId, System.Drawing.Color.Red, point.CameraExtents, point.Camera) { ShowAngle = true };
					previewEntities.Add(lineCopyWitness);
				}

				AddSnapPreview(ref previewEntities, lastSnapPt);

				return new DesignerCommandPreview("select offset", previewEntities.ToArray());
			}

			// No basepoint or no selection yet: only the snap marker is shown.
			var snapPt = GetSnap(point);
			return new DesignerCommandPreview("", GetSnapPreview(snapPt));
		}

		public override bool PointSelected(RawPickData point)
		{
			// Clicks during selection are left unhandled here; this method returns false on every
			// path.
			if (InputMode == InputMode.Selection)
				return false;

			SyncCommandLineArg();

			if (!Basepoint.HasValue)
			{
				// The basepoint uses normal snapping and ignores typed text, which is then cleared
				// so it cannot carry over to the first copy.
				var snapPt = GetSnap(point, HintPoints(), SnapIncrement, AngleIncrement, false);
				Basepoint = snapPt.Point;
				UpdateWorkplane(snapPt, point);
				ClearCommandLineArg();
				OnStatusChanged(new DesignerCommandStatus("Select copy point"));
			}
			else
			{
				var stepStartPoint = GetStepStartPoint();
				lastSnapPt = ResolveSnapPoint(point, stepStartPoint);

				// The status advances only when the destination was new.
				if (TryAddDestinationAndCommit(lastSnapPt.Point))
					OnStatusChanged(new DesignerCommandStatus("Select more copy points or right click"));
			}

			return false;
		}

		public override void Start()
		{
			if (DefaultProperties is DisplacementProps d)
			{
				d.Confirm.Clicked += Confirm_Clicked;
				d.CommandLineArg = "";
			}

			// A pre-selection skips selection mode and goes straight to basepoint picking.
			if (SelectedEntities is not null && SelectedEntities.Any())
			{
				OnStatusChanged(new DesignerCommandStatus("Select basepoint for copy"));
				InputMode = InputMode.Basepoint;
			}
			else
			{
				OnStatusChanged(new DesignerCommandStatus("Select Visual entities to copy"));
			}
		}

		public override bool StepComplete()
		{
			if (InputMode == InputMode.Selection)
			{
				// Finishing selection with nothing selected ends the command through Execute with
				// a failure result.
				if (SelectedEntities is null || !SelectedEntities.Any())
					Execute();
				InputMode = InputMode.Basepoint;
				OnStatusChanged(new DesignerCommandStatus("Select more copy points or right click"));
			}
			else
			{
				SyncCommandLineArg();

				// With typed text and a resolved point, right click or Enter commits that point
				// and keeps the command running; otherwise the command ends.
				if (Basepoint.HasValue &&
					!string.IsNullOrWhiteSpace(GetNormalizedCommandLineArg()) &&
					lastSnapPt is not null)
				{
					TryAddDestinationAndCommit(lastSnapPt.Point);
					OnStatusChanged(new DesignerCommandStatus("Select more copy points or right click"));
				}
				else
				{
					Execute();
				}
			}

			return true;
		}

		/// <summary>
		/// Commits a copy of every selected entity, moved to the given destination,
		/// as one change, so each copy step can be undone and redone on its own.
		/// </summary>
		private void CommitStep(XYZ point)
		{
			// Guards: needs a selection, a basepoint and at least one recorded destination.
			if (SelectedEntities is not null &&
				SelectedEntities.Any() &&
				Basepoint.HasValue)
			{
				if (!DestinationPoints.Any())
					return;

				// One change holds every clone of this step, so one undo removes the whole step.
				var change = new EntityChange() { Label = "Copied" };
				foreach (var e in SelectedEntities)
				{
					try
					{
						var clone = (IDrawingEntity)e.Duplicate();
						// E.g. basepoint (1,1,0) and point (4,5,0) move each clone by (3,4,0).
						clone.Move(point - Basepoint.Value);
						change.TrackAdded(new List<IEntity> { clone });
					}
					catch (Exception ex)
					{
						// If the command ends early, this step commits nothing.
						if (EndEarly(ex))
							return;
						throw;
					}
				}

				var results = project.CommitChange(change);
				OnStatusChanged(new DesignerCommandStatus("Select basepoint for copy", results));

				// Clears the panel text after each commit; the next sync sees the change and
				// blanks the command line.
				if (DefaultProperties is DisplacementProps d)
					d.CommandLineArg = "";
			}
		}

		public void Execute()
		{
			// Only reports the outcome; no entity is committed here.
			ResetWorkplane();

			if (SelectedEntities is not null &&
				SelectedEntities.Any() &&
				Basepoint.HasValue &&
				DestinationPoints.Any())
			{
				// All copies were already committed as each destination was planted
				OnEnded(new DesignerCommandResult() { Status = "Entities Copied", Success = true });
			}
			else if (SelectedEntities is null || !SelectedEntities.Any())
			{
				// DisallowedTypesSelected picks the wording when the selection is empty.
				OnEnded(new DesignerCommandResult() { Status = DisallowedTypesSelected ? "No editable entities selected to copy" : "No entities selected to copy", Success = false, Entities = null });
			}
			else
			{
				OnEnded(new DesignerCommandResult() { Status = "No destination points selected", Success = false, Entities = null });
			}
		}

		private bool EndEarly(Exception ex)
		{
			// Only InvalidOperationException ends the command with its message; the caller
			// rethrows everything else.
			if (ex is InvalidOperationException)
			{
				OnEnded(new DesignerCommandResult() { Status = ex.Message, Success = false, Entities = null });
				return true;
			}
			return false;
		}

		#endregion Commands
	}
}
