/*
 * Reshapes a selected calc grid's boundary through pairs of picks on a preview copy. The first
 * pick snaps to a corner or side midpoint and records whether a corner or a whole side moves. The
 * second pick gives the target, and ApplyDisplacement builds the new vertex list, which is treated
 * as closed (last equals first); the same method drives the live drag preview. Edits build up on
 * the copy until StepComplete in Basepoint mode copies its boundary and center into the original
 * and commits. The original is tracked as removed while editing and added back on Cancel.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;
using DomainLogic.Services;
using Color = System.Drawing.Color;

namespace DomainLogic.DesignCommands {
  internal class EditGrid : BaseDesignCmd {

    private CalcGrid? toEdit;      // original grid
    private CalcGrid? previewGrid; // temporary copy
    /// <summary>
    /// First vertex of the picked side; the side runs to the next index. It is only overwritten
    /// when a containing side is found, never reset.
    /// </summary>
    private int sideIndex = -1;
    /// <summary>
    /// editStart and editEnd are the two picks of the current edit; both are cleared once the
    /// displacement is applied.
    /// </summary>
    private XYZ? editStart;
    private XYZ? editEnd;
    /// <summary>
    /// Snapshot of the closed boundary taken at the start pick. ApplyDisplacement works from it,
    /// not from the live preview.
    /// </summary>
    private XYZ[]? verticies;
    private bool edited = false;
    /// <summary>
    /// True when the start pick snapped to something other than an end point, so the whole side
    /// moves.
    /// </summary>
    private bool editingSide = false;
    /// <summary>
    /// Distinct boundary vertices plus the start pick, given to the snap for the second pick.
    /// </summary>
    private XYZ[]? snapPts;

    public EditGrid(IProjectData project, Guid drawingId) : base(project, drawingId) {
      Name = "editgrid";
      DisplayName = "Edit Grid";
      Description = "Edit calc grid boundary";
      Summary = "Edit Grid reshapes the boundary of an existing calculation grid by dragging its corner and edge handles. Select a calculation grid to begin editing.\n\nHandle points appear at each corner and at the midpoint of each side. Drag a corner handle to reposition that corner, or drag an edge midpoint to move that entire side. Multiple edits can be made in one session. Right-click or press Escape to save the updated boundary. This is useful for trimming a grid to fit a resized room or for fitting a boundary to an irregular space.";
      InputMode = InputMode.Selection;
      HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "g", AltPressed = true } };
      CanRightClickRepeat = true;
      SelectableTypes = new List<Type> { typeof(CalcGrid) };
    }

    public override void Start() {
      if (!CheckForGrid()) {
        OnStatusChanged(new DesignerCommandStatus("Select a calc grid"));
        return;
      }

      // Start preview after initial CheckForGrid()
      OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
    }

    /// <summary>
    /// Uses the first selected calc grid; when nothing is selected, toEdit keeps its previous
    /// value.
    /// </summary>
    private bool CheckForGrid() {
      if (SelectedEntities != null && SelectedEntities.Any()) {
        toEdit = SelectedEntities.OfType<CalcGrid>().FirstOrDefault();
      }

      if (toEdit != null) {
        InputMode = InputMode.Basepoint;
        EntityChange change = new EntityChange();
        change.TrackRemoved(new List<IEntity> { toEdit });
        // All edits go to this copy; the original changes only in Execute.
        previewGrid = toEdit.Copy();
        verticies = toEdit.Get3DVerticies(true);

        OnStatusChanged(new DesignerCommandStatus("Select edit point", change));

        return true;
      }
      else {
        OnStatusChanged(new DesignerCommandStatus("Select a calc grid"));
        return false;
      }
    }

    public override void Cancel() {
      // If the user cancels before committing, restore original
      if (toEdit != null) {
        EntityChange change = new EntityChange();
        change.TrackAdded(new List<IEntity>() { toEdit });
        OnStatusChanged(new DesignerCommandStatus("", change));
      }
      base.Cancel();
    }

    /// <summary>
    /// In selection mode the step loads a grid; in Basepoint mode it commits or ends with no
    /// changes.
    /// </summary>
    public override bool StepComplete() {
      if (InputMode == InputMode.Selection) {
        CheckForGrid();
        return true;
      }
      if (InputMode == InputMode.Basepoint) {
        Execute();
        return true;
      }
      return true;
    }

    /// <summary>
    /// Commits only after at least one completed pick pair. toEdit is cleared so a later Cancel
    /// does not re-add the committed grid.
    /// </summary>
    public void Execute() {
      if (toEdit != null && previewGrid != null && edited) {
        EntityChange editChange = new EntityChange("Edit Grid");

        toEdit.UpdateBoundary(previewGrid.Get3DVerticies(true));
        toEdit.GridCenter = previewGrid.GridCenter;
        editChange.TrackChanged(new List<IEntity>() { toEdit });

        IEntityChange resultChange = project.CommitChange(editChange);

        toEdit = null;

        OnEnded(new DesignerCommandResult {
          Success = true,
          Status = "Grid edited",
          Entities = resultChange
        });
      }
      else {
        OnEnded(new DesignerCommandResult { Success = false, Status = "No changes made" });
      }
    }

    // Apply displacement to whole grid for live preview
    private XYZ[] ApplyDisplacement(XYZ[] verticies, XYZ point) {
      // Works on a copy, so the snapshot stays usable for every preview frame; with no start pick
      // the copy is returned as is.
      XYZ[] updated = verticies.ToArray();

      if (editStart == null)
        return updated;

      if (editingSide) {
        // Move ONLY the selected side, offset by displacement vector
        XYZ disp = point - editStart.Value;

        if (sideIndex >= 0 && sideIndex < updated.Length) {
          updated[sideIndex] += disp;
          // With the closed list A,B,C,D,A (length 5), side 3 gives next index 4, the repeated A,
          // so the first vertex is set to match. Side 0 moves index 0, so the last is set to
          // match.
          int nextIndex = (sideIndex + 1) % verticies.Length;
          updated[nextIndex] += disp;

          // Keep closure consistent
          if (sideIndex == 0)
            updated[^1] = updated[0];           // last = first
          if (nextIndex == verticies.Length - 1) // wrapped case
            updated[0] = updated[nextIndex];    // first = last

          return updated;
        }
      }
      else {
        // Corner move: find which point matches edit start and move it
        for (int i = 0; i < updated.Length; i++) {
          if (verticies[i].IsAlmostEqualTo(editStart.Value)) {
            updated[i] = point;
            if (i == 0)
              updated[^1] = point; // keep polygon closed if it's the first point
            return updated;
          }
        }
      }

      return updated;
    }


    public override DesignerCommandPreview GetPreviewEntities(RawPickData point) {
      List<IDrawingEntity> entities = [];
      string name = $"grid edit";


      if (toEdit != null && previewGrid != null && InputMode == InputMode.Basepoint) {

        // A start pick with no end pick means a drag is in progress, and the boundary is displaced
        // to the cursor on every preview update.
        if (editStart != null && editEnd == null && verticies != null) {
          // Mid-drag: show live displaced preview
          PickPointData snap = GetSnap(point, snapPts?.ToList(), -1, -1, false, null);
          XYZ[] newVerticies = ApplyDisplacement(verticies, snap.Point);
          try {
            previewGrid.UpdateBoundary(newVerticies);
          }
          catch { }
          entities.Add(previewGrid);

          name = editingSide ? "dragging side" : "dragging corner";
        }
        else {
          // No drag: show grid as-is
          entities.Add(previewGrid);
        }

        // Handles alternate corner then midpoint, so even indices are corners (up triangles) and
        // odd ones midpoints (left triangles); a closed square gives 8.
        var editPoints = GetEditPoints(previewGrid);
        if (editPoints != null) {
          // Add preview points for snapping
          for (int i = 0; i < editPoints.Length; i++) {
            entities.Add(new Point(drawingId) { Location = editPoints[i], Color = Color.Red, Style = i % 2 == 0 ? Point.PointStyle.SMALL_TRIANGLE_UP : Point.PointStyle.SMALL_TRIANGLE_LEFT });
          }

        }
      }

      // The snap preview targets the preview boundary's vertices, except during a drag, when the
      // general snap is shown.
      PickPointData? snapPt = SnapOnVertexArray.GetSnap(point.Point, point.PickOrigin, point.PickDirection, previewGrid?.Id ?? Guid.Empty, previewGrid?.Get3DVerticies(true) ?? [], [], [], ObjectSnap.Settings, false);
      if (snapPt == null||editStart!=null) {
        snapPt = GetSnap(point, null, -1, -1, false, null); // default snap preview
      }

      entities.AddRange(GetSnapPreview(snapPt));
      return new DesignerCommandPreview(name, entities.ToArray());
    }

    public override bool PointSelected(RawPickData point) {
      if (toEdit == null)
        return false;

      XYZ? editPoint = GetEditPoint(point);

      if (editPoint != null) {
        if (editStart == null) {
          editStart = editPoint;
          if (previewGrid != null) {
            verticies = previewGrid.Get3DVerticies(true);
            // The snapshot and snap points are taken from the preview, so each edit builds on
            // earlier ones.
            List<XYZ>? tempSnap = [.. previewGrid.Get3DVerticies(true)];
            tempSnap.Add(editPoint.Value);
            snapPts = tempSnap.Distinct().ToArray();
          }

        }
        else if (editEnd == null) {
          editEnd = editPoint;
        }
      }

      // With both picks present the displacement is applied to the preview, and the pair resets so
      // the next pick starts a new edit.
      if (editStart != null && editEnd != null && verticies != null) {
        // Apply final displacement deterministically to grid verticies
        XYZ[] newVerticies = ApplyDisplacement(verticies, editEnd.Value);
        try { previewGrid?.UpdateBoundary(newVerticies); } catch { }

        editStart = null;
        editEnd = null;
        edited = true;
        OnStatusChanged(new DesignerCommandStatus("Pick another point to edit or right click to end"));
      }

      return false;
    }

    private XYZ? GetEditPoint(RawPickData point) {
      if (toEdit == null || previewGrid == null)
        return null;

      double bestMatch = double.MaxValue;

      ObjectSnap.Settings.WindowExtents = point.CameraExtents;
      SnapSettings loadSnaps = new SnapSettings(false);
      loadSnaps.MidPoint = true;
      loadSnaps.EndPoint = true;
      loadSnaps.Enabled = true;
      loadSnaps.WindowExtents = ObjectSnap.Settings.WindowExtents;

      var verts = previewGrid.Get3DVerticies(true);
      PickPointData? snap = SnapOnVertexArray.GetSnap(point.Point, point.PickOrigin, point.PickDirection, previewGrid.Id, verts, [], [], loadSnaps, false);

      // During a drag the target snaps with snapPts as candidates; the handle snap above is not
      // used.
      if (editStart != null) {
        // Hard snap to the points so we stay on the calc grid
        snap = GetSnap(point, snapPts?.ToList(), -1, -1, false, null);
        return snap.Point;
      }
      else if (toEdit != null && snap != null && snap.PointType != PickPointType.None && snap.MatchDistance < bestMatch && verticies != null) {
        // A midpoint pick sets editingSide, and the loop then finds the first segment containing
        // the snap point.
        editingSide = snap.PointType != PickPointType.END; // if not an end point, try to edit the whole side not just the end point
        // Store which side is picked to localize the edit
        for (int i = 0; i < verts.Length - 1; i++) {
          if (ThreeD.OnSegment(verts[i], snap.Point, verts[i + 1])) {
            sideIndex = i;
            break;
          }
        }
        return snap.Point;
      }

      return null;
    }

    /// <summary>
    /// Returns a corner and the following midpoint for each side, stopping before the repeated
    /// closing vertex.
    /// </summary>
    private static XYZ[]? GetEditPoints(CalcGrid? grid) {
      if (grid == null) return null;

      XYZ[] verts = grid.Get3DVerticies(true);

      List<XYZ> editPoints = new List<XYZ>();

      for (int i = 0; i < verts.Length - 1; i++) {
        editPoints.Add(verts[i]);
        XYZ mid = ThreeD.MidPointOfLine(verts[i], verts[i + 1]);
        editPoints.Add(mid);
      }

      return editPoints.ToArray();
    }

  }
}
