/*
 * Turns a list of render quads into RenderMesh entities for one drawing, collected in a single
 * EntityChange. It first builds lookups from the project: tone maps keyed by material Id, and
 * meshes keyed by Id, both top-level and inside block definition symbols. Each quad then gets a
 * transform, local 2D vertices with their bounds, illuminances, strips, and a tone map chosen
 * through its parent mesh's materials. Quads with fewer than four vertices or bad data are
 * dropped, while any invalid illuminance stops the loop and makes the whole call throw.
 */
using System;
using DomainData.ColorMath;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Serializers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Turbolift.WarpClasses;
using SydeRa.Interop;
using Mesh = DomainData.DrawingEntity.Mesh;
using Material = DomainData.Entity.RevitProperties.Material;
using DomainData.Entity;
using DomainData.Scene;
using DomainLogic.Services;
using DomainData.Calc;
using System.Text.Json;

namespace DomainLogic.Parsers
{
    public static class RenderDataParser
    {
        /// <summary>
        /// Progress is reported once per this many counted quads; with 12000 quads the reports come
        /// at 5000 (ratio about 0.42) and 10000 (about 0.83).
        /// </summary>
        const int reportInterval = 5000;

        static public EntityChange ParseData(Guid drawingId, List<RenderQuadMesh> data,
            IProjectData projectData, IProgress<ProgressData> progress)
        {
            var invalidQuads = 0;

            EntityChange changes = new EntityChange { Label = "RenderData" };

            //set up lookups
            progress?.Report(new ProgressData("Creating lookups...", 0f));
            var revitMaterialsIds = projectData.GetEntityType<Material>().ToArray();
            var overrideMaterialIds = projectData.GetEntityType<OverrideMaterial>().ToArray();
            // ToDictionary throws if two meshes share an Id, so top-level mesh Ids must be unique
            // in the project.
            var meshesDict = projectData.GetEntityType<Mesh>().ToDictionary(x => x.Id, x => x);

            // Override materials are written after Revit materials, so if both share an Id the
            // override's tone map is the one kept.
            Dictionary<Guid, ToneMap> surfColorDict = new Dictionary<Guid, ToneMap>(revitMaterialsIds.Length + overrideMaterialIds.Length);
            foreach (var item in revitMaterialsIds)
            {
                surfColorDict[item.Id] = new ToneMap(item.Color);
            }
            foreach (var item in overrideMaterialIds)
            {
                surfColorDict[item.Id] = new ToneMap(item.Color);
            }

            BlockDefinition[] blockDefinitions = projectData.GetEntityType<BlockDefinition>().ToArray();

            // Meshes inside block definition symbols are kept apart and only searched when the
            // top-level lookup misses; on a duplicate Id the last block definition read wins.
            var blockMeshesDict = new Dictionary<Guid, Mesh>();
            foreach (var blockDef in blockDefinitions)
            {
                foreach (var mesh in blockDef.Symbol.OfType<Mesh>())
                {
                    blockMeshesDict[mesh.Id] = mesh;
                }
            }

            // Used when the parent mesh is not found or neither of its materials has a tone map
            // entry.
            ToneMap defaultToneMap = new ToneMap(System.Drawing.Color.Gray); //gray default

            bool invalidValueInFile = false;
            var counter = 0;
            var quadsCount = data.Count;

            var entityList = new List<IEntity>(data.Count);

            //import each mesh
            foreach (var quad in data)
            {
                // Any exception in this block drops only the current quad; for example, a strip
                // whose numIndices exceeds its Indexs length makes AsSpan throw, and the quad is
                // skipped.
                try
                {
                    //create orientation 
                    var i = new XYZ(quad.Transform.M1.X, quad.Transform.M1.Y, quad.Transform.M1.Z);
                    var j = new XYZ(quad.Transform.M2.X, quad.Transform.M2.Y, quad.Transform.M2.Z);
                    var k = new XYZ(quad.Transform.M3.X, quad.Transform.M3.Y, quad.Transform.M3.Z);

                    // Rows M1 to M3 give the local axes and row M4 gives the origin of the quad's
                    // transform.
                    var origin = new XYZ(quad.Transform.M4.X, quad.Transform.M4.Y, quad.Transform.M4.Z);

                    var orientationMatrix = new OrientationMatrix(i, j, k);
                    var transform = new Transform(origin, orientationMatrix);

                    //create vertex list
                    var vertices = new List<Vector2>(quad.Verts.Count);
                    // Bounds start inverted so the first vertex sets both corners; for vertices
                    // (0,0), (2,0), (2,1), (0,1) they end at min (0,0) and max (2,1).
                    Vector2 minBounds = new Vector2(float.MaxValue, float.MaxValue);
                    Vector2 maxBounds = new Vector2(float.MinValue, float.MinValue);
                    foreach (var v in quad.Verts)
                    {
                        vertices.Add(new Vector2(v.X, v.Y));

                        if (v.X < minBounds.X) minBounds.X = v.X;
                        if (v.Y < minBounds.Y) minBounds.Y = v.Y;
                        if (v.X > maxBounds.X) maxBounds.X = v.X;
                        if (v.Y > maxBounds.Y) maxBounds.Y = v.Y;
                    }

                    //skip mesh if empty or has to few vertices
                    if (vertices.Count < 4)
                    {
                        invalidQuads++;
                        continue;
                    }

                    //create illuminance array. All or Nothing.
                    List<float> illuminances;
                    // The first value failing Validation.IsValid sets invalidValueInFile and stops
                    // reading, so a partly filled list is never used; a null array gives an empty
                    // list, not a null one.
                    if (quad.Illuminances is not null)
                    {
                        illuminances = new List<float>(quad.Illuminances?.Length ?? 0);
                        foreach (var item in quad.Illuminances)
                        {
                            if (!Validation.IsValid(item))
                            {
                                invalidValueInFile = true;
                                break;
                            }
                            else illuminances.Add(item);
                        }
                    }
                    else illuminances = new List<float>();//empty list

                    // Leaving the outer loop here means no later quads are read, and the check
                    // after the loop turns the flag into an ArgumentException.
                    if (invalidValueInFile) break;


                    //create strips 
                    var strips = new List<Strip>(quad.Strips.Count);
                    for (int i1 = 0; i1 < quad.Strips.Count; i1++)
                    {
                        RenderQuadStrip strip = quad.Strips[i1];

                        // Only the first numIndices entries of Indexs form the strip; for example,
                        // numIndices 3 over a buffer of 8 copies entries 0 to 2. Strips with a
                        // count of zero or less are left out.
                        if (strip.numIndices >= 1)
                        {
                            var subArray = new int[strip.numIndices];
                            strip.Indexs.AsSpan(0, strip.numIndices).CopyTo(subArray);

                            strips.Add(new Strip(subArray));
                        }
                    }

                    //find the source surface
                    var parentId = UuidConverter.MapUuid(quad.parentID);
                    Mesh parentMesh = null;
                    // The parent Id is looked up first among top-level meshes, then among block
                    // meshes; if both miss, parentMesh stays null and the gray default is kept.
                    if (!meshesDict.TryGetValue(parentId, out parentMesh))
                    {
                        //not a parent mesh. Might be a block element:
                        if (!blockMeshesDict.TryGetValue(parentId, out parentMesh))
                        {
                            //else mesh will be null
                        }
                    }

                    //determine the tone and surface
                    var toneMap = defaultToneMap;

                    if (parentMesh is not null)
                    {
                        // An override material is used only when its Id is set and it has a tone
                        // map; otherwise the Revit material's tone map is tried, and if that is
                        // missing too the default remains.
                        if (parentMesh.OverrideMaterialId != Guid.Empty && surfColorDict.TryGetValue(parentMesh.OverrideMaterialId, out ToneMap ovMapTemp))
                        {
                            toneMap = ovMapTemp;
                        }
                        else
                            if (surfColorDict.TryGetValue(parentMesh.RevitMaterialId, out ToneMap matMapTemp))
                        {
                            toneMap = matMapTemp;
                        }
                    }


                    //create a drawing entity to wrap the mesh data
                    var meshDrawingEntity = new RenderMesh(drawingId)
                    {
                        Illuminances = illuminances,
                        LocalVertices = vertices,
                        Transform = transform,
                        Strips = strips,
                        Reflectance = quad.Reflectance,
                        ParentSurface = parentId,
                        ToneMap = toneMap
                    };

                    //create bounds
                    meshDrawingEntity.CreateBoundsFromMinMax(minBounds, maxBounds);

                    //add 
                    entityList.Add(meshDrawingEntity);
                }
                catch {/*ignore bad mesh data */}

                // The counter is advanced after the try block, so quads dropped by the catch still
                // count toward progress, while quads skipped by continue do not.
                counter++;
                if (counter % reportInterval == 0)
                {
                    var progressRatio = (float)counter / quadsCount;
                    progress?.Report(new ProgressData("Reading mesh data...",progressRatio));
                }
            }

            // Thrown only after the loop, so entities built before the invalid quad are discarded
            // with it.
            if (invalidValueInFile) throw new ArgumentException("Invalid illuminance value in render data");

            // All entities are added in one call, so the change holds every kept quad, or nothing
            // when the call throws.
            changes.TrackAdded(entityList);

            return changes;
        }
    }
}
