/*
 * Exports a horizontal section of the current drawing, clipped to the active clip boundary, as a
 * landscape Letter PDF. Start asks the host for an output file, and FileSelected runs Execute with
 * the chosen path. Execute slices the meshes, including those taken from BlockInserts, at a fixed
 * height above the boundary floor. It trims the slice lines to a padded box, then adds
 * upward-facing calc grids and product locations that overlap the boundary before handing
 * everything to PdfDrawingExporter. ClipLinesToBounds, TryClipSegment and LiangBarskyClipTest form
 * a static Liang-Barsky clipper that works on each segment in XY.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using CYRINO.Photom;
using PDFDrawing;
using PdfSharp;
using System.Drawing;

namespace DomainLogic.DesignCommands
{
    internal class PdfCreate : BaseDesignCmd
    {

        public PdfCreate(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "pdfcreate";
            DisplayName = "Create PDF";
            Description = "Create PDF from section linework";
            Summary = "Create PDF exports a floor plan section view of the current drawing to a PDF file. A file dialog prompts for the output location, then you click a point in the drawing to set the height of the horizontal cut plane." +
                "\n\nThe command captures all geometry, luminaire symbols, and calculation grids at that height and exports them as a vector drawing with illuminance values included. The resulting PDF provides a dimensioned floor plan with integrated lighting data for documentation and client delivery.";
            // OutputFile input mode makes the host answer OnRequestFileInput through FileSelected.
            InputMode = InputMode.OutputFile;
            HotKeys = new List<HotKey>() { new HotKey() { CommandName = Name, Key="p", CtrlPressed=true } };
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // The preview only shows the snap marker at the cursor; nothing from this preview is
            // used by the export.
            PickPointData offsetPt = GetSnap(point);

            List<IDrawingEntity> previews = new List<IDrawingEntity>();
            AddSnapPreview(ref previews, offsetPt);
            return new DesignerCommandPreview("select offset", previews.ToArray());
        }

        public override void Start()
        {

            OnRequestFileInput();
            OnStatusChanged(new DesignerCommandStatus("Select point to slice model"));
        }



        void Execute(string? filePath)
        {
            bool clipToBoundary = true;

            // Without a valid boundary there is no cut height and no clip box, so the command ends
            // unsuccessfully before any slicing.
            if (ClipBoundary == null || !ClipBoundary.IsValid)
            {
                OnEnded(new DesignerCommandResult { Status = "No clipping boundary active", Success = false });
                return;
            }

            // Cut plane is 3 units above the clip boundary floor
            XYZ cutOrigin = ClipBoundary.Min + new XYZ(0, 0, 3.0);

            // Collect mesh entities from the project + extract triangles from BlockInserts
            var meshes = project.GetDrawingEntityType<Mesh>(drawingId).ToList();
            var blockInserts = project.GetDrawingEntityType<BlockInsert>(drawingId).ToList();
            meshes.AddRange(PlaneMeshIntersection.ExtractWorldMeshesFromBlockInserts(blockInserts, cutOrigin));

            var slicedLines = PlaneMeshIntersection.HorizontalSlice(
                drawingId,
                meshes,
                Color.Gray,
                cutOrigin
            );


            var entities = new List<BaseDrawingEntity>();

            if (clipToBoundary)
            {
                var bounds = new BoundingBox(ClipBoundary);
                // The pad is 5% of the boundary width with a floor of 1 unit: width 40 gives 2,
                // and width 10 gives 0.5, which is raised to 1.
                double pad = Math.Max(ClipBoundary.Width * 0.05, 1.0);
                bounds.Add(ClipBoundary.Max + new XYZ(pad, pad, 0));
                bounds.Add(ClipBoundary.Min + new XYZ(-pad, -pad, 0));

                // Each clipped polyline comes back as separate two-point segments, not as the
                // original multi-vertex polylines.
                entities.AddRange(ClipLinesToBounds(bounds, slicedLines));
            }
            else
            {
                entities.AddRange(slicedLines);
            }

            var grids = project.GetDrawingEntityType<CalcGrid>(drawingId).ToList();
            foreach (var grid in grids)
            {
                // Only grids whose normal Z exceeds 0.99 are kept, meaning horizontal grids that
                // face up; vertical grids are skipped.
                if (this.ClipBoundary.Overlaps(grid.BoundingBox()))
                    if (grid.Normal.Z > 0.99)
                        entities.Add(grid);
            }


            var fullLocationList = ProductSchedule.GetAllLocations(project);
            // Add ProductInserts
            var definitions = project.GetEntityType<BaseProductDefinition>();
            foreach (var product in fullLocationList)
            {
                if (this.ClipBoundary.Overlaps(product.BoundingBox()))
                {
                    // This fills in a missing photometric web from the product definition with the
                    // matching Id. It writes the value onto the product object itself, not onto a
                    // copy.
                    if (product.ShowPhotometricWeb && product.PhotometricWeb == null)
                        product.PhotometricWeb = definitions.FirstOrDefault(p => p.Id == product.ProductDefinitionId)?.PhotometricWeb;
                    entities.Add(product);
                }
            }

            var fileSetup = new PdfDrawingExporter();

            var setup = new PageSetup
            {
                Orientation = PdfSharp.PageOrientation.Landscape,
                PageSize = PdfSharp.PageSize.Letter,     // 8.5" x 11"
                MarginMm = 12
            };

            var document = fileSetup.Export(entities.ToArray(), setup);

            string fallbackPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "VisualLayout.pdf");

            // A null or empty path falls back to VisualLayout.pdf on the desktop.
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = fallbackPath;
            }

            document.Save(filePath);

            OnEnded(new DesignerCommandResult() { Status = "PDF created", Success = true });
        }



        public override Task<bool> FileSelected(string filePath, ProductFiles? productFiles = null)
        {
            Execute(filePath);
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// An invalid box yields an empty list. Segments that clip to a single point (c1 == c2) are
        /// dropped, so a polyline with n vertices adds at most n-1 segments.
        /// </summary>
        internal static List<Polyline3> ClipLinesToBounds(BoundingBox bounds, Polyline3[] lines)
        {
            var result = new List<Polyline3>();
            if (!bounds.IsValid)
                return result;

            foreach (var polyline in lines)
            {
                var verts = polyline.Vertices;
                for (int i = 0; i < verts.Length - 1; i++)
                {
                    if (TryClipSegment(bounds, verts[i], verts[i + 1], out var c1, out var c2))
                    {
                        if (c1 != c2)
                            result.Add(new Polyline3([c1, c2], polyline.DrawingId, polyline.Color) { Style = polyline.Style });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Liang-Barsky parametric line clipping against the XY extent of an axis-aligned box.
        /// Returns false if the segment is entirely outside the box.
        /// </summary>
        internal static bool TryClipSegment(BoundingBox bounds, XYZ p1, XYZ p2, out XYZ clippedP1, out XYZ clippedP2)
        {
            // t0 and t1 bound the visible part of p1 + t·(p2−p1). Each test can raise t0 or lower
            // t1. Example: (−5,0)→(5,0) against x in [0,10] gives t0 = 0.5, and t1 stays 1, so the
            // result is (0,0)→(5,0).
            double t0 = 0.0, t1 = 1.0;
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;

            bool clipped =
                LiangBarskyClipTest(-dx, p1.X - bounds.Min.X, ref t0, ref t1) &&
                LiangBarskyClipTest( dx, bounds.Max.X - p1.X, ref t0, ref t1) &&
                LiangBarskyClipTest(-dy, p1.Y - bounds.Min.Y, ref t0, ref t1) &&
                LiangBarskyClipTest( dy, bounds.Max.Y - p1.Y, ref t0, ref t1);

            if (!clipped)
            {
                clippedP1 = p1;
                clippedP2 = p2;
                return false;
            }

            // The box Z range is never tested, but Z is interpolated with the same t values so
            // clipped ends stay on the original 3D segment.
            double dz = p2.Z - p1.Z;
            clippedP1 = new XYZ(p1.X + t0 * dx, p1.Y + t0 * dy, p1.Z + t0 * dz);
            clippedP2 = new XYZ(p1.X + t1 * dx, p1.Y + t1 * dy, p1.Z + t1 * dz);
            return true;
        }

        /// <summary>
        /// p is the signed direction toward one box edge and q is the distance from p1 to that
        /// edge. The return value is false once the segment is known to miss the box.
        /// </summary>
        static bool LiangBarskyClipTest(double p, double q, ref double t0, ref double t1)
        {
            // A zero p means the segment runs parallel to this edge. It survives only if p1 is on
            // the inner side (q ≥ 0).
            if (p == 0)
                return q >= 0;

            double t = q / p;
            // A negative p marks where the segment enters across this edge, so t can only raise
            // t0. A positive p marks where it leaves, so t can only lower t1. The segment is
            // rejected once t0 would pass t1.
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }

    }
}
