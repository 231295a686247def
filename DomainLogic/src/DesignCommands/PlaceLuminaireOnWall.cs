/*
 * Places luminaire products against a vertical mesh surface in two phases: first a wall is chosen,
 * then each click commits one fixture on it. EntitiesSelected accepts only meshes whose normal is
 * close to horizontal. Start or StepComplete then stores the wall through SetTargetSurface and
 * switches to Basepoint input. In that mode OnTargetSnap resolves each mouse position against the
 * wall alone. GetPreviewEntities draws the fixture that a click would create, and PointSelected
 * hands the point to CommitStep, which repeats the same placement math and commits a
 * ProductInsert. targetSurface, targetNormal and verticies are shared by these steps, and a later
 * StepComplete ends the command through Execute.
 */
using DomainData;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using Project = DomainData.Project;
using Entity = DomainData.Entity;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands
{
    class PlaceLuminaireOnWall : BaseLuminaireCmd
    {
        /// <summary>
        /// Wall that hosts the fixtures. While it is null, picking falls back to generic snapping
        /// and PointSelected refuses points.
        /// </summary>
        Mesh? targetSurface;
        /// <summary>
        /// Starts as +Z and is replaced by the mesh's computed normal in SetTargetSurface. It sets
        /// both the direction of the wall offset and the yaw of each fixture.
        /// </summary>
        XYZ targetNormal = new XYZ(0, 0, 1);
        /// <summary>
        /// When true, the preview takes the normal from each snap result instead of keeping the
        /// single computed normal.
        /// </summary>
        bool targetHasMultipleNormals;

        /// <summary>
        /// Bounds of the definition's Polygon symbols only, filled lazily by the preview. When it
        /// is still null, the preview and CommitStep fall back to the bounds of the whole symbol.
        /// </summary>
        BoundingBox? photometricBounds;

        /// <summary>
        /// True selects yaw/tilt/roll orientation at the configured mounting height. False builds
        /// the fixture's axes from the wall's first edge and keeps the picked height.
        /// </summary>
        bool AdjacentToSurface = true;

        /// <summary>
        /// Points committed in this session, in click order. They serve as reference points for
        /// snapping and for rejecting a repeated click, and Start clears them.
        /// </summary>
        readonly List<XYZ> verticies = new List<XYZ>();
        
        public PlaceLuminaireOnWall(Project.IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placeluminaireonwall";
            DisplayName = "Place On Wall";
            Description = "Place against a wall surface";
            Summary = "Place Luminaire On Wall mounts luminaires directly onto wall surfaces. Click a wall surface to select it, then click placement points on that wall. Luminaires are automatically oriented perpendicular to the wall so each fixture faces outward into the room.\n\nWall offset distance and mounting height can be configured in the properties panel. Multiple luminaires can be placed on the same wall in one session. Right-click or press Escape to finish.";
            HotKeys = new List<Services.HotKey>
            {
                new Services.HotKey { CommandName = this.Name, Key = "p", ShiftPressed = true }
            };
            DefaultProperties = new PlaceOnWall("Place Luminaire")
            {
                MountingHeight = 6d,
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };
            // With a product already loaded, file input is skipped and the command opens on wall
            // selection.
            if (definition is not null)
            {
                InputMode = InputMode.Selection;
            }
            // RestoreCommandProperties moves this handler subscription whenever the properties
            // object is swapped.
            CanRightClickRepeat = true;
            ((PlaceOnWall)DefaultProperties).AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            // Only meshes can be picked as the target wall.
            SelectableTypes = new List<Type>() { typeof(Mesh) };
        }

        public override List<Guid>? EntitiesSelected(IList<IDrawingEntity>? selected)
        {
            if(selected is not null)
            {
                Mesh? mesh = selected.OfType<Mesh>().FirstOrDefault();
                // When a wall is already chosen, another mesh in the pick is preferred, so
                // clicking a new wall replaces the old one. If the pick holds only the current
                // wall, mesh is null and the selection goes to the base unchanged.
                if (SelectedEntities is not null && SelectedEntities.Count > 0)
                {
                    mesh = selected.OfType<Mesh>().FirstOrDefault(x => x.Id != SelectedEntities[0].Id);

                }
                if (mesh is not null)
                {
                    // Verticality test on the absolute Z of the normal. A wall normal (0.6, 0.8,
                    // 0) gives 0 and passes, while a floor normal (0, 0, 1) gives 1 and is refused
                    // with an empty list.
                    double angle = Math.Abs(mesh.ComputeNormal().Z);

                    if(angle > 0.001)
                    {
                        OnStatusChanged(new DesignerCommandStatus("Selected surface is not a wall. Please select a vertical surface."));
                        return new List<Guid>();
                    }
                    // Narrows the selection to the single accepted mesh before the base records
                    // it.
                    selected = new List<IDrawingEntity>() { mesh };
                }
            }
            var selectedEntities = base.EntitiesSelected(selected);
            if (selectedEntities is not null && selectedEntities.Count > 0)
            {
                OnStatusChanged(new DesignerCommandStatus($"{this.DisplayName}: Wall Selected, select a different wall or right click to place luminaire on selected wall."));
            }
            return selectedEntities;
        }

        public override void RestoreCommandProperties(BaseCmdProperties? props)
        {
            // Detaches the button handler from the outgoing properties and attaches it to the
            // incoming ones, so one subscription stays active.
            if (DefaultProperties is PlaceOnWall baseProps)
            {
                baseProps.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }
            base.RestoreCommandProperties(props);
            if (props is PlaceOnWall luminaireProps)
            {
                luminaireProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }
            // A restored product id that differs from the loaded definition reloads it. Clearing
            // previewDefinition makes the next preview rebuild its block from the new symbol.
            if (DefaultProperties is PlaceOnWall p && p.ProductDefinitionId != Guid.Empty
                && (definition is null || definition.Id != p.ProductDefinitionId))
            {
                previewDefinition = null;
                definition = project.GetEntity<Entity.Products.BaseProductDefinition>(p.ProductDefinitionId);
            }
        }

        public override async Task<bool> FileSelected(string filePath, Services.ProductFiles? productFiles = null)
        {
            bool success = await base.FileSelected(filePath, productFiles);
            if(success)
            {
                // A loaded file leads straight into choosing the wall.
                InputMode = InputMode.Selection;
                OnStatusChanged(new DesignerCommandStatus("Select wall to place luminaire on"));
            }
            return success;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData? point)
        {
            // No fixture is drawn until a wall is chosen and Basepoint input is active.
            if (InputMode != InputMode.Basepoint)
            {
                return new DesignerCommandPreview( "Pick wall");
            }
            List<XYZ> snappedVerticies = new List<XYZ>();
            double offset = 0;
            double mountingHeight = 0;
            double yaw = 0;
            double tilt = 0;
            double roll = 0;
            if(DefaultProperties is PlaceOnWall luminaireProps)
            {
                mountingHeight = luminaireProps.MountingHeight;
                offset = luminaireProps.Offset;
                // Angles are stored in degrees in the properties and converted to radians here, so
                // 90 becomes π/2.
                yaw = luminaireProps.Orientation * Math.PI / 180;
                tilt = luminaireProps.Tilt * Math.PI / 180;
                roll = luminaireProps.Roll * Math.PI / 180;
            }

            PickPointData pickPoint = OnTargetSnap(point);

            List<IDrawingEntity> entities = new List<IDrawingEntity>();

            // Same acceptance test as PointSelected, so the preview shows a fixture only where a
            // click would commit one. Otherwise only the snap marker is drawn.
            if (targetSurface is null ||
                (pickPoint.PointType != PickPointType.ON_SURFACE &&
                 !pickPoint.PickEntityIDs.Contains(targetSurface.Id) &&
                 pickPoint.PointType != PickPointType.ORTHO))
            {
                AddSnapPreview(ref entities, pickPoint);
                return new DesignerCommandPreview( "Left click to place more luminaires", [.. entities]);
            }

            snappedVerticies.Add(pickPoint.Point);

            // The preview block is built once and cached. Only Polygon symbols feed
            // photometricBounds, and FallbackSymbol stands in when no product is loaded.
            if(previewDefinition is null)
            {
                if(definition is not null)
                {
                    BaseDrawingEntity[] entities1 = definition.Symbol.Symbol.ToArray();
                    photometricBounds = new BoundingBox();
                    photometricBounds.Add(definition.Symbol.Symbol.OfType<Polygon>()
                                .Select(x => x.BoundingBox())
                                .ToArray());
                    previewDefinition = new BlockDefinition(drawingId, entities1);
                }
                else
                {
                    previewDefinition = new BlockDefinition(drawingId, FallbackSymbol());
                }
            }
            if(previewDefinition is not null)
            {
                entities.Add(previewDefinition);
                if(targetSurface is not null)
                {
                    // On a multi-normal mesh this overwrites the targetNormal field itself. The
                    // overwritten normal then persists as the default for later picks in
                    // OnTargetSnap and PointSelected.
                    if(targetHasMultipleNormals)
                    {
                        if(pickPoint.SurfaceNormal.HasValue)
                        {
                            targetNormal = pickPoint.SurfaceNormal.Value;
                        }
                    }

                    XYZ basepoint = pickPoint.Point + (offset * targetNormal);
                    OrientationMatrix matrix = new OrientationMatrix();
                    if(AdjacentToSurface)
                    {
                        // Yaw follows the wall: the signed angle between the wall normal and +X
                        // about +Z, with the user's Orientation added on top.
                        double rootXZ = ThreeD.SignedAngleBetweenVectors(targetNormal, new XYZ(1, 0, 0), new XYZ(0, 0, 1));
                        matrix = new OrientationMatrix(rootXZ + yaw, tilt, roll);
                        BoundingBox boundingBox = photometricBounds ?? previewDefinition.BoundingBox();
                        // The centre of the bounds in local XY is rotated into world space. Its
                        // projection relative to the normal is added to the basepoint, so the
                        // symbol's extent shifts the fixture along the wall's normal axis.
                        XYZ localCenter = new XYZ(boundingBox.Width / 2, boundingBox.Length / 2, 0);
                        XYZ rotatedOffset = OrientationMatrix.TransformLocalToWorld(localCenter, matrix);
                        basepoint = pickPoint.Point + (offset * targetNormal) + ThreeD.Project(rotatedOffset, targetNormal);
                        // The picked Z is discarded in favour of the mounting height from
                        // GetZCoord. For example, a wall bottom at 0 with a height of 6 gives Z =
                        // 6.
                        basepoint = new XYZ(basepoint.X, basepoint.Y, GetZCoord(mountingHeight));

                        // A dashed yellow leader from the fixture back toward the wall shows the
                        // offset gap. It is drawn only for a positive offset.
                        if (offset > 0)
                        {
                            entities.Add(new Polyline3([basepoint, basepoint + (offset * -targetNormal) - ThreeD.Project(rotatedOffset, -targetNormal)], drawingId)
                            {
                                Color = System.Drawing.Color.Yellow,
                                Style = new LineStyle(LineStyle.DashPattern.dash)
                            });
                        }
                    }
                    else
                    {
                        
                        // Edge-aligned branch: x runs along the wall's first edge, which needs at
                        // least two vertices, and z points into the wall along -normal. y
                        // completes the frame as -normal × x.
                        XYZ xDir = XYZ.Normalize(targetSurface.Vertices[1] - targetSurface.Vertices[0]);
                        XYZ yDir = XYZ.Normalize(XYZ.CrossProduct(-targetNormal, xDir));
                        matrix = new OrientationMatrix(xDir, yDir, -targetNormal);
                    }
                    // snappedVerticies holds only the current pick, so exactly one BlockInsert is
                    // previewed.
                    entities.AddRange(snappedVerticies.Select(x => new BlockInsert(drawingId) { Basepoint = basepoint, BlockDefinition = previewDefinition, OrientationMatrix = matrix}));

                    // Outlines the target wall's edges in dashed orange when they form a valid
                    // polyline.
                    if (targetSurface.EdgeSegments is not null)
                    { 
                        XYZ[] edgeVerticies = targetSurface.GetEdgeVertices();
                        if(Polyline3.ValidVerticies(edgeVerticies))
                        {
                            entities.Add(new Polyline3(edgeVerticies, drawingId)
                            {
                                Color = System.Drawing.Color.Orange,
                                Style = new LineStyle(2, LineStyle.DashPattern.dash)
                            });
                        }
                    } 
                    
                }
            }
            AddSnapPreview(ref entities, pickPoint);
            return new DesignerCommandPreview( "Left click to place more luminaires", [.. entities]);
        }
        /// <summary>
        /// Returns the mounting height above the higher of two floors: the wall's lowest Z and the
        /// clip boundary's minimum Z, or 0 with no clip. With a wall bottom of 3, no clip and a
        /// height of 6, the result is max(6, 9) = 9. With a clip minimum Z of 5 it is max(11, 9) =
        /// 11.
        /// </summary>
        internal double GetZCoord(double mountingHeight)
        {
            double baseDefinitionZ = 0;
            if (targetSurface is not null)
            {
                baseDefinitionZ = targetSurface.BoundingBox().Min.Z;
            }
            if (ClipBoundary is null)
            {
                return Math.Max(mountingHeight, baseDefinitionZ + mountingHeight);
            }
            return Math.Max(ClipBoundary.Min.Z + mountingHeight, baseDefinitionZ + mountingHeight);
        }
        public override void Cancel()
        {
            // Turns off the surface snapping that OnTargetSnap enabled.
            ResetSnapSettings();
        }

        /// <summary>
        /// Fixtures were already committed one at a time by CommitStep, so this only reports the
        /// outcome. It succeeds only when a definition exists and at least one point was placed.
        /// </summary>
        void Execute()
        {
            ResetSnapSettings();
            if (definition is not null && verticies.Count > 0)
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Placed lumianire",
                    Success = true,
                });
                return;
            }
            OnEnded(new DesignerCommandResult()
            {
                Status = "No basepoints specified",
                Success = false,
                Entities = null,
            });
        }

        /// <summary>
        /// Repeats the preview's placement math but uses the normal of this particular hit and the
        /// bounds of definition.Symbol. Nothing is committed without a symbol, PlaceOnWall
        /// properties or a target wall.
        /// </summary>
        void CommitStep(XYZ point, XYZ hitNormal)
        {
            
             if (definition?.Symbol != null)
            {
                if (DefaultProperties is PlaceOnWall luminaireProps && targetSurface is not null)
                {
                    XYZ hitNormalOffset = luminaireProps.Offset * hitNormal;
                    double yaw = luminaireProps.Orientation * Math.PI / 180;
                    double tilt = luminaireProps.Tilt * Math.PI / 180;
                    double roll = luminaireProps.Roll * Math.PI / 180;

                    EntityChange change = new EntityChange()
                    {
                        Label = "Place lumianire"
                    };

                    XYZ offsetPoint = point + hitNormalOffset;
                    OrientationMatrix matrix;

                    if (AdjacentToSurface)
                    {
                        double rootXZ = ThreeD.SignedAngleBetweenVectors(hitNormal, new XYZ(1, 0, 0), new XYZ(0, 0, 1));
                        matrix = new OrientationMatrix(rootXZ + yaw, tilt, roll);
                        BoundingBox boundingBox = photometricBounds ?? definition.Symbol.BoundingBox();
                        XYZ localCenter = new XYZ(boundingBox.Width / 2, boundingBox.Length / 2, 0);
                        XYZ rotatedOffset = OrientationMatrix.TransformLocalToWorld(localCenter, matrix);
                        XYZ projectedLocalCenter = ThreeD.Project(rotatedOffset, hitNormal);

                        offsetPoint = point + hitNormalOffset + projectedLocalCenter;
                        offsetPoint = new XYZ(offsetPoint.X, offsetPoint.Y, GetZCoord(luminaireProps.MountingHeight));
                    }
                    else
                    {
                        XYZ xDir = XYZ.Normalize(targetSurface.Vertices[1] - targetSurface.Vertices[0]);
                        XYZ yDir = XYZ.Normalize(XYZ.CrossProduct(-hitNormal, xDir));
                        matrix = new OrientationMatrix(xDir, yDir, -hitNormal);
                    }

                    // Links the insert to the wall through HostGuid and the mesh's Revit host
                    // fields. A missing face representation is stored as an empty string.
                    change.TrackAdded(new ProductInsert(drawingId)
                    {
                        Basepoint = offsetPoint,
                        BlockDefinition = definition.Symbol,
                        ProductDefinitionId = definition.Id,
                        OrientationMatrix = matrix,
                        HostGuid = targetSurface.Id,
                        RevitHostElementIdFallback = targetSurface.RevitHostElementId,
                        RevitHostFaceStableRepresentationFallback = targetSurface.RevitHostFaceStableRepresentation ?? string.Empty,
                        ShowTag = showLabels,
                        ShowPhotometricWeb = showWebs
                    }.AddLuminaireProperties());

                    // Each click is committed as its own labelled change, and that change is
                    // passed on in the status event.
                    IEntityChange commited = project.CommitChange(change);
                    OnStatusChanged(new DesignerCommandStatus("Placed luminaire", commited));
                }
            }
        }
        /// <summary>
        /// Clears the points from earlier sessions. A pending IES file is requested first.
        /// Otherwise, if a mesh is already among SelectedEntities, the command skips wall selection
        /// and goes straight to Basepoint input.
        /// </summary>
        public override void Start()
        {
            verticies.Clear();
            OnStatusChanged(new DesignerCommandStatus("Left click to place luminaire"));
            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
            }
            else
            {
                InputMode = InputMode.Selection;
                if (SelectedEntities is not null && SelectedEntities.Any())
                {
                    SetTargetSurface(SelectedEntities.OfType<Mesh>().FirstOrDefault());
                    if (targetSurface is not null)
                    {
                        InputMode = InputMode.Basepoint;
                        OnStatusChanged(new DesignerCommandStatus("Select basepoint"));
                    }
                    else
                    {
                        OnStatusChanged(new DesignerCommandStatus("Select wall surface"));
                    }
                    
                }
                else
                {
                    OnStatusChanged(new DesignerCommandStatus("Select wall surface"));
                }
            }
        }

        PickPointData OnTargetSnap(RawPickData point)
        {
            if(targetSurface is null)
            {
                // With no wall yet, generic snapping against the placed points is used.
                return GetSnap(point, verticies);
            }
            // Snapping is limited to the target wall alone. SurfaceSnap stays on until
            // ResetSnapSettings runs in Cancel or Execute.
            ObjectSnap.Settings.SurfaceSnap = true;
            ObjectSnap.Settings.WindowExtents = point.CameraExtents;

            PickPointData pickPoint = ObjectSnap.PickGetPointData(point.Point, point.PickOrigin, point.PickDirection, [targetSurface], verticies);

            // When no snap is found, a direct surface hit from PlaceLuminaireOnSurface is wrapped
            // as an ON_SURFACE result carrying its own normal.
            if (pickPoint.PointType == PickPointType.NONE && PlaceLuminaireOnSurface.TryGetSurfacePick(targetSurface, targetNormal, point, out XYZ intersection, out XYZ hitNormal))
            {
                return new PickPointData(intersection, PickPointType.ON_SURFACE, [targetSurface.Id])
                {
                    SurfaceNormal = hitNormal,
                    SurfaceEntityId = targetSurface.Id
                };
            }

            return pickPoint;
        }
        void ResetSnapSettings()
        {
            ObjectSnap.Settings.SurfaceSnap = false;
        }
        public override bool PointSelected(RawPickData point)
        {
            if (targetSurface is null)
            {
                return false;
            }
            PickPointData pickPoint = OnTargetSnap(point);

            // A pick is accepted when it lies on a surface, touches the wall's id or is an ortho
            // snap.
            if (pickPoint.PointType != PickPointType.ON_SURFACE &&
                !pickPoint.PickEntityIDs.Contains(targetSurface.Id) &&
                pickPoint.PointType != PickPointType.ORTHO)
            {
                return false;
            }

            // A hit without a normal of its own falls back to the wall's stored normal.
            XYZ hitNormal = pickPoint.SurfaceNormal ?? targetNormal;

            // A click at exactly the last committed point is rejected, so a repeated click does
            // not stack two fixtures. Repeats of earlier, non-consecutive points are still
            // accepted.
            if (verticies.Count > 0)
            {
                if (pickPoint.Point != verticies[verticies.Count - 1])
                {
                    CommitStep(pickPoint.Point, hitNormal);
                    verticies.Add(pickPoint.Point);
                    return true;
                }
            }
            else
            {
                CommitStep(pickPoint.Point, hitNormal);
                verticies.Add(pickPoint.Point);
                return true;
            }
            return false;

        }
        public override bool StepComplete()
        {
            // When no wall is set yet, the first mesh in the selection becomes the target.
            if(targetSurface is null && SelectedEntities is not null)
            {
                SetTargetSurface(SelectedEntities.OfType<Mesh>().FirstOrDefault());
            }
            if (targetSurface is null)
            {
                InputMode = InputMode.Selection;
                OnStatusChanged(new DesignerCommandStatus("Select wall surface"));
            }
            else
            {
                InputMode = InputMode.Basepoint;
                // Completing the step before any point is placed asks for a point. Completing it
                // after points are placed ends the command.
                if (verticies.Count == 0)
                {
                    OnStatusChanged(new DesignerCommandStatus("Select basepoint"));
                }
                else
                {
                    Execute();
                }
            }
            return true;
        }

        void SetTargetSurface(Mesh? surface)
        {
            // A null surface leaves the current target and its cached normal untouched.
            if (surface == null)
            {
                return;
            }
            targetSurface = surface;
            // Both values are cached so that snapping and preview do not recompute them for each
            // mouse move.
            targetHasMultipleNormals = surface.HasMultipleNormals();
            targetNormal = surface.ComputeNormal();

        }
    }
}
