using Display.Entities;
using Display.Math;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a <see cref="RenderMesh"/> to a collection of <see cref="Entity"/> for display.<br/>
/// Renders the mesh quads with vertex colors derived from the illuminance data:
/// the context's brightness mapper determines the [0, 1] scale factor, which is then
/// mapped to RGB via the mesh's tone-map or shown as a grey scale in false-colour mode.
/// </summary>
internal sealed class RenderMeshConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(RenderMesh);

    public List<Entity> Convert(uint id, IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var mesh = (RenderMesh)entity;

        var result = new List<Entity>(1);

        // Without a brightness mapper nothing is drawn and an empty list is returned.
        if (context.BrightnessMapper is null) return result;

        // Get world-space vertices
        var worldVertices = mesh.GetWorldVertices();
        int vertexCount = worldVertices.Count;

        // Count quad indices
        int triCount = 0;
        foreach (var t in mesh.Strips)
        {
            // Each strip of N indices gives N/2 - 1 quads of 4 indices each; e.g. 6 indices give 2
            // quads, 8 slots. Max guards strips under 4 indices.
            triCount += System.Math.Max(0, t.Indices.Length / 2 - 1) * 4;
        }
        // Build index buffer
        var indexBuffer = new int[triCount];
        int idx = 0;
        bool falseColor = context.DisplaySettings.RenderStyle == DomainData.Display.RenderStyle.FalseColor;

        // Build lookup tables from illuminance data
        var colors = new Display.Math.ColorRGBA[vertexCount];

        for (int j = 0; j < vertexCount; j++)
        {
            // Map physical brightness to a pre-computation scale factor [0 – 1]
            float s = context.BrightnessMapper.ExitanceToScaleFactor(mesh.Illuminances[j] * mesh.Reflectance, true);

            if (falseColor)
            {
                // Grey scale: same value for R, G, B
                colors[j] = new Display.Math.ColorRGBA(s, s, s);
            }
            else
            {
                // 24-bit color via tone-map lookup
                var c = mesh.ToneMap.GetColorArray(s);
                colors[j] = Converters.ColorToDisplay(c);
            }
        }

        var positions = Converters.XYZToDisplay([.. worldVertices]).ToArray();

        // Quads from each quad strip: (p1,p2) is the left edge, (p3,p4) is the right edge. Walked p1,p2,p4,p3.
        for (int si = 0; si < mesh.Strips.Count; si++)
        {
            var strip = mesh.Strips[si];
            int verticesInStrip = strip.Indices.Length / 2;

            // A quad strip with N indices (N/2 pairs) forms (N/2 - 1) quads
            for (int j = 0; j < verticesInStrip - 1; j++)
            {
                int v = j * 2;
                var p1 = strip.Indices[v];
                var p2 = strip.Indices[v + 1];
                var p3 = strip.Indices[v + 2];
                var p4 = strip.Indices[v + 3];

                // Add the quad (p1, p2, p4, p3) unless it is degenerate
                if (p1 != p2 && p2 != p4 && p4 != p3 && p3 != p1)
                {
                    indexBuffer[idx++] = p1;
                    indexBuffer[idx++] = p2;
                    indexBuffer[idx++] = p4;
                    indexBuffer[idx++] = p3;
                }
            }
        }

        var vertexData = new VertexData(positions);
        vertexData.Add_Colors(colors);
        vertexData.Add_Indices(indexBuffer[..idx]);

        // The mesh colour attribute is disposed right after the QuadMesh is constructed.
        var color = new Display.AttributeSystem.ColorAt(new Display.Math.ColorRGBA(100, 149, 237), 1);
        result.Add(new QuadMesh(id, vertexData, color));
        color.Dispose();

        return result;
    }
}
