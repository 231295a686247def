/*
 * Cuts the drawing's mesh geometry with a horizontal plane located by one picked point and adds
 * the cut edges as red linework. The preview shows only the snap marker. Each click snaps, then
 * runs Execute at once. Execute collects the drawing's Mesh entities, adds meshes taken from block
 * inserts, slices them all, commits the result as one "Sliced" change and ends the command.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    internal class CreateSectionLinework : BaseDesignCmd
    {
        /// <summary>
        /// Uses the Ctrl+H hotkey and point input.
        /// </summary>
        public CreateSectionLinework(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "createsectionlinework";
            DisplayName = "Create Section Linework";
            Description = "Move entities on drawing at point";
            Summary = "Create Section Linework generates a horizontal cross-section of the 3D geometry at a height you pick, creating 2D linework showing where surfaces intersect that elevation.\n\nStart the command and click a point in the drawing. The Z coordinate of the click sets the cut plane height. The command intersects all mesh surfaces with that horizontal plane and draws red polylines showing the cut edges. This is useful for creating floor plan or ceiling plan outlines, verifying room boundary accuracy, or producing 2D documentation of the imported geometry.";
            InputMode = InputMode.Basepoint;
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "h", CtrlPressed = true } };
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            PickPointData snapped = GetSnap(point);
            var displayVerticies = new List<IDrawingEntity>();
            AddSnapPreview(ref displayVerticies, snapped);
            return new DesignerCommandPreview("select offset", displayVerticies.ToArray());
        }

        /// <summary>
        /// A single click runs the slice at once; the method still returns false after it.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            PickPointData sectionPoint = GetSnap(point);
            Execute(sectionPoint.Point);
            return false;
        }

        public override void Start()
        {
            OnStatusChanged(new DesignerCommandStatus("Select point to slice model"));
        }

        public void Execute(XYZ sectionPoint)
        {
            var changed = new EntityChange { Label = "Sliced" };
            var meshList = project.GetDrawingEntityType<Mesh>(drawingId).ToList();
            var blockInserts = project.GetDrawingEntityType<BlockInsert>(drawingId).ToList();
            // Block insert meshes are taken in world placement and join the plain meshes, so the
            // one slice covers both.
            meshList.AddRange(PlaneMeshIntersection.ExtractWorldMeshesFromBlockInserts(blockInserts, sectionPoint));
            var intersections = PlaneMeshIntersection.HorizontalSlice(drawingId, meshList, System.Drawing.Color.Red, sectionPoint);
            // The sliced result is committed without checking whether any intersections were
            // found.
            changed.TrackAdded(intersections);
            var results = project.CommitChange(changed);
            OnEnded(new DesignerCommandResult { Status = "Sliced", Success = true, Entities = results });
        }
    }
}
