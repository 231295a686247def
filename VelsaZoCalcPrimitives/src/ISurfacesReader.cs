using System.Collections.Generic;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    /// <summary>
    /// Reads room surfaces one at a time; the properties describe the surface most recently loaded.
    /// </summary>
    public interface ISurfacesReader
    {
        // header section
        public int NumberOfSurfaces { get; }


        // surface data section
        public int ID { get; }

        // each surface has a list of vertices (usally 3 or 4 for rectangle but can have more for complicated surfaces)
        public List<Vector3> Vertices { get; }

        // reflectance section
        public float ReflectanceFront { get; }
        public float ReflectanceBack { get; }
        public float TransmittanceDiffuse { get; }
        public float TransmittanceIP { get; }

        // glazing section
        public int GlazingMultiple { get; }
        public float GlazingThickness { get; }

        // surface group
        public int GroupIndex { get; }


        public void InitializeReader();
        /// <summary>
        /// Returns false when no surface remains; call InitializeReader first.
        /// </summary>
        public bool LoadNextEntity();

    }
}
