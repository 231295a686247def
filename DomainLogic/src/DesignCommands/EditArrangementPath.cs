/*
 * Lets the user move single vertices of a placed path arrangement, one PathBySpacing or
 * PathByQuantity. Loading copies the path into a working array and the arrangement into a preview
 * copy, and reports the original as removed. Picks then come in pairs: the first snaps only to
 * path vertices and chooses one, the second places it and regenerates the preview copy.
 * StepComplete either loads the selection or writes the working path back into the original,
 * regenerates it and commits. Cancel reports the original as added again.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;
using System.Drawing;
using Color = System.Drawing.Color;
using DrawingPoint = DomainData.DrawingEntity.Point;
using TriangleStyle = DomainData.DrawingEntity.Point.PointStyle;

namespace DomainLogic.DesignCommands {
  internal class EditArrangementPath : BaseDesignCmd {

    /// <summary>
    /// Arrangement being edited. It is set only after the strategy check passes and is cleared
    /// after commit, so a later Cancel does not re-add it.
    /// </summary>
    private Arrangement? toEdit;
    /// <summary>
    /// Copy that is regenerated after each placed vertex. Drag previews copy it again, so it only
    /// reflects placed vertices.
    /// </summary>
    private Arrangement? previewArrangement;
    /// <summary>
    /// Working vertex list, a separate array, so edits never reach the arrangement's settings
    /// before Execute.
    /// </summary>
    private XYZ[]? workingPath;
    /// <summary>
    /// A value here means the next pick places this vertex; pickedVertexIndex is its slot in
    /// workingPath, or -1 for none.
    /// </summary>
    private XYZ? pickedVertex;
    private int pickedVertexIndex = -1;
    /// <summary>
    /// Without at least one placed vertex, Execute ends with "No changes made".
    /// </summary>
    private bool edited;

    public EditArrangementPath(IProjectData project, Guid drawingId) : base(project, drawingId) {
      Name = "editarrangementpath";
      DisplayName = "Edit Path Arrangement";
      Description = "Edit path arrangement vertices";
      Summary = "Edit Path Arrangement allows you to reposition individual path vertices after a path arrangement has been placed. Pick a vertex handle (red triangle), then pick its new position. Right-click or Enter to commit all edits.";
      InputMode = InputMode.Selection;
      SelectableTypes = new List<Type> { typeof(Arrangement) };
      CanRightClickRepeat = true;
    }

    /// <summary>
    /// With an arrangement already selected, the command goes straight to vertex picking and draws
    /// the first preview; otherwise it waits in selection mode.
    /// </summary>
    public override void Start() {
      if (!TryLoadArrangement()) {
        OnStatusChanged(new DesignerCommandStatus("Select a path arrangement to edit"));
        return;
      }
      OnPreviewUpdated(GetPreviewEntities(new RawPickData()));
    }

    private bool TryLoadArrangement() {
      if (SelectedEntities == null || !SelectedEntities.Any()) return false;

      Arrangement? arr = SelectedEntities.OfType<Arrangement>().FirstOrDefault();
      if (arr == null) return false;

      if (arr.StrategyTypeName != "PathBySpacing" && arr.StrategyTypeName != "PathByQuantity") {
        OnEnded(new DesignerCommandResult {
          Success = false,
          Status = "Selected arrangement is not a path arrangement. Use editarrangement for rectangular arrangements."
        });
        return false;
      }

      toEdit = arr;
      // ToArray copies the path so placed vertices do not write into Settings.PathPoints; a null
      // path becomes an empty array.
      workingPath = (arr.Settings.PathPoints ?? Array.Empty<XYZ>()).ToArray();

      previewArrangement = arr.Copy();

      // Basepoint mode makes StepComplete commit instead of reloading. The original is tracked as
      // removed here, and Cancel undoes that.
      InputMode = InputMode.Basepoint;
      EntityChange startChange = new EntityChange();
      startChange.TrackRemoved(new List<IEntity> { toEdit });
      OnStatusChanged(new DesignerCommandStatus("Pick a vertex handle to edit", startChange));
      return true;
    }

    public override void Cancel() {
      if (toEdit != null) {
        EntityChange change = new EntityChange();
        change.TrackAdded(new List<IEntity> { toEdit });
        OnStatusChanged(new DesignerCommandStatus("", change));
      }
      base.Cancel();
    }

    /// <summary>
    /// In selection mode the step loads the selected arrangement; in any other mode it commits the
    /// edits.
    /// </summary>
    public override bool StepComplete() {
      if (InputMode == InputMode.Selection) {
        TryLoadArrangement();
        return true;
      }
      Execute();
      return true;
    }

    private void Execute() {
      if (toEdit == null || !edited) {
        OnEnded(new DesignerCommandResult { Success = false, Status = "No changes made" });
        return;
      }

      toEdit.Settings.PathPoints = workingPath;
      toEdit.Perimeter = workingPath ?? Array.Empty<XYZ>();
      toEdit.Generate(project, null!, null!, null!);

      EntityChange change = new EntityChange("Edit Path Arrangement");
      change.TrackChanged(new List<IEntity> { toEdit });
      IEntityChange resultChange = project.CommitChange(change);
      toEdit = null;

      OnEnded(new DesignerCommandResult {
        Success = true,
        Status = "Path arrangement edited",
        Entities = resultChange
      });
    }

    public override bool PointSelected(RawPickData point) {
      if (toEdit == null || workingPath == null) return false;

      // First pick of a pair: snap only to end points of the working vertices, using window
      // extents taken from this pick.
      if (!pickedVertex.HasValue) {
        ObjectSnap.Settings.WindowExtents = point.CameraExtents;
        SnapSettings vertexSnap = new SnapSettings(false) {
          EndPoint = true,
          Enabled = true,
          WindowExtents = ObjectSnap.Settings.WindowExtents
        };

        PickPointData? snap = SnapOnVertexArray.GetSnap(
          point.Point,
          point.PickOrigin,
          point.PickDirection,
          toEdit.Id,
          workingPath,
          new List<IDrawingEntity>(),
          new List<XYZ>(),
          vertexSnap,
          false);

        if (snap != null && snap.PointType != PickPointType.None) {
          pickedVertex = snap.Point;
          pickedVertexIndex = -1;
          double minDist = double.MaxValue;
          // The snap point is mapped back to an index by nearest distance. For example, vertices
          // (0,0), (10,0), (10,10) and a snap at (10,0.01) give index 1.
          for (int i = 0; i < workingPath.Length; i++) {
            double d = XYZ.Distance(workingPath[i], snap.Point);
            if (d < minDist) {
              minDist = d;
              pickedVertexIndex = i;
            }
          }
          OnStatusChanged(new DesignerCommandStatus("Pick new position for vertex"));
        }
        else {
          OnStatusChanged(new DesignerCommandStatus("Pick a vertex handle (red triangle)"));
        }
      }
      else {
        // Second pick: the vertex moves to the general snap point. The preview gets its own copies
        // of the path, so it never shares the working array.
        XYZ snapPt = GetSnap(point, null, -1, -1, false, null).Point;
        if (pickedVertexIndex >= 0 && pickedVertexIndex < workingPath.Length) {
          workingPath[pickedVertexIndex] = snapPt;
          edited = true;

          if (previewArrangement != null) {
            previewArrangement.Settings.PathPoints = workingPath.ToArray();
            previewArrangement.Perimeter = workingPath.ToArray();
            try {
              previewArrangement.Generate(project, null!, null!, null!);
            }
            catch { }
          }
        }
        // The pair resets even when the index is out of range, so the next pick chooses a vertex
        // again.
        pickedVertex = null;
        pickedVertexIndex = -1;
        OnStatusChanged(new DesignerCommandStatus("Pick another vertex or right-click to commit"));
      }
      return false;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point) {
      List<IDrawingEntity> entities = new List<IDrawingEntity>();

      // Before anything is loaded both sources are null, and only the snap preview is drawn.
      XYZ[]? vertices = workingPath ?? toEdit?.Settings.PathPoints;

      // While a vertex is held, a fresh copy of the preview is regenerated with that vertex at the
      // cursor, which leaves previewArrangement untouched. The held vertex is drawn cyan.
      if (pickedVertex.HasValue && pickedVertexIndex >= 0 && vertices != null && previewArrangement != null) {
        XYZ snapPt = GetSnap(point, null, -1, -1, false, null).Point;
        XYZ[] displayPath = vertices.ToArray();
        displayPath[pickedVertexIndex] = snapPt;

        Arrangement previewArr = previewArrangement.Copy();
        previewArr.Settings.PathPoints = displayPath;
        previewArr.Perimeter = displayPath;
        try {
          previewArr.Generate(project, null!, null!, null!);
        }
        catch { }
        entities.Add(previewArr);

        for (int i = 0; i < vertices.Length; i++) {
          XYZ pos = (i == pickedVertexIndex) ? snapPt : vertices[i];
          entities.Add(new DrawingPoint(drawingId) {
            Location = pos,
            Color = i == pickedVertexIndex ? Color.Cyan : Color.Red,
            Style = TriangleStyle.SMALL_TRIANGLE_UP
          });
        }

        entities.AddRange(GetSnapPreview(GetSnap(point, null, -1, -1, false, null)));
      }
      else {
        if (previewArrangement != null) entities.Add(previewArrangement);

        if (vertices != null) {
          foreach (var v in vertices) {
            entities.Add(new DrawingPoint(drawingId) {
              Location = v,
              Color = Color.Red,
              Style = TriangleStyle.SMALL_TRIANGLE_UP
            });
          }
        }

        // Otherwise the cursor snaps to path vertices using the global snap settings, with the
        // general snap as the fallback.
        var vertexSnap = vertices != null ?
          SnapOnVertexArray.GetSnap(
            point.Point, point.PickOrigin, point.PickDirection,
            toEdit?.Id ?? Guid.Empty,
            vertices,
            new List<IDrawingEntity>(),
            new List<XYZ>(),
            ObjectSnap.Settings,
            false)
          : null;

        if (vertexSnap == null) {
          vertexSnap = GetSnap(point, null, -1, -1, false, null);
        }
        entities.AddRange(GetSnapPreview(vertexSnap));
      }

      return new DesignerCommandPreview("Edit path vertices", entities.ToArray());
    }
  }
}
