/*
 * Defines the contract that CalcGridsPrimitive consumes. InitializeReader is called once, then
 * LoadNextEntity until it returns false. After each true return the per-grid properties describe
 * the current grid, and the two lists must hold at least BoundaryVertexCount and NumberOfPoints
 * items.
 */
using System.Collections.Generic;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public interface ICalcGridsReader
    {
        int NumberOfCalcGrids { get; }
        int ID { get; }
        int BoundaryType { get; }
        int BoundaryVertexCount { get; }
        List<System.Numerics.Vector3> BoundaryPolygonVertices { get; }
        string CalcType { get; }
        System.Numerics.Vector3 CalcPointNormal { get; }
        System.Numerics.Vector3 SupplementalCalcVector { get; }
        float ReflectanceOrDeclination { get; }
        int NumberOfPoints { get; }
        List<System.Numerics.Vector3> PointLocation { get; }

        void InitializeReader();
        bool LoadNextEntity();
    }
}
