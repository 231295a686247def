/*
 * Estimates average ceiling, wall and floor reflectances for a room from the surrounding model
 * geometry. The constructor builds a reusable candidate list once: every mesh that is not itself a
 * region face, has vertices and at least one triangle, and resolves to an opaque material with a
 * reflectance. Changed materials and meshes are overlaid by Id so unsaved edits take part.
 * InferReflectances then classifies the region's faces as ceiling, wall or floor planes. It
 * assigns each nearby candidate to the closest plane it lies on and returns area-weighted
 * averages, falling back to 0.80, 0.50 and 0.20 where nothing matched.
 */
namespace DomainData.Arrangement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DomainData.DrawingEntity;
    using DomainData.Entity;
    using DomainData.Entity.RevitProperties;
    using DomainData.Project;

    /// <summary>
    /// Infers wall, ceiling, and floor reflectances for a room by sampling mesh
    /// geometry that overlaps the room boundary and computing an area-weighted
    /// average reflectance per surface type.
    /// </summary>
    public class RoomReflectanceInferrer
    {
        /// <summary>
        /// Serves both as the maximum centroid-to-plane distance for a mesh to count as lying on a
        /// face and as the padding added to room and face bounding boxes.
        /// </summary>
        private const double CoplanarTolerance = 0.1;
        /// <summary>
        /// A face counts as horizontal when its normal's Z component is at least this in absolute
        /// value; for example Z = 0.9995 is horizontal, while Z = 0.99 is treated as a wall.
        /// </summary>
        private const double NormalZThreshold = 0.999;

        /// <summary>
        /// Filled once by the constructor and only read afterwards, so one inferrer can be queried
        /// for many regions.
        /// </summary>
        private readonly List<CandidateMesh> _candidates;

        public RoomReflectanceInferrer(
            IProjectData data,
            IEnumerable<IMaterial>? changedMaterials = null,
            IEnumerable<Mesh>? changedMesh = null)
        {
            // Build exclusion set of face mesh IDs from regions
            var faceIds = new HashSet<Guid>();
            // Meshes that form the faces of any region kind are excluded below, so a room's own
            // boundary faces are never sampled as surface material.
            foreach (Region? region in data.GetEntityType<Region>()
                    .Concat(data.GetEntityType<UserRegion>())
                    .Concat(data.GetEntityType<EngineRegion>()))
            {
                foreach (Mesh face in region.Faces)
                {
                    faceIds.Add(face.Id);
                }
            }

            // Build material lookup
            var overrideMaterials = data.GetEntityType<OverrideMaterial>().ToDictionary(m => m.Id);
            // ToDictionary throws if two entities share an Id, so duplicate material Ids in the
            // project data make construction fail.
            var revitMaterials = data.GetEntityType<Material>().ToDictionary(m => m.Id);

            // Apply changed materials on top
            if (changedMaterials is not null)
            {
                foreach (IMaterial mat in changedMaterials)
                {
                    if (mat is OverrideMaterial om)
                    {
                        // The indexer replaces a stored material with the same Id or adds a new
                        // one, so the changed copy always wins; materials of any other IMaterial
                        // type are ignored.
                        overrideMaterials[om.Id] = om;
                    }
                    else if (mat is Material m)
                    {
                        revitMaterials[m.Id] = m;
                    }
                }
            }

            // Build category lookup
            var categories = data.GetEntityType<Category>().ToDictionary(c => c.Id);

            // Collect mesh candidates
            var meshes = data.GetEntityType<Mesh>().ToList();
            if (changedMesh is not null)
            {
                // Overlay staged (new/relocated) meshes, replacing committed
                // copies that share the same identifier, so that unsaved changes
                // are reflected in the reflectance inference.
                var meshLookup = meshes.ToDictionary(m => m.Id);
                foreach (Mesh staged in changedMesh)
                {
                    meshLookup[staged.Id] = staged;
                }

                meshes = meshLookup.Values.ToList();
            }

            this._candidates = new List<CandidateMesh>();

            foreach (Mesh mesh in meshes)
            {
                if (faceIds.Contains(mesh.Id)) continue;
                // Together with the next check this guarantees a nonzero vertex count for
                // ComputeCentroid and at least one index triple for ComputeMeshArea.
                if (mesh.Vertices is null || mesh.Vertices.Length == 0) continue;
                if (mesh.Indices is null || mesh.Indices.Length < 3) continue;

                double? reflectance = ResolveReflectance(mesh, overrideMaterials, revitMaterials);
                // Null means no material was found or the material transmits light; such meshes
                // never contribute to any average.
                if (reflectance is null) continue;

                // An empty category Id or one missing from the lookup yields NamedUnknown.
                Category.KnownCategory category = mesh.RevitCategoryId != Guid.Empty &&
                    categories.TryGetValue(mesh.RevitCategoryId, out Category? cat)
                    ? cat.NamedCategory
                    : Category.KnownCategory.NamedUnknown;

                this._candidates.Add(new CandidateMesh(mesh, reflectance.Value, category));
            }
        }

        public RoomReflectances InferReflectances(Region region)
        {
            BoundingBox roomBounds = region.BoundingBox();
            // An invalid room box or a region with no faces gives the default reflectances without
            // sampling anything.
            if (!roomBounds.IsValid || region.Faces.Count == 0) return new RoomReflectances(0.80, 0.50, 0.20);

            // Used only to tell ceiling faces from floor faces among the horizontal ones.
            double ceilingZ = roomBounds.Max.Z;
            double floorZ = roomBounds.Min.Z;

            // Build face plane data: (normal, dot product, surface type, bounding box)
            var facePlanes = BuildFacePlanes(region.Faces, ceilingZ);
            // Happens when every face lacks normals or vertices.
            if (facePlanes.Count == 0) return new RoomReflectances(0.80, 0.50, 0.20);

            // Expanded bounding box for pre-filtering
            var expandedBounds = new BoundingBox();
            // Padding by the tolerance on every side lets meshes lying on or just outside the room
            // boundary pass the coarse overlap filter.
            expandedBounds.Add(new XYZ(roomBounds.Min.X - CoplanarTolerance, roomBounds.Min.Y - CoplanarTolerance, roomBounds.Min.Z - CoplanarTolerance));
            expandedBounds.Add(new XYZ(roomBounds.Max.X + CoplanarTolerance, roomBounds.Max.Y + CoplanarTolerance, roomBounds.Max.Z + CoplanarTolerance));

            // Accumulators
            double ceilingSum = 0, ceilingArea = 0;
            double wallSum = 0, wallArea = 0;
            double floorSum = 0, floorArea = 0;

            foreach (var (mesh, reflectance, category) in this._candidates)
            {
                var meshBounds = mesh.BoundingBox();
                if (!meshBounds.Overlaps(expandedBounds)) continue;

                // Plain vertex average, not an area-weighted centroid, so unevenly tessellated
                // meshes bias it toward dense regions.
                XYZ centroid = ComputeCentroid(mesh.Vertices!);

                // Check coplanarity against each face plane
                double bestDistance = double.MaxValue;
                FaceSurface bestSurface = FaceSurface.Wall;
                BoundingBox? matchedFaceBounds = null;
                foreach (var (normal, dotProduct, surface, faceBounds) in facePlanes)
                {
                    // Plane offset n·p − d; for a unit normal this is the true distance. Example:
                    // floor normal (0,0,1) through z = 0 gives d = 0, and a centroid at z = 0.05
                    // scores 0.05, within tolerance.
                    double distance = Math.Abs(normal.DotProduct(centroid) - dotProduct);
                    // Strict comparison keeps the first face on ties.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestSurface = surface;
                        matchedFaceBounds = faceBounds;
                    }
                }

                // The closest plane is still too far, so the mesh does not lie on any room face.
                if (bestDistance > CoplanarTolerance) continue;

                // Require actual bounding-box overlap with the matched face,
                // not just a coplanar planar check over the full room expansion.
                BoundingBox meshBbox = mesh.BoundingBox();
                if (matchedFaceBounds is not null)
                {
                    BoundingBox expandedFaceBounds = ExpandBounds(matchedFaceBounds, CoplanarTolerance);
                    // The face box is padded because a planar face has a zero-thickness box along
                    // its normal.
                    if (!meshBbox.Overlaps(expandedFaceBounds))
                    {
                        continue;
                    }
                }

                double area = ComputeMeshArea(mesh);
                // Degenerate meshes with negligible area are skipped.
                if (area < 1e-6) continue;

                switch (bestSurface)
                {
                    case FaceSurface.Ceiling:
                        // Weighted sums: 10 units of area at 0.7 plus 30 at 0.3 give (7 + 9) / 40
                        // = 0.4.
                        ceilingSum += area * reflectance;
                        ceilingArea += area;
                        break;
                    case FaceSurface.Wall:
                        wallSum += area * reflectance;
                        wallArea += area;
                        break;
                    case FaceSurface.Floor:
                        floorSum += area * reflectance;
                        floorArea += area;
                        break;
                }
            }

            // Each surface falls back to its own default independently when no matched area was
            // accumulated for it.
            return new RoomReflectances(
                ceilingArea > 0 ? ceilingSum / ceilingArea : 0.80,
                wallArea > 0 ? wallSum / wallArea : 0.50,
                floorArea > 0 ? floorSum / floorArea : 0.20);
        }

        /// <summary>
        /// Treats each face as planar, taking its first normal and first vertex to form the plane
        /// constant d = n·v along with its surface type and bounds.
        /// </summary>
        private static List<(XYZ normal, double dotProduct, FaceSurface surface, BoundingBox bounds)> BuildFacePlanes(
            List<Mesh> faces,
            double ceilingZ)
        {
            var result = new List<(XYZ, double, FaceSurface, BoundingBox)>();
            foreach (Mesh face in faces)
            {
                if (face.Normals is null || face.Normals.Length == 0) continue;
                if (face.Vertices is null || face.Vertices.Length == 0) continue;

                XYZ normal = face.Normals[0];
                XYZ vertex = face.Vertices[0];
                double dotProduct = normal.DotProduct(vertex);

                FaceSurface surface;
                if (Math.Abs(normal.Z) >= NormalZThreshold)
                {
                    // Because the Z check uses the absolute value, normal direction does not
                    // matter; a horizontal face within 1e-5 of the room's top is Ceiling, and
                    // every other horizontal face, including one at mid-height, is Floor.
                    surface = Math.Abs(vertex.Z - ceilingZ) < 1e-5 ? FaceSurface.Ceiling : FaceSurface.Floor;
                }
                else
                {
                    surface = FaceSurface.Wall;
                }

                result.Add((normal, dotProduct, surface, face.BoundingBox()));
            }

            return result;
        }

        /// <summary>
        /// Each axis grows by twice the amount, once on each side.
        /// </summary>
        private static BoundingBox ExpandBounds(BoundingBox box, double amount)
        {
            var result = new BoundingBox();
            result.Add(new XYZ(box.Min.X - amount, box.Min.Y - amount, box.Min.Z - amount));
            result.Add(new XYZ(box.Max.X + amount, box.Max.Y + amount, box.Max.Z + amount));
            return result;
        }

        private readonly record struct CandidateMesh(Mesh Mesh, double Reflectance, Category.KnownCategory Category);

        private enum FaceSurface
        {
            Ceiling,
            Wall,
            Floor
        }

        /// <summary>
        /// Lookup order is override material by OverrideMaterialId, then Revit material by
        /// OverrideMaterialId, then Revit material by RevitMaterialId; the first material found
        /// decides, even when it yields null for transmittance.
        /// </summary>
        private static double? ResolveReflectance(
            Mesh mesh,
            Dictionary<Guid, OverrideMaterial> overrideMaterials,
            Dictionary<Guid, Material> revitMaterials)
        {
            // Check OverrideMaterial by mesh.OverrideMaterialId
            if (mesh.OverrideMaterialId != Guid.Empty &&
                overrideMaterials.TryGetValue(mesh.OverrideMaterialId, out OverrideMaterial? om))
            {
                return om.VisualReflectance.Transmittance > 0f ? null : (double)om.VisualReflectance.Reflectance;
            }

            // Check Revit Material by mesh.OverrideMaterialId
            if (mesh.OverrideMaterialId != Guid.Empty &&
                revitMaterials.TryGetValue(mesh.OverrideMaterialId, out Material? m))
            {
                return m.VisualReflectance.Transmittance > 0f ? null : (double)m.VisualReflectance.Reflectance;
            }

            // Check Revit Material by mesh.RevitMaterialId
            if (mesh.RevitMaterialId != Guid.Empty &&
                revitMaterials.TryGetValue(mesh.RevitMaterialId, out Material? m2))
            {
                return m2.VisualReflectance.Transmittance > 0f ? null : (double)m2.VisualReflectance.Reflectance;
            }

            return null;
        }

        /// <summary>
        /// Callers must pass a non-empty array, since an empty one would divide by zero.
        /// </summary>
        private static XYZ ComputeCentroid(XYZ[] vertices)
        {
            double x = 0, y = 0, z = 0;
            foreach (XYZ v in vertices)
            {
                x += v.X;
                y += v.Y;
                z += v.Z;
            }

            int count = vertices.Length;
            return new XYZ(x / count, y / count, z / count);
        }

        /// <summary>
        /// Sums half the cross-product magnitude of each index triple; trailing indices that do not
        /// form a full triple are ignored. Example: (0,0,0), (1,0,0), (0,1,0) gives cross (0,0,1),
        /// so area 0.5.
        /// </summary>
        private static double ComputeMeshArea(Mesh mesh)
        {
            double area = 0;
            XYZ[] vertices = mesh.Vertices!;
            int[] indices = mesh.Indices!;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                XYZ v0 = vertices[indices[i]];
                XYZ v1 = vertices[indices[i + 1]];
                XYZ v2 = vertices[indices[i + 2]];
                XYZ cross = (v1 - v0).CrossProduct(v2 - v0);
                double triArea = 0.5 * cross.Magnitude;
                // Triangles at or below 1e-6 in area are dropped individually.
                if (triArea > 1e-6)
                {
                    area += triArea;
                }
            }

            return area;
        }
    }
}
