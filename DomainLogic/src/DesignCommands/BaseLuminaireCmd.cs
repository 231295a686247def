/*
 * Supplies luminaire commands with a product definition and with the help they need to place it on
 * ceilings. The constructor takes the most recently listed non-Revit product that has a symbol and
 * starts in Basepoint mode; without one it starts in IesFile mode, so the host asks for a file.
 * FileSelected builds a definition from the chosen file on a worker thread and stores its id in
 * whichever properties object is active. The RCP helpers hit-test the entity under the cursor,
 * lift the pick onto ceiling geometry and collect yellow highlights in lastHitEntity. The
 * ceiling-grid helpers derive a snap grid at half spacing.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DrawingEntity = DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using Luminaire = DomainData.Entity.Products.Luminaire;

using System.Drawing;
using System.Linq;


namespace DomainLogic.DesignCommands
{
    using DomainData.Project;
    using DomainLogic.ObjectSnap;
    using DomainLogic.Services;

    internal class BaseLuminaireCmd : BaseDesignCmd
    {
        public BaseLuminaireCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            factory = new ProductDefinitionFactory(project);
            InputMode = InputMode.IesFile;
            // Products carrying the RevitLuminaire property are excluded, and of the rest the last
            // one listed is the candidate.
            var currentProducts = project.GetEntityType<BaseProductDefinition>().Where(p => !p.HasProperty<Luminaire.RevitLuminaire>());
            if (currentProducts != null && currentProducts.Any())
            {
                var product = currentProducts.Last();
                if (product.Symbol != null)
                {
                    definition = product;
                    InputMode = InputMode.Basepoint;
                }
            }
            var settings = project.GetEntityType<DomainData.Project.ProjectSettings>().FirstOrDefault();
            // Only the first ProjectSettings entity is read; with no settings, labels and webs
            // both stay off.
            showLabels = settings?.LuminaireLabels ?? false;
            showWebs = settings?.LuminaireShowWebs ?? false;
        }

        internal void SetDefinition(Guid productId)
        {
            definition = project.GetEntity<BaseProductDefinition>(productId);
        }
        /// <summary>
        /// Acts only on a "luminaire" entry whose value is a Guid; any other value type returns
        /// silently. Placement properties load the definition immediately, while auto-layout
        /// properties only keep the id.
        /// </summary>
        public override void ApplyParameters(Dictionary<string, object> parameters)
        {
            if (parameters != null && parameters.ContainsKey("luminaire"))
            {
                object definitionId = parameters["luminaire"];
                if (definitionId is not Guid) return;
                var id = (Guid)definitionId;
                // Placement loads the definition here; the auto layout loads it from its sheet's
                // id when it runs.
                if (DefaultProperties is DesignCommands.Properties.PlaceLuminaireProps prop)
                {
                    prop.ProductDefinitionId = id;
                    definition = project.GetEntity<BaseProductDefinition>(prop.ProductDefinitionId);
                }
                else if (DefaultProperties is DesignCommands.Properties.AutoLayoutProps layoutProps)
                {
                    layoutProps.ProductDefinitionId = id;
                }
            }
        }



        internal BaseProductDefinition definition;
        internal BlockDefinition previewDefinition;
        private readonly ProductDefinitionFactory factory;

        /// <summary>
        /// Sets IesFile first, because OnRequestFileInput raises its request only in file-type
        /// modes.
        /// </summary>
        internal void AddNewLuminiare_Clicked(object sender, EventArgs e)
        {
            InputMode = InputMode.IesFile;

            OnRequestFileInput();
        }

        /// <summary>
        /// Red outline of a box spanning -1 to 1 in X and Y and 0 to 0.25 in Z, with an empty owner
        /// id.
        /// </summary>
        internal BaseDrawingEntity[] FallbackSymbol()
        {


            var boundingBox = new BoundingBox();
            boundingBox.Add(new XYZ(-1, -1, 0));
            boundingBox.Add(new XYZ(1, 1, .25));
            var verticies = boundingBox.GetBoxBoundaryLine();
            return [new Polyline3(verticies, Guid.Empty) { Color = Color.Red }];
        }

        /// <summary>
        /// A missing file only updates the status and returns false, leaving the input mode
        /// unchanged. Parsing runs inside Task.Run, and when productFiles is given it is used
        /// instead of the path. Any exception ends the command with a failed result that carries
        /// the exception.
        /// </summary>
        public override async Task<bool> FileSelected(string filePath, ProductFiles productFiles = default)
        {
            if (!File.Exists(filePath))
            {
                OnStatusChanged(new DesignerCommandStatus("File not found"));
                return false;
            }
            try
            {
                await Task.Run(() =>
                {
                    definition = factory.CreateLuminaire(productFiles ?? new ProductFiles(filePath), true);
                    if (DefaultProperties is DesignCommands.Properties.PlaceLuminaireProps props)
                    {
                        props.ProductDefinitionId = definition.Id;
                    }
                    else if (DefaultProperties is DesignCommands.Properties.AutoLayoutProps layoutProps)
                    {
                        layoutProps.ProductDefinitionId = definition.Id;
                    }
                });

                OnStatusChanged(new DesignerCommandStatus("Luminaire created"));
                InputMode = InputMode.Basepoint;
                return true;
            }
            catch (Exception ex)
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "File Parse Error",
                    Success = false,
                    Exception = ex
                });
                return false;
            }
        }
        internal bool showLabels;
        internal bool showWebs;
        #region RCP mode
        /// <summary>
        /// A camera that does not state RCP counts as not RCP.
        /// </summary>
        internal static bool IsRcpMode(RawPickData point)
        {
            if (point.Camera.IsRCP.HasValue) return point.Camera.IsRCP.Value;
            return false;
        }

        /// <summary>
        /// Acts only when the camera looks straight up (0,0,1) and something is under the cursor.
        /// The hit replaces the passed point, which is changed in place and returned. The height is
        /// capped at the view bounds' top: a hit at Z 12 with a view top of 10 gives Z 10. A
        /// display change is raised only when the hit height differs from the last workplane.
        /// </summary>
        internal RawPickData CheckRCPMode(RawPickData point)
        {
            // So we can place ceiling object on the ceiling.
            if (point.Camera.CameraDirection == new XYZ(0, 0, 1) && point.PickIds.Count > 0)
            {
                var modelPickData = ModelHitTest(point);
                if (modelPickData != null)
                {
                    point.Point = modelPickData.Value;
                    if (point.Camera.ViewBounds != null && point.Camera.ViewBounds.Max.Z < point.Point.Z) point.Point = new XYZ(point.Point.X, point.Point.Y, point.Camera.ViewBounds.Max.Z);
                    if (!lastWorkplane.Z.NearlyEqual(modelPickData.Value.Z))
                    {
                        lastWorkplane = point.Point;
                        OnDisplaySettingsChanged(new DomainData.Display.DisplayState() { WorkplanePoint = point.Point });
                    }
                }
            }   
                
            return point;
        }
        private XYZ lastWorkplane;
        internal CeilingGridResult Grid;
        internal RevitPolyline3[] GridLines;

        /// <summary>
        /// Rebuilt on each ModelHitTest and holds the highlight entities for the current hit.
        /// </summary>
        internal readonly List<BaseDrawingEntity> lastHitEntity = [];

        /// <summary>
        /// Uses only the first pick id and clears the old highlights first. Meshes and region
        /// ceilings return the ray's intersection together with a yellow copy of the mesh. A flat
        /// Revit polyline returns the cursor's X and Y at the polyline's height. For a block insert
        /// the box is only highlighted and null is returned, so the pick point is not moved.
        /// </summary>
        private XYZ? ModelHitTest(RawPickData pt)
        {
            lastHitEntity.Clear();
            if (pt.PickIds.Count == 0) return null;
            var entity = project.GetEntity(pt.PickIds[0]);
            if (entity is DrawingEntity.Mesh mesh)
            {
                if (mesh.RayIntersectsMesh(pt.PickOrigin, pt.PickDirection, out var intersect))
                {
                    var previewMesh = mesh.Copy();
                    previewMesh.Color = Color.Yellow;
                    lastHitEntity.Add(previewMesh);
                    return intersect;
                }
            }
            if (entity is DrawingEntity.Region region)
            {
                var previewMesh = region.GetCeiling();
                if (previewMesh == null) return null;
                if (previewMesh.RayIntersectsMesh(pt.PickOrigin, pt.PickDirection, out var intersect))
                {
                    var highlight = previewMesh.Copy();
                    highlight.Color = Color.Yellow;
                    lastHitEntity.Add(highlight);
                    return intersect;
                }
            }

            if (entity is RevitPolyline3 polyline)
            {
                    double? HEIGHT = null;
                    foreach (var vert in polyline.Vertices)
                    {
                        // Every vertex is compared with the first one's height: vertices at Z 3,
                        // 3, 3 give a point at Z 3, while a vertex at 2.5 makes the polyline count
                        // as not flat and returns null.
                        if (HEIGHT == null) HEIGHT = vert.Z;
                        else if (!HEIGHT.Value.NearlyEqual(vert.Z))
                        {
                            // Not flat
                            return null;
                        }
                    }
                    // The outline is highlighted before the height check, so a polyline with no
                    // vertices returns null but still attempts a highlight.
                    SetLastHitPreview(polyline.Vertices);
                    if (HEIGHT == null) return null;
                    return new XYZ(pt.Point.X, pt.Point.Y, HEIGHT.Value);
            }

            if (entity is BlockInsert insert && insert.BoundingBox() is { IsValid: true } box && box.TryHitBox(pt.PickOrigin, pt.PickDirection, out var _))
                {
                SetLastHitPreview(box.GetBoxBoundaryLine().ToArray());
            }
            

            return null;
        }

        /// <summary>
        /// Only vertex lists that pass Polyline3.ValidVerticies become a dashed yellow highlight.
        /// </summary>
        private void SetLastHitPreview(XYZ[] verts)
        {
            if (Polyline3.ValidVerticies(verts))
            {
                var metadata = new Polyline3(verts, drawingId)
                {
                    Color = Color.Yellow,
                    Style = new LineStyle(LineStyle.PenWeight.Thick, LineStyle.DashPattern.CustomThreeTwo)
                };
                lastHitEntity.Add(metadata);
            }
        }
        #endregion




        #region CeilingGrid support
        /// <summary>
        /// Null or empty lines, or a null region, leave Grid as it was; otherwise the found grid is
        /// stored already shifted.
        /// </summary>
        internal void AddCeilingGridSnap(RevitPolyline3[] lines, Region region)
        {
            if (lines == null || lines.Length == 0 || region == null) return;
            Grid = CeilingGrid.FindCeilingSnap(lines, region);
            Grid = ShiftCeilingOrigin(Grid);
        }

        /// <summary>
        /// The origin moves by half of U plus half of V, and both vectors are halved. For example,
        /// origin (0,0,0) with U (2,0,0) and V (0,2,0) becomes origin (1,1,0) with U (1,0,0) and V
        /// (0,1,0).
        /// </summary>
        internal static CeilingGridResult ShiftCeilingOrigin(CeilingGridResult grid)
        {
            if (grid == null) return null;

            var uHalf = grid.U * 0.5;
            var vHalf = grid.V * 0.5;

            return new CeilingGridResult
            {
                Origin = grid.Origin + uHalf + vHalf,
                U = grid.U * 0.5,
                V = grid.V * 0.5,
            };
        }
        #endregion
    }
}
