/*
 * Holds one mesh's working geometry as settable lists of vertices, normals, indices, faces and
 * edge segments, each starting empty, plus an identifier.
 */
using System;
using System.Collections.Generic;
using DomainData.DrawingEntity;

namespace DomainLogic.Parsers
{
    public class TempMesh
    {
        public Guid Id { get; set; }
        public List<XYZ> Vertices { get; set; } = new();
        public List<XYZ> Normals { get; set; } = new();
        public List<int> Indices { get; set; } = new();
        public List<uint[]> Faces { get; set; } = new();
        public List<Edge> EdgeSegments { get; set; } = new();
    }
}
