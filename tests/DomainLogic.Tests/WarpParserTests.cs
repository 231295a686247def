/*
 * Converts a one-triangle mesh with one normal per facet under a transform that maps Z to minus Y
 * and moves 10 along X. It checks that the normal turns from (0, 0, 1) to (0, -1, 0) and that the
 * move leaves it unchanged.
 */
using DomainLogic.Parsers;
using Turbolift.WarpClasses;

namespace DomainLogic.Tests;

public class WarpParserTests
{
    [Fact]
    public void A_per_facet_normal_follows_an_instance_turned_and_moved()
    {
        var mesh = new WarpMesh
        {
            NormalDistributions = WarpMeshNormalDistributions.EachFacet,
            Vertices = [new(0, 0, 0), new(1, 0, 0), new(0, 1, 0)],
            Triangles = [new WarpTriangle { Indices = [0, 1, 2] }],
            Normals = [new(0, 0, 1)],
        };
        // A quarter turn about X, then a move of 10 along X.
        var transform = new WarpTransform { BasisX = new(1, 0, 0), BasisY = new(0, 0, 1), BasisZ = new(0, -1, 0), Origin = new(10, 0, 0), Determinant = 1 };

        // Single requires the conversion to yield exactly one mesh.
        var normal = WarpParser.ConvertFacetedMesh(mesh, transform).Single().Normals[0];

        Assert.Equal(0, normal.X, 6);
        Assert.Equal(-1, normal.Y, 6);
        Assert.Equal(0, normal.Z, 6);
    }
}
