/*
 * Places luminaire products onto mesh surfaces under the cursor, one committed insert per click.
 * Hover previews and clicks both resolve the cursor through GetSurfaceSnap, which tries object
 * snapping first and then casts the view ray against the picked meshes. The result is accepted
 * only when it is an ON_SURFACE pick with a normal. The luminaire is lifted along that normal by
 * the offset plus the symbol height and oriented from the normal and the Orientation property.
 * Accepted clicks are recorded in verticies, which StepComplete and Execute use to decide how the
 * command ends. Surface snapping is switched on by Start and GetSurfaceSnap and switched off by
 * Cancel and Execute.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands
{
    internal class PlaceLuminaireOnAnySurface : BaseLuminaireCmd
    {
        /// <summary>
        /// Set to the bounding box of the definition's polygons each time the preview block is
        /// rebuilt.
        /// </summary>
        private BoundingBox photometricBounds;

        /// <summary>
        /// Points accepted by PointSelected in this run. Start clears it. It is used to reject a
        /// repeat click, is passed to GetSnap, and decides whether Execute reports success.
        /// </summary>
        private readonly List<XYZ> verticies = new();

        /// <summary>
        /// The default properties use a mounting height of 6.0 and the loaded definition's id, or
        /// Guid.Empty when none is loaded.
        /// </summary>
        public PlaceLuminaireOnAnySurface(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placeluminaireonany";
            DisplayName = "Place On Any Surface";
            Description = "Place luminaire on any surface under the cursor";
            Summary = "Place Luminaire On Any Surface places luminaires onto any surface mesh or polygon in the drawing without requiring surface pre-selection. Hover over a surface to see a preview, then click to place. Luminaires are oriented perpendicular to the surface normal at each click. Right-click to end or press Escape to cancel.";
            HotKeys = new List<HotKey>() { new() { CommandName = Name, Key = "p", AltPressed = true } };

            var props = new PlaceOnSurface("Place Luminaire")
            {
                MountingHeight = 6.0,
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };

            // RestoreCommandProperties moves this subscription to any replacement property object.
            props.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            DefaultProperties = props;
            CanRightClickRepeat = true;
        }

        /// <summary>
        /// Unhooks the button handler from the old property object before the base class swaps it,
        /// then hooks the new one, so clicks on the replaced object no longer reach this command.
        /// </summary>
        public override void RestoreCommandProperties(BaseCmdProperties props)
        {
            if (DefaultProperties is PlaceOnSurface oldProps)
            {
                oldProps.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }

            base.RestoreCommandProperties(props);

            if (props is PlaceOnSurface newProps)
            {
                newProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }

            // The definition is reloaded only when the properties name a non-empty id different
            // from the loaded one. Clearing previewDefinition makes GetPreviewEntities rebuild the
            // faded symbol for the new product.
            if (DefaultProperties is PlaceOnSurface currentProps &&
                currentProps.ProductDefinitionId != Guid.Empty &&
                (definition == null || definition.Id != currentProps.ProductDefinitionId))
            {
                previewDefinition = null;
                definition = project.GetEntity<BaseProductDefinition>(currentProps.ProductDefinitionId);
            }
        }

        public override async Task<bool> FileSelected(string filePath, ProductFiles productFiles = null)
        {
            var success = await base.FileSelected(filePath, productFiles);
            if (success)
            {
                // Switching to basepoint input is what lets GetPreviewEntities draw the hover
                // preview.
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Hover over a surface and click to place"));
            }
            return success;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            // Until a file has been chosen, only a prompt is returned.
            if (InputMode != InputMode.Basepoint)
            {
                return new DesignerCommandPreview("Select a luminaire file");
            }

            var snapPt = GetSurfaceSnap(point);
            var results = new List<IDrawingEntity>();

            // Without an ON_SURFACE type and a normal there is nothing to orient against, so only
            // the snap marker is drawn.
            if (snapPt.PointType != PickPointType.ON_SURFACE || !snapPt.SurfaceNormal.HasValue)
            {
                AddSnapPreview(ref results, snapPt);
                return new DesignerCommandPreview("Hover over a surface to place luminaire", results.ToArray());
            }

            double offset = 0;
            double orientation = 0;

            // Offset and Orientation stay 0 when the properties are of another type.
            if (DefaultProperties is PlaceOnSurface surfaceProps)
            {
                offset = surfaceProps.Offset;
                orientation = surfaceProps.Orientation;
            }

            // The preview block is built once and reused on every hover until
            // RestoreCommandProperties clears it.
            if (previewDefinition == null)
            {
                if (definition != null)
                {
                    // The alpha of each polygon color is set to 100 to get the faded look. The
                    // array holds copies of the definition's symbol entities, so the definition
                    // itself keeps its colors.
                    var symbols = (definition.Symbol.Duplicate() as BlockDefinition).Symbol.ToArray();
                    foreach (var p in symbols)
                    {
                        if (p is Polygon polygon)
                        {
                            polygon.Color = Color.FromArgb(100, polygon.Color);
                        }
                    }

                    photometricBounds = new BoundingBox();
                    photometricBounds.Add(definition.Symbol.Symbol.OfType<Polygon>().Select(x => x.BoundingBox()).ToArray());

                    previewDefinition = new BlockDefinition(drawingId, symbols);
                }
                else
                {
                    // With no definition loaded, a fallback symbol still gives the user something
                    // to position.
                    previewDefinition = new BlockDefinition(drawingId, FallbackSymbol());
                }
            }
            if (previewDefinition != null)
            {
                // The block definition goes into the results alongside the insert that references
                // it.
                results.Add(previewDefinition);

                var normal = snapPt.SurfaceNormal.Value;
                var base0 = snapPt.Point;
                var up = normal;
                // Worked example: normal (0,0,1), hit (0,0,3), offset 0.5 and block height 0.2
                // give a basepoint of (0,0,3.7). CommitStep applies the same lift using the
                // definition's own symbol height.
                var elevated = base0 + offset * up + previewDefinition.BoundingBox().Height * up;
                // Uses the same orientation helper as CommitStep, so the preview matches the
                // placed insert.
                var orient = PlaceLuminaireOnSurface.GetOrientation(up, orientation);

                results.Add(new BlockInsert(drawingId)
                {
                    Basepoint = elevated,
                    BlockDefinition = previewDefinition,
                    OrientationMatrix = orient
                });
            }

            AddSnapPreview(ref results, snapPt);

            return new DesignerCommandPreview("Left click to place luminaire", results.ToArray());
        }

        /// <summary>
        /// Already committed placements stay. Only the surface snap flag is turned off.
        /// </summary>
        public override void Cancel()
        {
            ResetSnapSettings();
        }

        /// <summary>
        /// Success needs a loaded definition and at least one recorded point. No entities are
        /// returned because CommitStep already committed each insert.
        /// </summary>
        void Execute()
        {
            ResetSnapSettings();
            if (definition != null && verticies.Count > 0)
            {
                OnEnded(new DesignerCommandResult
                {
                    Status = "Placed luminaire",
                    Success = true
                });
            }
            else
            {
                OnEnded(new DesignerCommandResult
                {
                    Status = "No basepoints specified",
                    Success = false,
                    Entities = null
                });
            }
        }

        /// <summary>
        /// Returns without committing when there is no definition or symbol, or when the properties
        /// are not PlaceOnSurface. PointSelected still records the point in those cases.
        /// </summary>
        void CommitStep(XYZ point, XYZ hitNormal, Guid surfaceEntityId)
        {
            if (definition == null || definition.Symbol == null)
            {
                return;
            }

            if (DefaultProperties is not PlaceOnSurface surfaceProps)
            {
                return;
            }

            IEntityChange addition = new EntityChange()
            {
                Label = "Place luminaire"
            };

            var normal = hitNormal;

            var up = normal;
            var offsetVec = surfaceProps.Offset * up + definition.Symbol.BoundingBox().Height * up;
            var elevated = point + offsetVec;
            var orientation = PlaceLuminaireOnSurface.GetOrientation(up, surfaceProps.Orientation);

            // The host surface is looked up only to copy its host fallback fields. If the id is
            // not a Mesh, those fields become 0 and an empty string.
            var hostMesh = project
                .GetDrawingEntities(drawingId, new[] { surfaceEntityId })
                .OfType<Mesh>()
                .FirstOrDefault();

            // Each click becomes its own labelled change, committed immediately.
            addition.TrackAdded(new ProductInsert(drawingId)
            {
                Basepoint = elevated,
                BlockDefinition = definition.Symbol,
                ProductDefinitionId = definition.Id,
                OrientationMatrix = orientation,
                HostGuid = surfaceEntityId,
                RevitHostElementIdFallback = hostMesh?.RevitHostElementId ?? 0,
                RevitHostFaceStableRepresentationFallback = hostMesh?.RevitHostFaceStableRepresentation ?? string.Empty,
                ShowTag = showLabels,
                ShowPhotometricWeb = showWebs
            }.AddLuminaireProperties());

            var result = project.CommitChange(addition);
            OnStatusChanged(new DesignerCommandStatus("Placed luminaire", result));
        }

        /// <summary>
        /// Clears the points from any earlier run. When the command is still waiting for an IES
        /// file, it asks for the file instead of enabling surface snapping.
        /// </summary>
        public override void Start()
        {
            verticies.Clear();
            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
            }
            else
            {
                InputMode = InputMode.Basepoint;
                ObjectSnap.Settings.SurfaceSnap = true;
                OnStatusChanged(new DesignerCommandStatus("Hover over a surface and click to place"));
            }
        }

        PickPointData GetSurfaceSnap(RawPickData point)
        {
            // Re-enabled on every call because Cancel and Execute switch it off.
            ObjectSnap.Settings.SurfaceSnap = true;
            ObjectSnap.Settings.WindowExtents = point.CameraExtents;

            // Any non-NONE snap is returned as is, even when it is not ON_SURFACE. Callers then
            // reject it, so the mesh ray cast is skipped.
            var auto = GetSnap(point, verticies);
            if (auto.PointType != PickPointType.NONE)
            {
                return auto;
            }

            // When snapping misses, cast the view ray to the nearest picked mesh
            // so ON_SURFACE + normal still supports preview and placement.
            if (TryGetHoveredMeshSurfacePick(point, out var meshPick))
            {
                return meshPick;
            }

            return auto;
        }

        /// <summary>
        /// For each picked mesh, asks the surface helper for a hit and measures its distance t
        /// along the normalized pick direction. Hits behind the ray origin are skipped and the
        /// nearest is kept. Example: origin (0,0,10), direction (0,0,-1), hits at z=2 and z=5 give
        /// t=8 and t=5, so z=5 wins.
        /// </summary>
        bool TryGetHoveredMeshSurfacePick(RawPickData point, out PickPointData snapPt)
        {
            snapPt = new PickPointData(point.Point);
            // Without picked ids there are no meshes to test. The returned snapPt then only
            // carries the raw point.
            if (point.PickIds == null || point.PickIds.Count == 0)
            {
                return false;
            }

            var entities = project.GetDrawingEntities(drawingId, point.PickIds.ToArray()).OfType<Mesh>();

            double bestDistance = Double.MaxValue;
            bool found = false;
            XYZ bestHit = default;
            XYZ bestNormal = default;
            Guid bestId = Guid.Empty;
            var rayDir = XYZ.Normalize(point.PickDirection);

            foreach (var entity in entities)
            {
                // The mesh normal is passed to the helper, which returns the normal used at the
                // hit.
                var normal = ThreeD.ComputeNormal(entity);
                if (!PlaceLuminaireOnSurface.TryGetSurfacePick(entity, normal, point, out var hit, out var hitNormal))
                {
                    continue;
                }

                var t = XYZ.DotProduct(hit - point.PickOrigin, rayDir);
                if (t < 0)
                {
                    continue;
                }

                if (t < bestDistance)
                {
                    bestDistance = t;
                    bestHit = hit;
                    bestNormal = hitNormal;
                    bestId = entity.Id;
                    found = true;
                }
            }

            if (!found)
            {
                return false;
            }

            // The resulting pick lists only the winning mesh id, which PointSelected passes on as
            // the host.
            snapPt = new PickPointData(
                bestHit,
                PickPointType.ON_SURFACE,
                new List<Guid> { bestId })
            {
                SurfaceNormal = bestNormal,
                SurfaceEntityId = bestId,
                MatchDistance = (bestHit - point.PickOrigin).Magnitude
            };

            return true;
        }

        void ResetSnapSettings()
        {
            ObjectSnap.Settings.SurfaceSnap = false;
        }

        /// <summary>
        /// Returns false, placing nothing, for a pick that is not on a surface, one missing a
        /// normal or entity id, or a repeat of the last placement.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            var snapPt = GetSurfaceSnap(point);

            if (snapPt.PointType != PickPointType.ON_SURFACE)
            {
                return false;
            }

            if (!snapPt.SurfaceNormal.HasValue || !snapPt.SurfaceEntityId.HasValue)
            {
                return false;
            }

            //Step 2: Check for duplicate
            if (verticies.Count > 0 && snapPt.Point == verticies[verticies.Count - 1])
            {
                return false;
            }

            // Place directly from raw hit and host face
            CommitStep(snapPt.Point, snapPt.SurfaceNormal.Value, snapPt.SurfaceEntityId.Value);

            // Recorded after the commit attempt, even when CommitStep returned early.
            verticies.Add(snapPt.Point);

            return true;
        }

        /// <summary>
        /// With no points placed, the command stays in basepoint mode and prompts again. Otherwise
        /// Execute ends it. Both paths return true.
        /// </summary>
        public override bool StepComplete()
        {
            if (verticies.Count == 0)
            {
                InputMode = InputMode.Basepoint;
                OnStatusChanged(new DesignerCommandStatus("Hover over a surface and click to place"));
            }
            else
            {
                Execute();
            }

            return true;
        }
    }
}
