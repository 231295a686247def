/*
 * Loads surfaces from an ISurfacesReader into parallel per-surface lists. All vertices go into one
 * flat list, and two optical values per surface are interleaved: front then back reflectance,
 * diffuse then IP transmittance. While loading, it also builds UserSurfaceObjectMap, which groups
 * consecutive surfaces by the reader's GroupIndex. Slot 0 holds the last group number, and slots
 * 2g and 2g+1 hold the first and last 1-based surface positions of group g.
 */
using System.Collections.Generic;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public class SurfacesPrimitive
    {
        private List<int> _NumberVerticesPerSurface = new List<int>();
        private List<int> _ID = new List<int>();
        private List<Vector3> _SurfaceVertices = new List<Vector3>();
        /// <summary>
        /// Two entries per surface, so surface k's front value is at 2k and its back value at 2k+1;
        /// the transmittance list uses the same layout.
        /// </summary>
        private List<float> _ReflectanceFrontBack = new List<float>();
        private List<float> _TransmittanceDiffuseIP = new List<float>();
        private List<int> _GlazingMultiple = new List<int>();
        private List<float> _GlazingThickness = new List<float>();
        private List<int> _UserSurfaceObjectMap = new List<int>();

        public SurfacesPrimitive(ISurfacesReader reader)
        {
            reader.InitializeReader();
            _NumberOfSurfaces = reader.NumberOfSurfaces;
            // Sized from the header count, so it has room for at most NumberOfSurfaces groups;
            // unused slots stay zero.
            int[] surfaceMap = new int[2 * (this.NumberOfSurfaces + 1)];
            int surfaceCount = 0;
            int newIndex = 0;
            while (reader.LoadNextEntity() == true)
            {
                _ID.Add(reader.ID);
                System.Collections.Generic.List<Vector3> vertices = reader.Vertices;
                _NumberVerticesPerSurface.Add(vertices.Count);
                // A get-only auto-property, which C# allows only the constructor to assign; it
                // ends as the flat vertex list's length.
                _TotalNumberOfVertices += vertices.Count;
                for (int i = 0; i < vertices.Count; i++)
                {
                    _SurfaceVertices.Add(vertices[i]);
                }
                _ReflectanceFrontBack.Add(reader.ReflectanceFront);
                _ReflectanceFrontBack.Add(reader.ReflectanceBack);
                _TransmittanceDiffuseIP.Add(reader.TransmittanceDiffuse);
                _TransmittanceDiffuseIP.Add(reader.TransmittanceIP);
                _GlazingMultiple.Add(reader.GlazingMultiple);
                _GlazingThickness.Add(reader.GlazingThickness);
                // Incremented before use, so map positions are 1-based.
                surfaceCount++;
                // Check if this surface starts a new group of surfaces
                if (reader.GroupIndex != newIndex)
                {
                    newIndex++;
                    surfaceMap[newIndex * 2] = surfaceCount;
                }
                // Rewritten for every surface, so it ends as the last position in the current
                // group.
                surfaceMap[newIndex * 2 + 1] = surfaceCount;
            }
            // Written last, so it overwrites slot 0, including a start position a group 0 would
            // have set there.
            surfaceMap[0] = newIndex;
            _UserSurfaceObjectMap = new System.Collections.Generic.List<int>(surfaceMap);
        }

        private int _NumberOfSurfaces;
        public int NumberOfSurfaces { get { return _NumberOfSurfaces; } }
        private int _TotalNumberOfVertices { get; }
        public int TotalNumberOfVertices { get { return _TotalNumberOfVertices; } }
        public int[] NumberVerticesPerSurface { get { return _NumberVerticesPerSurface.ToArray(); } }
        public List<int> ID { get { return _ID; } }
        public Vector3[] SurfaceVertices { get { return _SurfaceVertices.ToArray(); } }
        public float[] ReflectanceFrontBack { get { return _ReflectanceFrontBack.ToArray(); } }
        public float[] TransmittanceDiffuseIP { get { return _TransmittanceDiffuseIP.ToArray(); } }
        public int[] GlazingMultiple { get { return _GlazingMultiple.ToArray(); } }
        public float[] GlazingThickness { get { return _GlazingThickness.ToArray(); } }
        /// <summary>
        /// Returns a copy whose length is always 2 * (NumberOfSurfaces + 1), however many groups
        /// were found.
        /// </summary>
        public int[] UserSurfaceObjectMap { get { return _UserSurfaceObjectMap.ToArray(); } }
    }
}
