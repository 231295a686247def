/*
 * Declares a reader for luminaire definitions: counts, luminous polygons as an int list of vertex
 * counts beside a Vector3 list of vertices, one cutting polygon, and a file name. Its
 * LoadNextEntity fills a RadiometricPrimitive passed in by the caller.
 */
using System.Collections.Generic;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public interface ILuminaireDefinitionsReader
    {

        public int NumberOfLuminaireDefinitions { get; }
        
     
        public int NumberOfLuminousPolygons { get; }
        public List<int> LuminousPolygonVertexCount { get; }
        public List<Vector3> LuminousPolygonVertices { get; }

        /// <summary>
        /// The cutting polygon has one int count, where luminous polygons have a list of counts.
        /// </summary>
        public int CuttingPolygonVertexCount { get; }
        public List<Vector3> CuttingPolygonVertices { get; }

        public string IESFileName { get; }

        public void InitializeReader();
        public bool LoadNextEntity(RadiometricPrimitive radiometricTargetToLoad);


    }
}
