using System.Collections.Generic;
using System.Linq;

namespace Display.Math
{
    /// <summary>
    /// Vertices with optional per-vertex normals, colours and 2D texture coordinates, and an
    /// optional index list (triangles or quads into Vertices; none means the vertices in order).
    /// </summary>
    public class VertexData
    {
        public Vector3[] Vertices { get; }
        public Vector3[] Normals { get; private set; } = new Vector3[0];
        public ColorRGBA[] Colors { get; private set; } = new ColorRGBA[0];
        public Vector2[] TextureCoords_2D { get; private set; } = new Vector2[0];
        public int[] Indices { get; private set; } = new int[0];

        public VertexData(IEnumerable<Vector3> vertices)
        {
            Vertices = vertices.ToArray();
        }

        public void Add_Normals(IEnumerable<Vector3> normals) => Normals = normals.ToArray();
        public void Add_Colors(IEnumerable<ColorRGBA> colors) => Colors = colors.ToArray();
        public void Add_TextureCoords_2D(IEnumerable<Vector2> textureCoords) => TextureCoords_2D = textureCoords.ToArray();
        public void Add_Indices(IEnumerable<int> indices) => Indices = indices.ToArray();
    }
}
