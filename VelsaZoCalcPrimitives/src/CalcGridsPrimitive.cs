/*
 * Reads every calc grid from an ICalcGridsReader in one pass and stores each per-grid attribute in
 * its own list, with all lists kept in step so that index k in any per-grid list describes the
 * same grid. The boundary vertices and point locations of all grids are joined into two flat
 * lists. BoundaryVertexCount and NumberOfPoints give the length of each grid's slice, and the two
 * running totals give the full flat lengths. The array getters hand out fresh copies, while ID and
 * the three illuminance lists are returned live. Illuminance results are attached later through
 * the setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public class CalcGridsPrimitive
    {
        private List<int> _ID = new List<int>();
        private List<int> _BoundaryType = new List<int>();
        private List<int> _BoundaryVertexCount = new List<int>();
        /// <summary>
        /// Flat list: grid k's vertices start after the sum of BoundaryVertexCount for all earlier
        /// grids; e.g. counts 4 then 3 put grid 1 in slots 4 to 6.
        /// </summary>
        private List<Vector3> _BoundaryPolygonVertices = new List<Vector3>();
        private List<string> _CalcType = new List<string>();
        private List<Vector3> _CalcPointNormal = new List<Vector3>();
        private List<Vector3> _SupplementalCalcVector = new List<Vector3>();
        private List<float> _ReflectanceOrDeclination = new List<float>();
        private List<int> _NumberOfPoints = new List<int>();   
        /// <summary>
        /// Flat like the boundary vertices, sliced by NumberOfPoints; its length equals
        /// TotalNumberOfCalcPoints.
        /// </summary>
        private List<Vector3> _PointLocation = new List<Vector3>();

        private int _TotalNumberOfCalcPoints = 0;
        private int _TotalNumberOfBoundaryVerts = 0;

        public CalcGridsPrimitive(ICalcGridsReader reader)
        {
            reader.InitializeReader();
            // Taken from the reader's declared count, separately from how many entities the loop
            // below actually loads.
            NumberOfCalcGrids = reader.NumberOfCalcGrids;
            
            // Each true return moves the reader to the next grid, and its properties describe that
            // grid until the next call, so every read for one grid must stay inside one iteration.
            while (reader.LoadNextEntity())
            {
                _ID.Add(reader.ID);
                _BoundaryType.Add(reader.BoundaryType);
                _BoundaryVertexCount.Add(reader.BoundaryVertexCount);
                _TotalNumberOfBoundaryVerts += reader.BoundaryVertexCount;
                // Copies exactly BoundaryVertexCount items, so the reader's list must hold at
                // least that many or indexing throws; any extra items are ignored.
                for(int i = 0; i < reader.BoundaryVertexCount; i++)
                {
                    _BoundaryPolygonVertices.Add(reader.BoundaryPolygonVertices[i]);
                }
                _CalcType.Add(reader.CalcType);
                _CalcPointNormal.Add(reader.CalcPointNormal);
                _SupplementalCalcVector.Add(reader.SupplementalCalcVector);
                _ReflectanceOrDeclination.Add(reader.ReflectanceOrDeclination);
                _NumberOfPoints.Add(reader.NumberOfPoints);
                _TotalNumberOfCalcPoints += reader.NumberOfPoints;
                // Same rule as the boundary copy: PointLocation must hold at least NumberOfPoints
                // items.
                for(int i = 0; i < reader.NumberOfPoints; i++)
                {
                    _PointLocation.Add(reader.PointLocation[i]);
                }
            }
        }

        public int NumberOfCalcGrids { get; }

        public int TotalNumberOfCalcPoints { get { return _TotalNumberOfCalcPoints; } }
        public int TotalNumberOfBoundaryVerts { get { return _TotalNumberOfBoundaryVerts; } }

        /// <summary>
        /// Returns the live list, so callers can change the stored IDs; the array getters below
        /// return copies instead.
        /// </summary>
        public List<Int32> ID { get { return _ID; } }

        /// <summary>
        /// Each access builds a new array, so calling these inside a loop copies the whole list
        /// every time; read once and keep the result.
        /// </summary>
        public int[] BoundaryType { get { return _BoundaryType.ToArray(); } }
        public int[] BoundaryVertexCount { get { return _BoundaryVertexCount.ToArray(); } }
        public System.Numerics.Vector3[] BoundaryPolygonVertices { get { return _BoundaryPolygonVertices.ToArray(); } }

        public string[] CalcType { get { return _CalcType.ToArray(); } }
        public System.Numerics.Vector3[] CalcPointNormal { get { return _CalcPointNormal.ToArray(); } }
        /// <summary>
        /// Reads one grid's normal without copying the whole list; the index must be in range or
        /// the list throws.
        /// </summary>
        public System.Numerics.Vector3 GetIndexedCalcPointNormal(int index) { return _CalcPointNormal[index]; }

        public System.Numerics.Vector3[] SupplementalCalcVector { get { return _SupplementalCalcVector.ToArray(); } }
        public System.Numerics.Vector3 GetIndexedSupplementalCalcVector(int index) { return _SupplementalCalcVector[index]; }
        public float[] ReflectanceOrDeclination { get { return _ReflectanceOrDeclination.ToArray(); } }
        public int[] NumberOfPoints { get { return _NumberOfPoints.ToArray(); } }

        public System.Numerics.Vector3[] PointLocation { get { return _PointLocation.ToArray(); } }



        private List<float> _TotalIlluminance = new List<float>();
        public List<float> TotalIlluminance { get { return _TotalIlluminance; } }
        public void SetTotalIlluminance(float[] illuminanceValues)
        {
            // Replaces the stored list with a copy of the array, so a reference obtained earlier
            // from TotalIlluminance keeps the old values; the length is stored as given and is not
            // checked against TotalNumberOfCalcPoints.
            _TotalIlluminance = new List<float>(illuminanceValues);
        }
        private List<float> _DirectIlluminance = new List<float>();
        public List<float> DirectIlluminance { get { return _DirectIlluminance; } }
        public void SetDirectIlluminance(float[] illuminanceValues)
        {
            _DirectIlluminance = new List<float>(illuminanceValues);
        }
        private List<float> _InterreflectedIlluminance = new List<float>();
        public List<float> InterreflectedIlluminance { get { return _InterreflectedIlluminance; } }
        public void SetInterreflectedIlluminance(float[] illuminanceValues)
        {
            _InterreflectedIlluminance = new List<float>(illuminanceValues);
        }

    }
}
