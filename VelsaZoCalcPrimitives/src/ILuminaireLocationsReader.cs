/*
 * Declares a reader for luminaire placements: a blocking flag, a count, a definition index, a
 * Matrix4x4 transform and an LLF value.
 */
using System.Numerics;

namespace VelsaZo.CalcPrimitives
{
    public interface ILuminaireLocationsReader
    {
        public int BlockingFlag { get; }
        public int NumberOfLuminaires { get; }

        // definition section
        public int DefinitionIndex { get; }

        // transformation section
        public Matrix4x4 TransformationMatrix { get; }

        // property section
        public float LLF { get; }


        public void InitializeReader();
        /// <summary>
        /// Takes no argument, so loaded values are read back through the properties above.
        /// </summary>
        public bool LoadNextEntity();
    }

    
}
