/*
 * Turns a mesh into optional edge wires followed by one surface. Without fill display, the surface
 * is a face built from the mesh's own vertices, normals and indices. With fill display, it is a
 * flat fill from a fresh tessellation of the mesh's edge outline. Face and fill attributes are
 * shared through the context caches keyed by ARGB colour, but only at z-index 0. Meshes in the
 * light-source colour get a dedicated edge style.
 */
using System;
using System.Collections.Generic;
using Display;
using Math = Display.Math;
using DomainData.DrawingEntity;
using Display.AttributeSystem;
using LineStyle = Display.AttributeSystem.LineStyle;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a <see cref="Mesh"/> drawing entity to a display <see cref="Face"/> and its edge wires.
/// </summary>
internal sealed class MeshConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(Mesh);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        var mesh = (Mesh)entity;
        var aggregateItem = new List<Display.Entities.Entity>();

        // Edge segments are added first.
        if (mesh.EdgeSegments.Count > 0)
        {
            var polyEdgeStyle = context.PolygonEdgeStyle;
            // Light-source meshes replace the context's polygon edge style with their own fixed
            // style.
            if (mesh.Color == DomainLogic.Services.SymbolFactory.RevitLightSourceColor)
                polyEdgeStyle = CreateLightSourceEdgeStyle();

            foreach (var edge in mesh.EdgeSegments)
            {
                // Edges with fewer than two vertices are skipped.
                if (edge.Vertices.Length >= 2)
                {
                    var verts = Converters.XYZToDisplay(edge.Vertices);
                    var wire = new Display.Entities.Edge(id, verts, polyEdgeStyle);
                    aggregateItem.Add(wire);
                }
            }
        }

        var vertices = Converters.XYZToDisplay(mesh.Vertices);
        var normals = Converters.XYZToDisplay(mesh.Normals);
        var vertexDatum = new Math.VertexData(vertices);
        vertexDatum.Add_Normals(normals);
        vertexDatum.Add_Indices(mesh.Indices);

        // Only z-index 0 uses the caches. For example, product block members dispatched at z-index
        // 2 always get a fresh attribute carrying that z-index, because a cached one would hold
        // z-index 0.
        const int textureColor = 0;
        var id32 = mesh.Color.ToArgb();
        if (!mesh.IsDisplayFill)
        {
            FaceAt? faceAt;
            // On a cache hit, meshes of the same colour share one FaceAt instance.
            if (zIndex == textureColor && context.FaceAts.TryGetValue(id32, out faceAt))
            {
                // reuse cached FaceAt
            }
            else
            {
                faceAt = new FaceAt(Converters.ColorToDisplay(mesh.Color), zIndex);
                // TryAdd keeps any attribute already stored for this colour.
                if (zIndex == textureColor) context.FaceAts.TryAdd(id32, faceAt);
            }

            var face = new Face(id, vertexDatum, faceAt);
            aggregateItem.Add(face);
        }
        else
        {
            var polyPts = mesh.GetEdgeVertices();
            // With fewer than three outline points nothing can be tessellated, so only the edge
            // wires are returned.
            if (polyPts.Length < 3)
                return aggregateItem;

            var tessellator = new LibTessDotNet.Tess();
            var tess = Tessellation.FromPolygon(
                new Polygon(polyPts, mesh.DrawingId),
                tessellator);
            // The fill replaces the mesh's own vertex data with the tessellated outline.
            vertexDatum = new Math.VertexData(tess.Vertices);
            vertexDatum.Add_Normals(tess.Normals);
            vertexDatum.Add_Indices(tess.Indices);
            FillAt? fillAt;
            if (zIndex == textureColor && context.FillAts.TryGetValue(id32, out fillAt))
            {
                // reuse cached FillAt
            }
            else
            {
                fillAt = new FillAt(Converters.ColorToDisplay(mesh.Color), false, false, false, zIndex);
                if (zIndex == textureColor) context.FillAts.TryAdd(id32, fillAt);
            }

            var face = new Display.Entities.Fill(id, vertexDatum, fillAt);
            aggregateItem.Add(face);
        }

        return aggregateItem;
    }

    private static WireAt CreateLightSourceEdgeStyle()
    {
        // Builds the edge colour from fixed RGB components; only R, G and B are passed on, so the
        // alpha is dropped.
        var c = System.Drawing.Color.FromArgb(210, 200, 174);
        return new WireAt(new Math.ColorRGBA(c.R, c.G, c.B), LineStyle.solid, 1, 2);
    }
}
