/*
 * Loads luminaire definitions from an ILuminaireDefinitionsReader, keeping per-definition values
 * in parallel lists and joining the luminous polygon vertex counts and vertices of all definitions
 * into flat lists. On each loop pass the reader receives an empty RadiometricPrimitive on a fixed
 * 0.25-degree grid to fill. That object is kept, and a fresh one is made for the next definition.
 * GetRadiometricPrimitive returns a stored object by index or, past the end, a new blank one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public class LuminaireDefinitionsPrimitive
    {
        private List<int> _NumberOfLuminousPolygons = new List<int>();
        private List<int> _LuminousPolygonVertexCount = new List<int>();
        private List<Vector3> _LuminousPolygonVertices = new List<Vector3>();
        private List<int> _CuttingPolygonVertexCount = new List<int>();
        private List<Vector3> _CuttingPolygonVertices = new List<Vector3>();
        private List<string> _IESFileName = new List<string>();

        private List<RadiometricPrimitive> _RadiometricPrimitive = new List<RadiometricPrimitive>();

        public LuminaireDefinitionsPrimitive(ILuminaireDefinitionsReader reader)
        {
            reader.InitializeReader();
            _NumberOfLuminaireDefinitions = reader.NumberOfLuminaireDefinitions;
            // Must exist before the first LoadNextEntity, which fills it; 0.25-degree steps give
            // 360/0.25+1 = 1441 horizontal by 180/0.25+1 = 721 vertical angles, so 1,038,961
            // intensity slots.
            RadiometricPrimitive radiometric = new RadiometricPrimitive(_IntensityHorizontalStepSize, _IntensityVerticalStepSize);
            while (reader.LoadNextEntity(radiometric))
            {
                _NumberOfLuminousPolygons.Add(reader.NumberOfLuminousPolygons);
                // Copies as many items as the reader's list holds, not NumberOfLuminousPolygons,
                // so the flat list grows by whatever the reader supplies.
                for (int i = 0; i < reader.LuminousPolygonVertexCount.Count; i++)
                {
                    _LuminousPolygonVertexCount.Add(reader.LuminousPolygonVertexCount[i]);
                }
                for (int i = 0; i < reader.LuminousPolygonVertices.Count; i++)
                {
                    _LuminousPolygonVertices.Add(reader.LuminousPolygonVertices[i]);
                }
                _CuttingPolygonVertexCount.Add(reader.CuttingPolygonVertexCount);
                for (int i = 0; i < reader.CuttingPolygonVertices.Count; i++)
                {
                    _CuttingPolygonVertices.Add(reader.CuttingPolygonVertices[i]);
                }
                _IESFileName.Add(reader.IESFileName);
                // The filled object is stored and then replaced, so each definition owns its own
                // intensities; the object passed to the final, false-returning call is dropped.
                _RadiometricPrimitive.Add(radiometric);
                radiometric = new RadiometricPrimitive(_IntensityHorizontalStepSize, _IntensityVerticalStepSize);
            }
        }
        private int _NumberOfLuminaireDefinitions;
        public int NumberOfLuminaireDefinitions { get{ return _NumberOfLuminaireDefinitions; } }
        public int[] NumberOfLuminousPolygons { get { return _NumberOfLuminousPolygons.ToArray(); } }
        public int[] LuminousPolygonVertexCount { get { return _LuminousPolygonVertexCount.ToArray(); } }
        public System.Numerics.Vector3[] LuminousPolygonVertices { get { return _LuminousPolygonVertices.ToArray(); } }
        public string[] IESFileName { get { return _IESFileName.ToArray(); } }

        /// <summary>
        /// Static, so every instance and every fallback object share the same 0.25-degree grid.
        /// </summary>
        private static readonly double _IntensityHorizontalStepSize = 0.25;
        private static readonly double _IntensityVerticalStepSize = 0.25;

        public RadiometricPrimitive GetRadiometricPrimitive(int index)
        {
            // Only indices at or past the count get the fallback; a negative index reaches the
            // list indexer, which throws, and an in-range index returns the stored object by
            // reference.
            if (index < _RadiometricPrimitive.Count)
            {
                return _RadiometricPrimitive[index];
            }
            // A new zero-intensity object on each call, not stored, so changes to it are not kept.
            return new RadiometricPrimitive(_IntensityHorizontalStepSize, _IntensityVerticalStepSize);  
        }

    }
}
