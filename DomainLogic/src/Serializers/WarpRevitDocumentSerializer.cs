/*
 * Builds a WarpRevitDocument for one drawing. It reuses the sections of a designer document and
 * adds levels, metadata, mesh elements, block definitions and block instances. Serialize calls its
 * helpers in a fixed order. Mesh elements must be in Elements before block inserts are attached to
 * the first element. Block definitions must get their numeric ids before the inserts look them up
 * as SymbolId. Mesh element ids and definition ids are numbered separately, and both start at 1.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Services;
using System.Runtime.InteropServices;
using Turbolift.WarpClasses;

namespace DomainLogic.Serializers
{
    internal class WarpRevitDocumentSerializer
    {
        public WarpRevitDocument Serialize(IProjectData project, Guid drawingId)
        {
            // The designer document supplies every section except Levels, Metadata, Elements and
            // ElementDefinitions, which are filled in below.
            WarpDesignerDocumentSerializer designerSerializer = new WarpDesignerDocumentSerializer();
            WarpDesignerDocument designerDocument = designerSerializer.SerializeProject(project, drawingId);

            WarpRevitDocument document = new WarpRevitDocument
            {
                ActiveScene = designerDocument.ActiveScene,
                SceneDefinitions = designerDocument.SceneDefinitions,
                CalcGrids = designerDocument.CalcGrids,
                Settings = designerDocument.Settings,
                AlternateLuminaireDefinitions = designerDocument.AlternateLuminaireDefinitions,
                Arrangements = designerDocument.Arrangements,
                Regions = designerDocument.Regions,
                LuminaireDefinitions = designerDocument.LuminaireDefinitions,
                PhotometryDefinitions = designerDocument.PhotometryDefinitions,
                LuminaireInstances = designerDocument.LuminaireInstances,
                Materials = designerDocument.Materials,
                Levels = MapLevelsToWarpLevels(project.GetEntityType<Level>()),
            };

            PopulateDocumentMetadata(project, document);

            var meshes = project.GetDrawingEntityType<DomainData.DrawingEntity.Mesh>(drawingId);

            var revitMaterials = project.GetEntityType<Material>();

            // Maps each material's Guid to its Revit id so that meshes can resolve their
            // RevitMaterialId. ToDictionary throws if two materials share an Id.
            Dictionary<Guid, long> revitMaterialIds = revitMaterials.ToDictionary(m => m.Id, m => m.RevitId);

            document.Elements.AddRange(MapMeshesToWarpElements(meshes, revitMaterialIds));

            var definitionIdMap = MapBlockDefinitionsToWarpElementDefinitions(project, document);
            AppendBlockInsertInstances(project, drawingId, document, definitionIdMap);

            return document;
        }

        /// <summary>
        /// Numbers block definitions 1, 2, 3… in enumeration order, adds one element definition for
        /// each, and returns Guid → number. For definitions A, B and C this gives {A:1, B:2, C:3},
        /// and AppendBlockInsertInstances uses these numbers as SymbolId.
        /// </summary>
        private static Dictionary<Guid, long> MapBlockDefinitionsToWarpElementDefinitions(
            IProjectData project, WarpRevitDocument document)
        {
            var idMap = new Dictionary<Guid, long>();
            long nextDefinitionId = 1;

            foreach (var blockDef in project.GetEntityType<BlockDefinition>())
            {
                idMap[blockDef.Id] = nextDefinitionId;
                var warpElementDefinition = new WarpElement
                {
                    Id = nextDefinitionId,
                    Name = blockDef.Name,
                    Geometries = WarpDesignerDocumentSerializer.ToWarpGeometries(blockDef),
                };
                document.ElementDefinitions.Add(warpElementDefinition);
                nextDefinitionId++;
            }

            return idMap;
        }

        private static void AppendBlockInsertInstances(
            IProjectData project,
            Guid drawingId,
            WarpRevitDocument document,
            IReadOnlyDictionary<Guid, long> definitionIdMap)
        {
            // The exact-type comparison keeps only plain BlockInsert objects, so instances of any
            // subclass are left out.
            List<BlockInsert> inserts = project.GetDrawingEntityType<BlockInsert>(drawingId)
                .Where(insert => insert.GetType() == typeof(BlockInsert))
                .ToList();
            // Returning here means no placeholder element is created when there is nothing to
            // attach.
            if (inserts.Count == 0) return;

            // All instances go onto the first element. When no mesh produced an element, a
            // placeholder with Id 1 named "BlockInstances" holds them.
            WarpElement? targetElement = document.Elements.FirstOrDefault();
            if (targetElement is null)
            {
                targetElement = new WarpElement { Id = 1, Name = "BlockInstances" };
                document.Elements.Add(targetElement);
            }

            foreach (BlockInsert insert in inserts)
            {
                // An insert with no definition, or whose definition is not in the map, is skipped
                // without an error.
                if (!insert.BlockDefinitionId.HasValue) continue;
                if (!definitionIdMap.TryGetValue(insert.BlockDefinitionId.Value, out long symbolId)) continue;

                targetElement.Geometries.Instances.Add(new WarpInstance
                {
                    SymbolId = symbolId,
                    Transform = WarpUtils.ToWarpTransform(insert.Basepoint, insert.OrientationMatrix, insert.Transform.Scale),
                });
            }
        }

        /// <summary>
        /// The transform is set to identity in both branches. When no Metadata entity exists, only
        /// the transform is set; otherwise only the first Metadata entity is used.
        /// </summary>
        private static void PopulateDocumentMetadata(IProjectData project, WarpRevitDocument document)
        {
            Metadata? metadata = project.GetEntityType<Metadata>().FirstOrDefault();
            if (metadata is null)
            {
                document.Metadata.Transform = WarpTransform.Identity();
                return;
            }

            document.Metadata.Transform = WarpTransform.Identity();
            document.Metadata.Title = metadata.DocumentTitle;
            document.Metadata.PathName = metadata.DocumentPathName;
            document.Metadata.DocumentCreationGuid = metadata.DocumentCreationGuid;
            // Builds 18 named parameters: 14 strings, which may be null, and 4 doubles for
            // latitude, longitude, elevation and time zone.
            document.Metadata.DocumentParameters = new List<WarpParameterData>
            {
                CreateStringParameter("Project Name", metadata.ProjectName),
                CreateStringParameter("Project Number", metadata.ProjectNumber),
                CreateStringParameter("Project Address", metadata.ProjectAddress),
                CreateStringParameter("Project Author", metadata.ProjectAuthor),
                CreateStringParameter("Project Building Name", metadata.ProjectBuildingName),
                CreateStringParameter("Project Organization Name", metadata.ProjectOrganizationName),
                CreateStringParameter("Project Organization Description", metadata.ProjectOrganizationDescription),
                CreateStringParameter("Project Issue Date", metadata.ProjectIssueDate),
                CreateStringParameter("Project Status", metadata.ProjectStatus),
                CreateStringParameter("Project Client Name", metadata.ProjectClientName),
                CreateStringParameter("Site Place Name", metadata.SitePlaceName),
                CreateStringParameter("Site Weather Station Name", metadata.SiteWeatherLocationName),
                CreateDoubleParameter("Site Latitude", metadata.SiteLatitude),
                CreateDoubleParameter("Site Longitude", metadata.SiteLongitude),
                CreateDoubleParameter("Site Elevation", metadata.SiteElevation),
                CreateDoubleParameter("Site Time Zone", metadata.SiteTimeZone),
                CreateStringParameter("Site Geo Coordinate System Id", metadata.SiteGeoCoordinateSystemId),
                CreateStringParameter("Revit Version Number", metadata.RevitVersion),
            };
        }

        private static WarpParameterData CreateStringParameter(string name, string? value)
        {
            return new WarpParameterData
            {
                Name = name,
                Value = value,
            };
        }

        /// <summary>
        /// Same shape as CreateStringParameter, but it takes a double that cannot be null.
        /// </summary>
        private static WarpParameterData CreateDoubleParameter(string name, double value)
        {
            return new WarpParameterData
            {
                Name = name,
                Value = value,
            };
        }

        /// <summary>
        /// Makes one WarpLevel per Level in input order, keeping both the domain Guid and the Revit
        /// id.
        /// </summary>
        internal static List<WarpLevel> MapLevelsToWarpLevels(IEnumerable<Level> levels)
        {
            List<WarpLevel> warpLevels = new List<WarpLevel>();

            foreach (Level level in levels)
            {
                warpLevels.Add(new WarpLevel
                {
                    Guid = level.Id,
                    RevitId = level.RevitId,
                    Name = level.Name,
                    Elevation = level.Elevation,
                });
            }

            return warpLevels;
        }

        /// <summary>
        /// Makes one element per mesh, with ids 1, 2, 3… in mesh order, all marked room bounding. A
        /// mesh that has at least one usable edge loop is wrapped as a solid with a single planar
        /// face. Any other mesh is emitted as a bare mesh. Without a material map, every material
        /// id resolves to -1.
        /// </summary>
        internal static List<WarpElement> MapMeshesToWarpElements(
            IEnumerable<Mesh> meshes,
            IReadOnlyDictionary<Guid, long>? revitMaterialIds = null)
        {
            List<WarpElement> warpElements = new List<WarpElement>();

            long inM2ElementId = 1;

            foreach (var mesh in meshes)
            {
                // Resolve the material id for the mesh's RevitMaterialId; -1 when none is found.
                long resolvedRevitMaterialId = -1;
                // A Guid.Empty material id counts as no material and stays -1, even when the map
                // is present.
                if (revitMaterialIds is not null &&
                    mesh.RevitMaterialId != Guid.Empty &&
                    revitMaterialIds.TryGetValue(mesh.RevitMaterialId, out long matRevitId))
                {
                    resolvedRevitMaterialId = matRevitId;
                }

                WarpGeometries geometries = new WarpGeometries();
                // An edge needs at least three vertices to close a polygon. Shorter edges are
                // dropped, and if every edge is dropped the mesh takes the bare-mesh branch.
                List<WarpEdgeLoop> edgeLoops = mesh.EdgeSegments
                    .Where(e => e.Vertices.Length >= 3)
                    .Select(EdgeToWarpEdgeLoop)
                    .ToList();

                if (edgeLoops.Count > 0)
                {
                    // Wrap the polygon in a WarpSolid with a single WarpPlanarFace carrying the mesh.
                    WarpSolid solid = new WarpSolid();
                    List<WarpXYZ> vertices = mesh.Vertices.Select(v => new WarpXYZ(v.X, v.Y, v.Z)).ToList();
                    List<WarpXYZ> normals = mesh.Normals.Select(n => new WarpXYZ(n.X, n.Y, n.Z)).ToList();
                    WarpMesh warpMesh = new WarpMesh
                    {
                        RevitMaterialId = resolvedRevitMaterialId,
                        ActiveMaterialID = mesh.OverrideMaterialId,
                        Vertices = vertices,
                        Normals = normals,
                        Triangles = new List<WarpTriangle>(),
                    };
                    // Indices are read in triples, and one or two leftover indices are ignored.
                    // With 7 indices, the triangles are (0,1,2) and (3,4,5), and index 6 is
                    // unused.
                    for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
                    {
                        warpMesh.Triangles.Add(new WarpTriangle
                        {
                            Indices = new List<uint>(3)
                            {
                                (uint)mesh.Indices[i],
                                (uint)mesh.Indices[i + 1],
                                (uint)mesh.Indices[i + 2],
                            }
                        });
                    }
                    // The face normal is the mesh's first vertex normal, or +Z when the mesh has
                    // no normals.
                    solid.Faces.Add(new WarpPlanarFace
                    {
                        IsTwoSided = mesh.IsTwoSided,
                        RevitMaterialId = resolvedRevitMaterialId,
                        ActiveMaterialID = mesh.OverrideMaterialId,
                        Normal = mesh.Normals.Length > 0
                            ? new WarpXYZ(mesh.Normals[0].X, mesh.Normals[0].Y, mesh.Normals[0].Z)
                            : new WarpXYZ(0, 0, 1),
                        Loops = edgeLoops,
                        Mesh = warpMesh,
                    });
                    geometries.Solids.Add(solid);
                }
                else
                {
                    WarpMesh meshGeom = new WarpMesh
                    {
                        RevitMaterialId = resolvedRevitMaterialId,
                        ActiveMaterialID = mesh.OverrideMaterialId,
                        Vertices = mesh.Vertices.Select(v => new WarpXYZ(v.X, v.Y, v.Z)).ToList(),
                        Normals = mesh.Normals.Select(n => new WarpXYZ(n.X, n.Y, n.Z)).ToList(),
                        Triangles = new List<WarpTriangle>(),
                    };

                    // Same triangle grouping as the solid branch: triples only, with any trailing
                    // indices ignored.
                    for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
                    {
                        meshGeom.Triangles.Add(new WarpTriangle
                        {
                            Indices = new List<uint>(3)
                            {
                                (uint)mesh.Indices[i],
                                (uint)mesh.Indices[i + 1],
                                (uint)mesh.Indices[i + 2],
                            }
                        });
                    }

                    geometries.Meshes.Add(meshGeom);
                }

                // Post-increment gives the first element Id 1 and moves the counter on for the
                // next mesh.
                warpElements.Add(new WarpElement
                {
                    Id = inM2ElementId++,
                    IsRoomBounding = true,
                    Geometries = geometries,
                });
            }

            return warpElements;
        }

        /// <summary>
        /// Turns a vertex ring into bound line segments. The modulo wraps the last vertex back to
        /// the first, so the loop closes and has as many curves as vertices. With 4 vertices the
        /// segments are 0→1, 1→2, 2→3 and 3→0.
        /// </summary>
        private static WarpEdgeLoop EdgeToWarpEdgeLoop(Edge edge)
        {
            XYZ[] verts = edge.Vertices;
            List<IWarpCurve> curves = new List<IWarpCurve>(verts.Length);
            for (int i = 0; i < verts.Length; i++)
            {
                XYZ from = verts[i];
                XYZ to = verts[(i + 1) % verts.Length];
                curves.Add(new WarpLine
                {
                    StartPoint = new WarpXYZ(from.X, from.Y, from.Z),
                    EndPoint = new WarpXYZ(to.X, to.Y, to.Z),
                    IsBound = true,
                });
            }
            return new WarpEdgeLoop { Curves = curves };
        }
    }
}
