/*
 * Reads luminaire placements from an ILuminaireLocationsReader. BlockingFlag and
 * NumberOfLuminaires come once from the reader's header. Each LoadNextEntity pass then appends a
 * definition index, a 4x4 transform and an LLF value to three parallel lists, so index k in all
 * three describes luminaire k. The array getters return copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public class LuminaireLocationsPrimitive
    {
        private int _BlockingFlag = 0;
        private int _NumberOfLuminaires = 0;

        private List<int> _DefinitionIndex = new List<int>();
        private List<Matrix4x4> _TransformationMatrix = new List<Matrix4x4>();
        private List<float> _LLF = new List<float>();

        public LuminaireLocationsPrimitive(ILuminaireLocationsReader reader)
        {
            reader.InitializeReader();
            _BlockingFlag = reader.BlockingFlag;
            // A header value, kept separately from how many entities the loop loads.
            _NumberOfLuminaires = reader.NumberOfLuminaires;
            while (reader.LoadNextEntity())
            {
                _DefinitionIndex.Add(reader.DefinitionIndex);
                // Matrix4x4 is a struct, so the stored transform is a copy of the reader's value.
                _TransformationMatrix.Add(reader.TransformationMatrix);
                _LLF.Add(reader.LLF);
            }
        }

        public int BlockingFlag { get { return _BlockingFlag; } }
        public int NumberOfLuminaires { get { return _NumberOfLuminaires; } }
        public int[] DefinitionIndex { get { return _DefinitionIndex.ToArray(); } }
        public System.Numerics.Matrix4x4[] TransformationMatrix { get { return _TransformationMatrix.ToArray(); } }
        public float[] LLF { get { return _LLF.ToArray(); } }


    }
}
