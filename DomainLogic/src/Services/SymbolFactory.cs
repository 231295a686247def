/*
 * Builds block definitions, which are collections of drawing entities, for light products. It
 * covers three kinds of output: luminaire symbols colored by luminaire kind and photometric
 * validity, photometric web overlays, and parametric shapes (flat rectangle, box, axis cylinders,
 * spheroid) sized from a dimension vector. The product-level CreateSymbol walks the luminaire
 * properties, stores a default color on any luminaire that lacks one, then copies, transforms and
 * colors each luminaire's block and merges the entities. The curved shapes all sample their
 * outlines at the shared resolution in _roundedSideResolution. A highlight mode colors the chosen
 * sub-product and grays every other luminaire that has a block.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Point = DomainData.DrawingEntity.Point;

namespace DomainLogic.Services
{
    public static class SymbolFactory
    {
        /// <summary>
        /// Palette used by GetLuminaireColor and the shape builders; Color.FromArgb with four
        /// arguments takes alpha first, and with two arguments it takes an alpha plus an existing
        /// color's RGB.
        /// </summary>
        public static readonly Color LuminaireColor = Color.FromArgb(14, 142, 207);
        public static readonly Color PlaceholderLuminaireColor = Color.FromArgb(75, 155, 215, 245);
        public static readonly Color RevitLuminaireColor = Color.FromArgb(150, LuminaireColor);
        public static readonly Color RevitPlaceholderLuminaireColor = PlaceholderLuminaireColor;
        public static readonly Color PhotometryShapeColor = Color.FromArgb(207, 142, 14);
        /// <summary>
        /// Tint applied to Revit light source blocks when they are merged into the photometric web
        /// block.
        /// </summary>
        public static readonly Color RevitLightSourceColor = Color.FromArgb(25, 255, 255, 225);

        /// <summary>
        /// Segment count for ellipses and spheroid rings: an ellipse gets 19 sampled points plus a
        /// closing repeat, so a cylinder has 19 side quads.
        /// </summary>
        private static int _roundedSideResolution = 19;

        /// <summary>
        /// Forwards with no highlight, so every luminaire without a stored color receives its
        /// default color.
        /// </summary>
        public static BlockDefinition CreateSymbol(BaseProductDefinition definition)
        {
            return CreateSymbol(definition, null, null);
        }

        /// <summary>
        /// When highlightedSubProductId is given, luminaires whose ParentPropertyId matches it use
        /// highlightedColor (falling back to their normal color) and all other luminaires with a
        /// block turn light gray.
        /// </summary>
        public static BlockDefinition CreateSymbol(BaseProductDefinition definition, Guid? highlightedSubProductId, Color? highlightedColor)
        {
            List<BaseDrawingEntity> entities = new List<BaseDrawingEntity>();

            //if no IES, but still has source, don't show any color
            //if has ies but not calcable, show placeholder Revit luminaire color
            //else show Revit Luminaire Color

            List<BaseLuminaire> lumenaires = definition.GetProperties<BaseLuminaire>();
            Guid categoryId = definition.Symbol.RevitCategoryId;

            // Computed once for the whole definition: true if any IES property can calculate, and
            // applied to every luminaire regardless of which IES property belongs to it.
            bool iesValid = definition.GetProperties<IesPhotometricData>().Any(p => p.CanCalculate);

            foreach (BaseLuminaire lumenaire in lumenaires)
            {
                // A default color is stored on the luminaire itself, which mutates the input,
                // except for the highlighted luminaire; that one keeps a null color and is
                // recolored at each call. GetLuminaireColor may return null, which leaves the
                // property null.
                if (lumenaire.LuminaireColor == null)
                {
                    var color = GetLuminaireColor(lumenaire, iesValid);

                    if (!highlightedSubProductId.HasValue || lumenaire.ParentPropertyId != highlightedSubProductId.Value)
                    {
                        lumenaire.LuminaireColor = color;
                    }
                }

                //blocks from Revit will already have self-contained color information
                if (lumenaire.LuminaireBlock != null)
                {
                    // Works on a duplicate so that the transform and color do not change the
                    // luminaire's stored block for later calls. Luminaires without a block still
                    // get a color above but add no entities.
                    var symbol = lumenaire.LuminaireBlock.Duplicate() as BlockDefinition;
                    symbol.ApplyTransform(lumenaire.Transform);
                    
                    // Covers the highlighted luminaire, whose color was not stored above.
                    var color = lumenaire.LuminaireColor ?? GetLuminaireColor(lumenaire, iesValid);
                    if (highlightedSubProductId.HasValue)
                    {
                        if (lumenaire.ParentPropertyId == highlightedSubProductId.Value)
                        {
                            color = highlightedColor ?? color;
                        }
                        else
                        {
                            color = Color.LightGray;
                        }
                    }
                    symbol.ApplyColor(color);

                    entities.AddRange(symbol.Symbol.ToArray());
                }
            }

            // The merged block keeps the product definition's id and Revit category.
            return new BlockDefinition(definition.Id, entities.ToArray()) { RevitCategoryId = categoryId }; ;
        }

        /// <summary>
        /// Collects each Revit luminaire's light source block, transformed and tinted with
        /// RevitLightSourceColor. It then adds one photometric web for each IES property that can
        /// calculate, placed by that property's own transform. IES properties that cannot calculate
        /// contribute nothing.
        /// </summary>
        public static BlockDefinition CreatePhotometricWeb(BaseProductDefinition definition)
        {
            List<BaseDrawingEntity> entities = new List<BaseDrawingEntity>();
            List<BaseLuminaire> lumenaires = definition.GetProperties<BaseLuminaire>();
            Guid categoryId = definition.Symbol.RevitCategoryId;

            foreach (BaseLuminaire lumenaire in lumenaires)
            {
                if (lumenaire is RevitLuminaire revitLuminaire && revitLuminaire.RevitLightSourceBlock != null)
                {
                    var symbol = revitLuminaire.RevitLightSourceBlock.Duplicate() as BlockDefinition;
                    symbol.ApplyTransform(lumenaire.Transform);
                    symbol.ApplyColor(RevitLightSourceColor);
                    entities.AddRange(symbol.Symbol.ToArray());
                }
            }

            IesPhotometricData[] photoMetricProperty = definition.GetProperties<IesPhotometricData>().Where(p => p.CanCalculate).ToArray();
            foreach (var photoMetric in photoMetricProperty)
            {
                var web = PhotometricWeb.GeneratePhotometricWeb(photoMetric.CandelaData, definition.Id);
                web.ApplyTransform(photoMetric.Transform);
                entities.AddRange(web);
            }

            return new BlockDefinition(definition.Id, entities.ToArray()) { RevitCategoryId = categoryId };
        }

        /// <summary>
        /// Builds the shape and then recolors every entity, replacing the LuminaireColor set during
        /// construction.
        /// </summary>
        public static BlockDefinition CreateSymbol(Guid id, ProductShape luminousShape, XYZ dim, Color luminaireColor)
        {
            BlockDefinition symbol = CreateSymbol(id, luminousShape, dim);
            symbol.ApplyColor(luminaireColor);
            return symbol;
        }

        /// <summary>
        /// Shifts all faces so that the lowest Z across every face becomes 0, leaving X and Y
        /// unchanged. For example, vertices with Z values 2 and 5 become 0 and 3. New arrays are
        /// returned and the input is not modified. It fails on a null or empty array, on any null
        /// face or face with fewer than 3 vertices, and on any non-finite coordinate, and on
        /// failure the out value is an empty array.
        /// </summary>
        public static bool TryNormalizeLuminousBoxVerts(Vector3[][] luminousBoxVerts, out Vector3[][] normalizedVerts)
        {
            normalizedVerts = Array.Empty<Vector3[]>();
            if (luminousBoxVerts == null || luminousBoxVerts.Length == 0)
            {
                return false;
            }

            float minimumZ = float.PositiveInfinity;
            foreach (Vector3[] face in luminousBoxVerts)
            {
                if (face == null || face.Length < 3)
                {
                    return false;
                }

                foreach (Vector3 vertex in face)
                {
                    if (!float.IsFinite(vertex.X) || !float.IsFinite(vertex.Y) || !float.IsFinite(vertex.Z))
                    {
                        return false;
                    }

                    minimumZ = Math.Min(minimumZ, vertex.Z);
                }
            }

            normalizedVerts = luminousBoxVerts
                .Select(face => face.Select(vertex => new Vector3(vertex.X, vertex.Y, vertex.Z - minimumZ)).ToArray())
                .ToArray();
            return true;
        }

        public static BlockDefinition CreateLuminousBlock(Guid id, Vector3[][] luminousBoxVerts)
        {
            // Invalid vertex data still yields a block, holding a single x-style point marker in
            // the photometry color.
            if (!TryNormalizeLuminousBoxVerts(luminousBoxVerts, out Vector3[][] normalizedLuminousBoxVerts))
            {
                return new BlockDefinition(id, new Point(Guid.Empty) { Style = Point.PointStyle.x, Color = PhotometryShapeColor });
            }

            // Each normalized face becomes one polygon tagged with the given id.
            var entities = normalizedLuminousBoxVerts.Select(face =>
                new Polygon(face.Select(vertex =>
                    new XYZ(vertex.X, vertex.Y, vertex.Z)).ToArray(), id) { Color = PhotometryShapeColor }
            )
            .Cast<BaseDrawingEntity>().ToArray();

            return new BlockDefinition(id, entities);
        }

        /// <summary>
        /// Maps a shape kind and a dimension vector to a block tagged with id. Unknown shape kinds
        /// yield an empty block whose id is Guid.Empty instead of id.
        /// </summary>
        public static BlockDefinition CreateSymbol(Guid id, ProductShape luminousShape, XYZ dim)
        {
            switch (luminousShape)
            {
                case ProductShape.Rectangle:

                    // A Rectangle with one dimension near zero is drawn flat in the plane of the
                    // other two. Z is checked first, so (2, 0, 0) becomes an XY rectangle 2 long
                    // and 0 wide.
                    if (FloatMath.NearlyEqual(dim.Z, 0))
                    {
                        return new BlockDefinition(id, new Polygon(CreateRectanglePoints(dim.X, dim.Y, "XY"), Guid.Empty) { Color = LuminaireColor });
                    }
                    else if (FloatMath.NearlyEqual(dim.Y, 0))
                    {
                        return new BlockDefinition(id, new Polygon(CreateRectanglePoints(dim.X, dim.Z, "XZ"), Guid.Empty) { Color = LuminaireColor });
                    }
                    else if (FloatMath.NearlyEqual(dim.X, 0))
                    {
                        return new BlockDefinition(id, new Polygon(CreateRectanglePoints(dim.Y, dim.Z, "YZ"), Guid.Empty) { Color = LuminaireColor });
                    }

                    // With all three dimensions non-zero, the rectangle is drawn as a box, one
                    // polygon per face from the bounding box.
                    var box = BoxBuilder(dim.X, dim.Y, dim.Z);

                    List<BaseDrawingEntity> boxPolygons = new List<BaseDrawingEntity>();
                    foreach (var polygon in box.GetPolygons())
                    {
                        boxPolygons.Add(new Polygon(polygon, id) { Color = LuminaireColor });
                    }
                    return new BlockDefinition(id, boxPolygons.ToArray());

                // The axis runs along X, centered on the origin from -X/2 to X/2, with ellipse
                // semi-axes Y/2 and Z/2.
                case ProductShape.XCylinder:
                    return new BlockDefinition(id,
                        CreateCylinderBlock(
                            new XYZ(-dim.X / 2, 0, 0),
                            new XYZ(dim.X / 2, 0, 0),
                            new XYZ(0, dim.Y / 2, 0),
                            new XYZ(0, 0, dim.Z / 2),
                            LuminaireColor));

                case ProductShape.YCylinder:
                    return new BlockDefinition(id,
                        CreateCylinderBlock(
                            new XYZ(0,-dim.Y/2, 0),
                            new XYZ(0, dim.Y / 2, 0),
                            new XYZ(dim.X / 2, 0, 0),
                            new XYZ(0, 0, dim.Z / 2),
                            LuminaireColor));

                // Unlike the X and Y cylinders, the Z cylinder sits on the origin and rises from 0
                // to dim.Z, which matches the footprint convention of BoxBuilder.
                case ProductShape.ZCylinder:
                    return new BlockDefinition(id,
                        CreateCylinderBlock(
                            new XYZ(0, 0, 0),
                            new XYZ(0, 0, dim.Z),
                            new XYZ(dim.X / 2, 0, 0),
                            new XYZ(0, dim.Y / 2, 0),
                            LuminaireColor));


                case ProductShape.Spheroid:

                    // A vanishing dimension vector gives a point marker instead of a degenerate
                    // curve.
                    if (dim.Abs() < 0.0001)
                    {
                        return new BlockDefinition(id, new Point(Guid.Empty) { Style = Point.PointStyle.x, Color = LuminaireColor });
                    }

                    else
                    {
                        return new BlockDefinition(id, new Polyline3(CreateSpheroidPoints(dim), Guid.NewGuid()) { Color = LuminaireColor });
                    }

                // Box and the solid Rectangle branch use the same construction, so both get the
                // minimum thickness from BoxBuilder.
                case ProductShape.Box:
                    var boundingBox = BoxBuilder(dim.X, dim.Y, dim.Z);

                    List<BaseDrawingEntity> polygons = new List<BaseDrawingEntity>();
                    foreach (var polygon in boundingBox.GetPolygons())
                    {
                        polygons.Add(new Polygon(polygon, id) { Color = LuminaireColor });
                    }
                    return new BlockDefinition(id, polygons.ToArray());

                default:
                    return new BlockDefinition(Guid.Empty);
            }
        }

        /// <summary>
        /// Draws the box's boundary as a single polyline in the luminaire color.
        /// </summary>
        internal static BlockDefinition CreateSymbolFromBox(Guid id, BoundingBox box)
        {
            return new BlockDefinition(id, new Polyline3(box.GetBoxBoundaryLine(), Guid.Empty) { Color = LuminaireColor });
        }

        /// <summary>
        /// Builds a box that is centered on the origin in X and Y and spans Z from 0 to height.
        /// Each dimension is made non-negative and clamped to at least 0.005, so flat input still
        /// gives a solid. For example, (2, -1, 0) gives corners (-1, -0.5, 0) and (1, 0.5, 0.005).
        /// </summary>
        internal static BoundingBox BoxBuilder(double length, double width, double height)
        {
            BoundingBox boundingBox = new BoundingBox();
            double minimumThickness = 0.005;

            length = Math.Max(Math.Abs(length), minimumThickness);
            width = Math.Max(Math.Abs(width), minimumThickness);
            height = Math.Max(Math.Abs(height), minimumThickness);

            boundingBox.Add(new XYZ(-length / 2, -width / 2, 0));
            boundingBox.Add(new XYZ(length / 2, width / 2, height));
            return boundingBox;
        }

        /// <summary>
        /// Web entities are placed before the block's own entities, and the result reuses the
        /// block's id.
        /// </summary>
        public static BlockDefinition AddWeb(BlockDefinition block, CandelaData candelaData)
        {
            List<BaseDrawingEntity> newEntities = new List<BaseDrawingEntity>();

            BaseDrawingEntity[] web = PhotometricWeb.GeneratePhotometricWeb(candelaData, block.Id);

            newEntities.AddRange(web);
            newEntities.AddRange(block.Symbol);

            return new BlockDefinition(block.Id, newEntities.ToArray());
        }

        /// <summary>
        /// Same ordering as AddWeb: the photometry entities come first, then the block's own
        /// entities.
        /// </summary>
        public static BlockDefinition AddBlock(BlockDefinition block, BlockDefinition photometryWebBlock)
        {
            List<BaseDrawingEntity> newEntities = new List<BaseDrawingEntity>();

            newEntities.AddRange(photometryWebBlock.Symbol);
            newEntities.AddRange(block.Symbol);

            return new BlockDefinition(block.Id, newEntities.ToArray());
        }

        public static BlockDefinition CreateRevitSymbol(Guid id, List<Mesh> meshes)
        {
            BlockDefinition block = new BlockDefinition(id);
            block.AddToSymbol(meshes.ToArray(), false);
            return block;
        }

        /// <summary>
        /// Joins two ellipse loops of 20 points each with 19 side quads, each closed by repeating
        /// its first point, and then appends both end caps, giving 21 polygons in all. When the two
        /// centers compare equal by Equals, a single ellipse polygon is returned instead.
        /// </summary>
        private static Polygon[] CreateCylinderBlock(XYZ center1, XYZ center2,
            XYZ vertex, XYZ coVertex, Color color)
        {
            if (Equals(center1, center2))
            {
                return new Polygon[]
                {
                    new Polygon(CreateEllipsePoints(center1, vertex, coVertex), Guid.NewGuid()) { Color = color }
                };
            }

            var ellipsePoints1 = CreateEllipsePoints(center1, vertex, coVertex);
            var ellipsePoints2 = CreateEllipsePoints(center2, vertex, coVertex);
            List<Polygon> cornerPolygons = new List<Polygon>();

            // The loop stops one short of the last point because the last point repeats the first;
            // the i to i+1 pairs therefore cover every segment once, including the wrap-around.
            for (int i = 0; i < ellipsePoints1.Count - 1; i++)
            {
                var p1 = ellipsePoints1[i];
                var p2 = ellipsePoints1[i + 1];
                var p3 = ellipsePoints2[i + 1];
                var p4 = ellipsePoints2[i];
                var polygon = new List<XYZ> { p1, p2, p3, p4, p1 };
                cornerPolygons.Add(new Polygon(polygon, Guid.NewGuid()) { Color = color });
            }
            return cornerPolygons
                .Append(new Polygon(ellipsePoints2, Guid.NewGuid()) { Color = color })
                .Append(new Polygon(ellipsePoints1, Guid.NewGuid()) { Color = color })
                .ToArray();
        }

        /// <summary>
        /// Builds a local frame in which x points along vertex, z is perpendicular to both vertex
        /// and coVertex, and y equals z cross x, so a coVertex perpendicular to vertex maps onto
        /// +y. vertex and coVertex must be non-zero and non-parallel, or the cross product used for
        /// z is zero.
        /// </summary>
        private static List<XYZ> CreateEllipsePoints(XYZ center, XYZ vertex, XYZ coVertex)
        {
            double vertexRadius = vertex.Magnitude;
            double coVertexRadius = coVertex.Magnitude;

            XYZ xAxis = vertex;
            xAxis.Normalize();

            XYZ zAxis = xAxis.CrossProduct(coVertex);
            zAxis.Normalize();

            XYZ yAxis = zAxis.CrossProduct(xAxis);
            yAxis.Normalize();

            OrientationMatrix matrix = new OrientationMatrix(xAxis, yAxis, zAxis);

            List<XYZ> ellipsePoints = new List<XYZ>();
            for (int i = 0; i < _roundedSideResolution; i++)
            {
                // Local point (vertexRadius cos theta, coVertexRadius sin theta, 0) is offset by
                // center; at i = 0 it lies vertexRadius from center along vertex.
                double theta = (2 * Math.PI * i) / _roundedSideResolution;

                double ellipseX = vertexRadius * Math.Cos(theta);
                double ellipseY = coVertexRadius * Math.Sin(theta);

                XYZ localPoint = new XYZ(ellipseX, ellipseY, 0);
                XYZ worldPoint = matrix.TransformLocalLocationToWorld(localPoint, center);

                ellipsePoints.Add(worldPoint);
            }

            // Repeats the first point so that the loop is closed; callers depend on the resulting
            // 20-point count.
            ellipsePoints.Add(ellipsePoints[0]);

            return ellipsePoints;
        }

        /// <summary>
        /// Traces a single polyline over latitude rings from the top pole (theta 0, z = c) to the
        /// bottom pole (theta pi), sampling 20 longitudes per ring, for at most 400 points. The
        /// semi-axes are half of each dimension.
        /// </summary>
        private static List<XYZ> CreateSpheroidPoints(XYZ dimensions)
        {
            List<XYZ> points = new List<XYZ>();

            double a = dimensions.X / 2;
            double b = dimensions.Y / 2;
            double c = dimensions.Z / 2;

            for (int j = 0; j <= _roundedSideResolution; j++)
            {
                double theta = j * Math.PI / _roundedSideResolution;
                for (int i = 0; i <= _roundedSideResolution; i++)
                {
                    double phi = i * 2 * Math.PI / _roundedSideResolution;
                    double x = a * Math.Sin(theta) * Math.Cos(phi);
                    double y = b * Math.Sin(theta) * Math.Sin(phi);
                    double z = c * Math.Cos(theta);
                    var point = new XYZ(x, y, z);

                    // A point within 0.0001 of the previously kept point is dropped. For example,
                    // all 20 samples of the top ring equal (0, 0, c), so only one of them is kept.
                    // The phi = 2π sample is compared with the previous sample, not with phi = 0,
                    // so it is still kept.
                    if (points.Count != 0)
                    {
                        var delta = (point - points[points.Count - 1]).Abs();
                        if (!(delta > 0.0001)) continue;
                    }

                    points.Add(new XYZ(x, y, z));
                }
            }

            return points;
        }

        /// <summary>
        /// Returns a closed 5-point loop. The XY rectangle is centered on the origin at Z = 0; the
        /// XZ and YZ rectangles are centered along their first axis and rise from 0 to width in Z.
        /// Plane names are matched case-insensitively, and any other name throws ArgumentException.
        /// </summary>
        private static List<XYZ> CreateRectanglePoints(double length, double width, string plane = "XY")
        {
            length = Math.Abs(length);
            width = Math.Abs(width);
            return plane.ToUpperInvariant() switch
            {
                "XY" => new List<XYZ>
                {
                    new XYZ(-length / 2, -width / 2, 0),
                    new XYZ(length / 2, -width / 2, 0),
                    new XYZ(length / 2, width / 2, 0),
                    new XYZ(-length / 2, width / 2, 0),
                    new XYZ(-length / 2, -width / 2, 0),
                },
                "XZ" => new List<XYZ>
                {
                  new XYZ(-length / 2, 0, 0),
                  new XYZ(length / 2, 0, 0),
                  new XYZ(length / 2, 0, width),
                  new XYZ(-length / 2, 0, width),
                  new XYZ(-length / 2, 0, 0)
                },
                "YZ" => new List<XYZ>
                {
                    new XYZ(0, -length / 2, 0),
                    new XYZ(0, length / 2, 0),
                    new XYZ(0, length / 2, width),
                    new XYZ(0, -length / 2, width),
                    new XYZ(0, -length / 2, 0)
                },
                _ => throw new ArgumentException("Invalid plane specified. Use 'XY', 'XZ', or 'YZ'.", nameof(plane)),
            };
        }

        /// <summary>
        /// Extension method that applies the same transform to each entity in place.
        /// </summary>
        public static void ApplyTransform(this BaseDrawingEntity[] entities, Transform transform)
        {
            foreach (var entity in entities)
            {
                entity.ApplyTransform(transform);
            }
        }

        /// <summary>
        /// VisualLuminaire gets the standard color and PlaceholderLuminaire gets the placeholder
        /// color. RevitLuminaire gets the Revit color only when iesValid is true, otherwise the
        /// Revit placeholder color. Any other luminaire type returns null, meaning no color.
        /// </summary>
        public static Color? GetLuminaireColor(BaseLuminaire luminaire, bool iesValid)
        {
            if (luminaire is VisualLuminaire)
            {
                return LuminaireColor;
            }
            else if (luminaire is RevitLuminaire)
            {
                if (iesValid) { return RevitLuminaireColor; }
                else { return RevitPlaceholderLuminaireColor; }
            }
            else if (luminaire is PlaceholderLuminaire)
            {
                return PlaceholderLuminaireColor;
            }
            else { return null; }
        }


    }
}
