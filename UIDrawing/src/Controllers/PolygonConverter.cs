/*
 * Turns a domain polygon into an outline and a surface. The vertices become an Edge drawn in the
 * context's shared edge style. A LibTessDotNet tessellation supplies vertices, normals and indices
 * for the surface, which is a Fill when the polygon is filled and a Face otherwise. The surface
 * attribute objects are cached in the context by ARGB colour, so every zIndex 0 polygon of one
 * colour shares a single instance.
 */
using Display.AttributeSystem;
using Display.Entities;
using Display.Math;

namespace UIDrawing.Controllers;

internal sealed class PolygonConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.Polygon);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var polygon = (DomainData.DrawingEntity.Polygon)entity;
        // A capacity of 2 matches the output: one edge, then one fill or face.
        var display = new List<Entity>(2);

        // Create edge entity
        var edge = new Edge(id, Converters.XYZToDisplayRepeatStart(polygon.Vertices), context.PolygonEdgeStyle);
        display.Add(edge);

        // Tessellate polygon to get vertices, normals, and indices
        var tess = new LibTessDotNet.Tess();
        // A fresh Tess instance is created for each call and handed to the tessellation helper.
        var tessellation = Tessellation.FromPolygon(polygon, tess);
        var vertexData = new VertexData(tessellation.Vertices);
        vertexData.Add_Normals(tessellation.Normals);
        vertexData.Add_Indices(tessellation.Indices);

        // Get polygon color for caching
        int polygonColorInt = polygon.Color.ToArgb();

        if (polygon.IsFilled)
        {
            // The cache is used only at zIndex 0. A FillAt carries its zIndex, so any other layer
            // always gets a new, uncached attribute, and the cache holds only zIndex 0 entries.
            if (zIndex == 0 && context.FillAts.TryGetValue(polygonColorInt, out var fillAt))
            {
                // Reuse existing FillAt
                display.Add(new Fill(id, vertexData, fillAt));
            }
            else
            {
                // Create new FillAt
                var fillAtNew = new FillAt(Converters.ColorToDisplay(polygon.Color), false, false, false, zIndex);
                if (zIndex == 0)
                {
                    // TryAdd keeps an entry that is already present instead of throwing.
                    context.FillAts.TryAdd(polygonColorInt, fillAtNew);
                }
                display.Add(new Fill(id, vertexData, fillAtNew));
            }
        }
        else
        {
            // The same colour-keyed reuse as the filled branch, but it uses the separate FaceAts
            // cache, so fill and face attributes of one colour stay apart.
            if (zIndex == 0 && context.FaceAts.TryGetValue(polygonColorInt, out var faceAt))
            {
                // Reuse existing FaceAt
                display.Add(new Face(id, vertexData, faceAt));
            }
            else
            {
                // Create new FaceAt
                var faceAtNew = new FaceAt(Converters.ColorToDisplay(polygon.Color), zIndex);
                if (zIndex == 0)
                {
                    context.FaceAts.TryAdd(polygonColorInt, faceAtNew);
                }
                display.Add(new Face(id, vertexData, faceAtNew));
            }
        }

        return display;
    }
}
