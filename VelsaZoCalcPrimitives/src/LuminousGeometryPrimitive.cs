/*
 * Builds the six four-cornered faces of an axis-aligned box centred on the origin, whose full
 * extents are the given length, width and height, and flattens them into float arrays.
 * LuminousFacesVerticesMarshalled writes 24 corners as consecutive X, Y, Z triples, and
 * AssignFaceVertices halves each coordinate. LuminousFacesVertexCountMarshalled gives the matching
 * count of 4 per face, stored as floats.
 */
namespace VelsaZo.CalcPrimitives
{
    public class LuminousGeometryPrimitive
    {
        private const int _NumberLuminousFaces = 6;
        private const int _NumberVerticesPerFace = 4;

        private float _length;
        private float _width;
        private float _height;
        

        public LuminousGeometryPrimitive(float Length, float Width, float Height)
        {
            _length = Length;
            _width = Width;
            _height = Height;
        }

        public float[] LuminousFacesVerticesMarshalled()
        {
            // 6 faces x 4 corners x 3 coordinates = 72 floats, filled in order so currentIndex
            // ends at 72.
            float[] LuminousFacesVerts = new float[_NumberLuminousFaces * _NumberVerticesPerFace * 3]; // Each face has 4x3 (4xX, 4xY, 4xZ)
            int currentIndex = 0;
            // Each run of four calls is one face: Z = -height/2, then Y = -width/2, X = +length/2,
            // Y = +width/2, X = -length/2, and last Z = +height/2; e.g. length 2 puts the X faces
            // at -1 and +1.
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, -_height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, -_width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, _length, _width, _height);
            AssignFaceVertices(ref LuminousFacesVerts, ref currentIndex, -_length, _width, _height);
            return LuminousFacesVerts;
        }

        public float[] LuminousFacesVertexCountMarshalled()
        {
            // One entry per face, in the same order as the vertex triples, so entry k tells how
            // many triples belong to face k.
            float[] FacesVertCount = new float[_NumberLuminousFaces];
            for (int i = 0; i < FacesVertCount.Length; i++)
            {
                FacesVertCount[i] = (float)_NumberVerticesPerFace;
            }
            return FacesVertCount;
        }


        /// <summary>
        /// Always 6, matching the number of entries in LuminousFacesVertexCountMarshalled.
        /// </summary>
        public int NumberLuminousFaces() 
        {
            return _NumberLuminousFaces;
        }

        /// <summary>
        /// Writes one corner as three floats at currentIndex and advances it by 3; halving turns
        /// full extents into offsets from the centre, e.g. X = -4 is written as -2.
        /// </summary>
        private void AssignFaceVertices(ref float[] VertArray, ref int currentIndex, float X, float Y, float Z)
        {
            VertArray[currentIndex++] = X / 2f;
            VertArray[currentIndex++] = Y / 2f;
            VertArray[currentIndex++] = Z / 2f;

        }
    }
   
}
