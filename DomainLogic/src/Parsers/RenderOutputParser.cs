/*
 * Reads a binary render output file into RenderMesh entities for one drawing, all tracked in a
 * single EntityChange. The file starts with a quad count; each quad record holds three integer
 * codes, a length-prefixed block that is skipped, a transform as twelve floats, vertices with one
 * illuminance each, and strips of indices. ReadCount checks every length prefix against the bytes
 * left in the stream before anything is sized from it. Quads without vertices or with an empty
 * strip are read in full and then dropped, and each kept mesh gets a fixed reflectance and gray
 * tone map.
 */
using System;
using DomainData.DrawingEntity;
using DomainData.Project;
using System.Collections.Generic;
using System.IO;
using DomainData.ColorMath;
using System.Drawing;
using System.Numerics;
using DomainData.Calc;

namespace DomainLogic.Parsers
{
    static class RenderOutputParser
    {
        internal static EntityChange ParseFile(string filename, Guid drawingId, IProgress<ProgressData> progress)
        {
            var invalidQuads = 0;

            int reportInterval = 5000;


            EntityChange changes = new EntityChange 
            { 
                Label = "Parse render file",
                ApplyChangeWatchers = false
            };

            using (var fs = File.OpenRead(filename))
            using (var br = new BinaryReader(fs))
            {
                int numberOfQuads = 0;

                try
                {
                    // An empty or too short file makes this read throw, and the parse returns an
                    // empty change; read errors later in the file are not caught here and reach
                    // the caller.
                    numberOfQuads = br.ReadInt32();
                }
                catch { return changes; }
                for (int i = 0; i < numberOfQuads; i++)
                {
                    // These three values are not used, but reading them keeps the stream aligned
                    // with the next field.
                    var materialCode = br.ReadInt32();
                    var zoneCode = br.ReadInt32();
                    var quadKind = br.ReadInt32();

                    ReadFromStream(br);


                    // The first nine floats are the three axis vectors and the last three are the
                    // origin.
                    float i1 = br.ReadSingle();
                    float j1 = br.ReadSingle();
                    float k1 = br.ReadSingle();

                    float i2 = br.ReadSingle();
                    float j2 = br.ReadSingle();
                    float k2 = br.ReadSingle();

                    float i3 = br.ReadSingle();
                    float j3 = br.ReadSingle();
                    float k3 = br.ReadSingle();

                    float x = br.ReadSingle();
                    float y = br.ReadSingle();
                    float z = br.ReadSingle();

                    var xVec = new XYZ(i1, j1, k1);
                    var yVec = new XYZ(i2, j2, k2);
                    var zVec = new XYZ(i3, j3, k3);

                    var orient = new XYZ(x, y, z);

                    var orientationMatrix = new OrientationMatrix(xVec, yVec, zVec);
                    var transform = new Transform(orient, orientationMatrix);

                    // Each vertex takes three floats, two coordinates and an illuminance, so the
                    // count is checked at 12 bytes per item; a count of 10 needs at least 120
                    // bytes left.
                    var vCount = ReadCount(br, 3 * sizeof(float));
                    List<Vector2> vertices = new List<Vector2>(vCount);
                    List<float> illuminances = new List<float>(vCount);

                    Vector2 minBounds = new Vector2(float.MaxValue, float.MaxValue);
                    Vector2 maxBounds = new Vector2(float.MinValue, float.MinValue);

                    for (int v = 0; v < vCount; v++)
                    {
                        var v1 = br.ReadSingle();
                        var v2 = br.ReadSingle();
                        vertices.Add(new Vector2(v1, v2));

                        if (v1 < minBounds.X) minBounds.X = v1;
                        if (v2 < minBounds.Y) minBounds.Y = v2;
                        if (v1 > maxBounds.X) maxBounds.X = v1;
                        if (v2 > maxBounds.Y) maxBounds.Y = v2;

                        var ill = br.ReadSingle();

                        // Invalid illuminances are replaced by zero and the quad is kept, unlike
                        // RenderDataParser, which rejects the whole input.
                        if (!Validation.IsValid(ill))
                        {
                            //check for NaN and set to zero., we don't want to work with NaN values in the calc AND it's cheaper to fix it now, when iterating than to iterate again later.
                            ill = 0;
                        }

                        illuminances.Add(ill);
                    }

                    // Each strip takes at least its own int count, hence sizeof(int) per strip in
                    // the check.
                    var stripCount = ReadCount(br, sizeof(int));
                    var strips = new List<Strip>(stripCount);

                    var malformedMesh = false;
                    for (int s = 0; s < stripCount; s++)
                    {
                        var sCount = ReadCount(br, sizeof(int));
                        var indices = new int[sCount];

                        for (int ix = 0; ix < sCount; ix++)
                        {
                            // Stored indices are 1-based; subtracting one makes them 0-based, so a
                            // stored 1 becomes 0 and points at the first vertex.
                            indices[ix] = br.ReadInt32() - 1;
                        }

                        if (indices.Length < 1) malformedMesh = true;
                        strips.Add(new Strip(indices));
                    }

                    // The checks run only after the whole record has been read, so a dropped quad
                    // still leaves the stream at the start of the next record.
                    if (vertices.Count < 1) // no vertices
                    {
                        invalidQuads++;
                        continue;
                    }


                    // A quad is dropped when it has no strips or when any of its strips has no
                    // indices.
                    if (strips.Count < 1 | malformedMesh)
                    {
                        invalidQuads++; // no strips or no indices in one of the strips
                        continue;
                    }

                    var meshDrawingEntity = new RenderMesh(drawingId)
                    {
                        Illuminances = illuminances,
                        LocalVertices = vertices,
                        Transform = transform,
                        Strips = strips,
                        Reflectance = 0.5f,
                        ToneMap = new ToneMap(Color.Gray)
                    };

                    //progress report every .. quads
                    if (i % reportInterval == 0)
                    {
                        // At i equal to 0 this reports a ratio of 0, and later reports come every
                        // 5000 records, but only when the record at that index was kept.
                        progress.Report(new ProgressData("Parsing render surfaces", (float)i / numberOfQuads));
                    }

                    meshDrawingEntity.CreateBoundsFromMinMax(minBounds, maxBounds);
                    changes.TrackAdded(meshDrawingEntity);
                }
            }
            return changes;
        }

        /// <summary>
        /// Reads a length prefix and throws InvalidDataException when it is negative or when count
        /// times bytesPerItem exceeds the bytes left; the product is computed as long so large
        /// counts cannot wrap.
        /// </summary>
        private static int ReadCount(BinaryReader br, int bytesPerItem)
        {
            var count = br.ReadInt32();
            var remaining = br.BaseStream.Length - br.BaseStream.Position;
            if (count < 0 || (long)count * bytesPerItem > remaining)
            {
                throw new InvalidDataException("Item count in render file exceeds the remaining data");
            }
            return count;
        }

        /// <summary>
        /// Skips a length-prefixed block of n items of 12 bytes each; n = 4 moves the stream 48
        /// bytes ahead, and zero or a negative n skips nothing.
        /// </summary>
        private static void ReadFromStream(BinaryReader br)
        {
            var n = br.ReadInt32();
            if (n > 0)
            {
                br.BaseStream.Seek(n * 12L, SeekOrigin.Current);
            }
        }
    }
}
