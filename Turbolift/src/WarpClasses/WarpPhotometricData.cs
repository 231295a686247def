using ProtoBuf;
using System;
using System.ComponentModel;
using System.IO;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// The class for storing photometric data.
    /// </summary>
    [ProtoContract]
    public class WarpPhotometricData
    {
        // DATA /////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The unique identifier for the photometric data, must be set manually if constructing outside of this domain.
        /// </summary>
        [ProtoMember(1)]
        public long ID { get; set; } = -1;

        /// <summary>
        /// A collection of non-intersecting faces, aka the face plates, that make up luminous surface area for the luminaire.
        /// </summary>
        [ProtoMember(2)]
        public WarpLuminaireFace[] Faces { get; set; } = Array.Empty<WarpLuminaireFace>();

        /// <summary>
        /// The full path to the file that was copied into the assets directory. Can be null.
        /// </summary>
        [ProtoMember(3)]
        public string IESFilepath { get; set; } = string.Empty;

        /// <summary>
        /// Theta angles in intensity [cd] table, first dimension in table, in degrees, assumes 0 - 180.
        /// </summary>
        [ProtoMember(4, IsPacked = true)]
        public float[] ThetaAngles { get; set; } = Array.Empty<float>();

        /// <summary>
        /// Psi angles in intensity [cd] table, second dimension in table, in degrees, assumes 0 - 360.
        /// </summary>
        [ProtoMember(5, IsPacked = true)]
        public float[] PsiAngles { get; set; } = Array.Empty<float>();

        /// <summary>
        /// Luminous intensity [cd] from IES file. ThetaAngles.Count * PsiAngles.Count size, is one-dimensional, ordered as in ASABE S. R. I. unfolded through theta.
        /// </summary>
        [ProtoMember(6, IsPacked = true)]
        public float[] LuminousIntensityData { get; set; } = Array.Empty<float>();

        /// <summary>
        /// The guid of the photometric data.
        /// </summary>
        [ProtoMember(7)]
        public Guid Guid { get; set; }

        /// <summary>
        /// The label of the photometric data, may be empty.
        /// </summary>
        [ProtoMember(9)]
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// The manufacturer of the luminaire, may be empty.
        /// </summary>
        [ProtoMember(10)]
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// The description of the luminaire, may be empty.
        /// </summary>
        [ProtoMember(11)]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The catalog of the luminaire, may be empty.
        /// </summary>
        [ProtoMember(12)]
        public string Catalog { get; set; } = string.Empty;

        /// <summary>
        /// The website url for the luminaire, may be empty.
        /// </summary>
        [ProtoMember(13)]
        public string WebsiteURL { get; set; } = string.Empty;

        /// <summary>
        /// The path to the specification sheet for the luminaire, may be empty.
        /// </summary>
        [ProtoMember(14)]
        public string SpecSheetPath { get; set; } = string.Empty;

        /// <summary>
        /// The full path of an image which is to be shown as the product image, may be empty.
        /// </summary>
        [ProtoMember(15)]
        public string ProductImage { get; set; } = string.Empty;

        /// <summary>
        /// The overall/maximum length 'X' of the luminaire, zero signifies missing/invalid.
        /// </summary>
        [ProtoMember(17)]
        public float PhotometricLength;

        /// <summary>
        /// The overall/maximum width/depth 'y' of the luminaire, zero signifies missing/invalid.
        /// </summary>
        [ProtoMember(18)]
        public float PhotometricWidth;

        /// <summary>
        /// The overall/maximum height 'Z' of the luminaire, zero signifies missing/invalid.
        /// </summary>
        [ProtoMember(19)]
        public float PhotometricHeight;

        /// <summary>
        /// The photometry type for the data described by the IES file.
        /// </summary>
        [ProtoMember(20)]
        public int PhotometricType = 0;

        /// <summary>
        /// Blob of binary data that can be used any way the user wants.
        /// </summary>
        [ProtoMember(21)]
        public byte[] ExtensibleDataBlob { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// A bool indicating whether or not the photometry should be shown in the BOM (Bill Of Materials).
        /// </summary>
        [ProtoMember(22)]
        public bool ShowInBOM { get; set; }

        // METHODS //////////////////////////////////////////////////////////////////////////////////////////////////////////////

        public static void WritePhotoDataToStream(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
        {
            // Geometry must precede the distribution; a reader of this stream consumes the face
            // count and quads first, then the type, angles and intensities.
            WriteLuminousGeometry(writer, warpPhotometricData);
            WriteDistribution(writer, warpPhotometricData);
        }

        private static void WriteLuminousGeometry(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
        {
            // The face count is written as a 32-bit int ahead of the faces so the reader knows how
            // many quads follow; an empty Faces array writes just a zero.
            writer.Write(warpPhotometricData.Faces.Length);

            foreach (var warpLuminaireFace in warpPhotometricData.Faces)
                WriteQuad(writer, warpLuminaireFace);
        }

        /// <summary>
        /// Each face is written as exactly four points with no per-face count, so the reader
        /// assumes quads; any other vertex count throws before anything of that face is written,
        /// though earlier faces and the count are already in the stream.
        /// </summary>
        private static void WriteQuad(BinaryWriter writer, WarpLuminaireFace warpLuminaireFace)
        {
            if (warpLuminaireFace.Verts.Length == 4)
            {
                WarpXYZ.WriteThreeD(writer, warpLuminaireFace.Verts[0], true);
                WarpXYZ.WriteThreeD(writer, warpLuminaireFace.Verts[1], true);
                WarpXYZ.WriteThreeD(writer, warpLuminaireFace.Verts[2], true);
                WarpXYZ.WriteThreeD(writer, warpLuminaireFace.Verts[3], true);
            }
            else
                throw new ArgumentOutOfRangeException($"Luminaire face must have exactly four vertices, it has {warpLuminaireFace.Verts.Length}");
        }

        /// <summary>
        /// Layout: photometry type, theta count, theta values, psi count, psi values, then
        /// theta-count times psi-count intensities as floats.
        /// </summary>
        private static void WriteDistribution(BinaryWriter writer, WarpPhotometricData warpPhotometricData)
        {
            WritePhotometryType(writer, warpPhotometricData.PhotometricType);

            writer.Write(warpPhotometricData.ThetaAngles.Length);

            foreach (var item in warpPhotometricData.ThetaAngles)
                writer.Write(item);

            writer.Write(warpPhotometricData.PsiAngles.Length);

            foreach (var item in warpPhotometricData.PsiAngles)
                writer.Write(item);

            // The size check runs after both angle arrays are written, so a mismatch throws with a
            // partial distribution already in the writer. Example: 19 theta and 37 psi angles need
            // exactly 703 intensities.
            if (warpPhotometricData.ThetaAngles.Length * warpPhotometricData.PsiAngles.Length != warpPhotometricData.LuminousIntensityData.Length)
                throw new ArgumentOutOfRangeException("warpPhotometricData.LuminousIntensityData", "Luminous intensity size does not match number of theta and psi angles.");

            // The intensities are written in stored order; the nested loops only bound the count,
            // so theta is the outer dimension and psi varies fastest.
            var k = 0;

            for (int i = 0; i < warpPhotometricData.ThetaAngles.Length; i++)
                for (int j = 0; j < warpPhotometricData.PsiAngles.Length; j++)
                    writer.Write(warpPhotometricData.LuminousIntensityData[k++]);            
        }

        /// <summary>
        /// Only types 1 to 3 are accepted; the field's default of 0 throws here, so PhotometricType
        /// must be set before writing.
        /// </summary>
        private static void WritePhotometryType(BinaryWriter writer, int warpPhotometryType)
        {
            if (warpPhotometryType < 1 || warpPhotometryType > 3)
                throw new ArgumentOutOfRangeException(nameof(warpPhotometryType), warpPhotometryType, null);

            writer.Write(warpPhotometryType);
        }
    }
}
