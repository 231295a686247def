/*
 * Serializes Revit and Designer documents into binary .bin input files for a calculation engine.
 * Each public entry point first checks the output directory. The Revit path then writes Geometry,
 * Materials and SpatialElements files. The Designer path validates the document and writes
 * LuminaireData, CalcGridData and, when faces exist, LocalizedCalcData. Each file has its own
 * BinaryWriter and a fixed field order, with a count written ahead of each list, so any change in
 * order or types here must be matched by the reader; strings use quote delimiters rather than
 * length prefixes, and faces that cannot stay as curves are written as meshes.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Turbolift.EngineClasses;
using Turbolift.Exceptions;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public static class ToEngineBinary
    {
        /// <summary>
        /// Declared as a byte so BinaryWriter.Write picks the single-byte overload; an int here
        /// would write four bytes for each delimiter.
        /// </summary>
        private static readonly byte doubleQuote = 0x22;

        public static void WriteRevitEngineInputBinFiles(WarpRevitDocument? warpRevitDocument, string directory)
        {
            // Returns without writing when the directory is missing or the document is null; an
            // empty directory string gets its own message. No file is created in either case.
            if (!Directory.Exists(directory) || warpRevitDocument == null)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    Log.Warning("Warning: Write Engine bin files - No output directory set for bin files.");
                    return;
                }

                Log.Warning($"Warning: Write Engine bin files - {directory} is not a valid directory.");
                return;
            }

            // The three files are written one after another, each replacing any earlier file of
            // the same name; an exception in a later one leaves the files already written in
            // place.
            WriteGeometryInputFile(warpRevitDocument, directory);
            WriteMaterialsInputFile(warpRevitDocument, directory);
            WriteSpatialElementsFile(warpRevitDocument, directory);
        }

        public static void WriteDesignerEngineInputBinFiles(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            if (!Directory.Exists(directory))
            {
                if (string.IsNullOrEmpty(directory))
                {
                    Log.Warning("Write Engine design files - No output directory set.");
                    return;
                }
                Log.Warning($"Write Engine design files - {directory} is not a valid directory.");
                return;
            }

            // Validation runs before writing because it can add photometry instances to luminaire
            // definitions, which WritePhotometricInstances later looks up; a failure returns
            // before any Designer file is created.
            if (!ValidateWarpDesignerDocument(warpDesignerDocument))
            {
                Log.Warning("Write Engine design files - Invalid Designer Document.");
                return;
            }

            WriteLuminaireEngineInputBinFile(warpDesignerDocument, directory);
            WriteCalcGridEngineInputBinFile(warpDesignerDocument, directory);

            // Without faces, any LocalizedCalcData.bin from an earlier run is deleted, so the
            // directory does not keep a file that no longer matches the other two.
            if (warpDesignerDocument.Faces.Count > 0)
                WriteLocalizedCalcsFile(warpDesignerDocument, directory);
            else
            {
                string filepath = Path.Combine(directory, "LocalizedCalcData.bin");
                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
        }

        #region Private Methods

        //////////////////////////////////
        #region Revit Document
        //////////////////////////////////

        private static void WriteGeometryInputFile(WarpRevitDocument? warpRevitDocument, string directory)
        {
            // Disposing the writer at the end of the using block flushes it and closes the file
            // stream it wraps.
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"Geometry"))
                WriteGeometryInputFile_ToStream(warpRevitDocument, writer);
        }

        private static void WriteGeometryInputFile_ToStream(WarpRevitDocument? warpRevitDocument, BinaryWriter writer)
        {
            // The layout is metadata, level count and levels, then both the definition count and
            // the element count before any element record, so the reader knows how many leading
            // records are definitions.
            WriteMetadata(warpRevitDocument.Metadata, writer);
            writer.Write(warpRevitDocument.Levels.Count);
            foreach (WarpLevel warpLevel in warpRevitDocument.Levels)
                WriteLevel(writer, warpLevel);

            writer.Write(warpRevitDocument.ElementDefinitions.Count());
            writer.Write(warpRevitDocument.Elements.Count());

            foreach (WarpElement elementDefinition in warpRevitDocument.ElementDefinitions)
            {
                WriteElement(writer, elementDefinition);
            }

            foreach (WarpElement element in warpRevitDocument.Elements)
            {
                WriteElement(writer, element);
            }
        }

        private static void WriteMaterialsInputFile(WarpRevitDocument? warpRevitDocument, string directory)
        {
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"Materials"))
            {
                // The count includes one extra entry for the default material appended after the
                // document's own; with 3 materials the file says 4, then holds 3 records plus the
                // default.
                writer.Write(warpRevitDocument.Materials.Count() + 1);
                foreach (WarpMaterial material in warpRevitDocument.Materials)
                    WriteMaterial(writer, material);
                WriteMaterial(writer, WarpUtilities.DefaultMaterial);
            }
        }

        private static void WriteSpatialElementsFile(WarpRevitDocument? warpRevitDocument, string directory)
        {
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"SpatialElements"))
            {
                writer.Write(warpRevitDocument.SpatialElements.Count());
                foreach (WarpSpatialElement spatialElement in warpRevitDocument.SpatialElements)
                    WriteSpatialElement(writer, spatialElement);
            }
        }
        #endregion

        //////////////////////////////////
        #region Designer Document
        //////////////////////////////////

        private static void WriteLuminaireEngineInputBinFile(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"LuminaireData"))
            {
                // Every Designer file starts with the "Designer" marker and the document version,
                // both as quoted strings.
                WriteString(writer, "Designer");
                WriteString(writer, warpDesignerDocument.Version);
                // Filled by WritePhotometricDefinitions with each photometry Guid's 1-based
                // position, then read by WritePhotometricInstances, so the two calls must stay in
                // this order.
                Dictionary<Guid, int> guidIndexDict = new Dictionary<Guid, int>();
                WritePhotometricDefinitions(warpDesignerDocument.PhotometryDefinitions, guidIndexDict, writer);
                WritePhotometricInstances(warpDesignerDocument.LuminaireInstances, warpDesignerDocument.LuminaireDefinitions, guidIndexDict, writer);
            }
        }

        private static void WriteCalcGridEngineInputBinFile(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"CalcGridData"))
            {
                WriteString(writer, "Designer");
                WriteString(writer, warpDesignerDocument.Version);
                // An empty grid list still writes the three header ints (total points, largest
                // vertex count, grid count) as zeros, so the reader sees the same header shape.
                if (warpDesignerDocument.CalcGrids.Count == 0)
                {
                    writer.Write(0);
                    writer.Write(0); 
                    writer.Write(0);
                    return;
                }

                // For two grids with 4 and 6 vertices and 100 and 50 points, the header is 150
                // total points, 6 as the largest vertex count, and 2 grids.
                writer.Write(warpDesignerDocument.CalcGrids.Sum(x => x.CalcPoints.Length));
                writer.Write(warpDesignerDocument.CalcGrids.Max(x => x.Verts.Length));
                writer.Write(warpDesignerDocument.CalcGrids.Count);

                // Grids are numbered from 1 in list order.
                int index = 1;
                foreach (var calcGrid in warpDesignerDocument.CalcGrids)
                {
                    writer.Write(index++);
                    // The boundary type is translated by EngineInterop.MapBoundaryType before
                    // being written as an int.
                    writer.Write((int)EngineInterop.MapBoundaryType(calcGrid.BoundaryType));
                    writer.Write(calcGrid.Verts.Length);
                    foreach (var vert in calcGrid.Verts)
                        WriteXYZ(writer, vert);
                    // The calc type goes in as a quoted name string, between the vertices and the
                    // normal.
                    WriteCalcType(writer, calcGrid.CalcType);
                    WriteXYZ(writer, calcGrid.Normal);
                    writer.Write(calcGrid.CalcPoints.Length);
                    foreach (var calcPoint in calcGrid.CalcPoints)
                        WriteXYZ(writer, calcPoint.Location);
                }
            }
        }

        private static void WriteLocalizedCalcsFile(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            using (BinaryWriter writer = CreateBinaryWriter(directory, $"LocalizedCalcData"))
            {
                WriteString(writer, "Designer");
                WriteString(writer, warpDesignerDocument.Version);
                // Uses the same face encoding as spatial elements, where only planar faces with
                // line, arc or ellipse curves keep their curve form.
                WriteFaces(writer, warpDesignerDocument.Faces);
            }
        }
        #endregion

        //////////////////////////////////
        #region Revit Document Write Methods
        //////////////////////////////////

        private static void WriteMetadata(WarpRevitDocumentMetadata metadata, BinaryWriter writer)
        {
            // Marks the geometry file as coming from the Revit path, ahead of the version and
            // title.
            WriteString(writer, "Revit");
            WriteString(writer, metadata.Version);
            WriteString(writer, metadata.Title);
            // Direct calc mode writes 1; any other mode writes 2.
            writer.Write(metadata.CalcMode == WarpCalcMode.DIRECT ? 1 : 2);
            writer.Write(metadata.Units == WarpUnits.FEET ? 1 : metadata.Units == WarpUnits.METERS ? 2 : 2);
            // Debug writes 1; any other setting writes 2.
            writer.Write(metadata.DebugFlag == WarpDebugFlag.DEBUG ? 1 : 2);
            // The extents follow the mode flags as two float points, minimum first.
            WriteXYZ(writer, metadata.MinExtents);
            WriteXYZ(writer, metadata.MaxExtents);
        }

        private static void WriteLevel(BinaryWriter writer, WarpLevel warpLevel)
        {
            // Each level is an int id followed by a float elevation, eight bytes per level.
            writer.Write((int)warpLevel.RevitId);
            writer.Write((float)warpLevel.Elevation);
        }

        /// <summary>
        /// Strings are ASCII bytes wrapped in double-quote bytes, with no length prefix, so the
        /// reader finds the end by the closing quote. Characters outside ASCII are encoded as '?'.
        /// Double quotes inside the value are written as single quotes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(doubleQuote);
            byte[] bytes = Encoding.ASCII.GetBytes(value.Replace('"', '\''));
            writer.Write(bytes);
            writer.Write(doubleQuote);
        }

        private static void WriteXYZ(BinaryWriter writer, WarpXYZ xyz)
        {
            // Each coordinate is cast to float and written as four bytes, so a point takes 12
            // bytes in X, Y, Z order.
            writer.Write((float)xyz.X);
            writer.Write((float)xyz.Y);
            writer.Write((float)xyz.Z);
        }

        private static void WriteElement(BinaryWriter writer, WarpElement warpElement)
        {
            // Each element starts with its id, level id and a room-bounding flag of 1 or 0,
            // followed by three counted sections: solids, instances and meshes.
            writer.Write((int)warpElement.Id);
            writer.Write((int)warpElement.RevitLevelId);
            writer.Write(warpElement.IsRoomBounding ? 1 : 0);

            // Faces keep their analytic form only when the face type is planar or cylindrical and
            // every curve in every loop is a line, arc or ellipse; anything else falls back to the
            // face mesh.
            List<WarpCurveType> supportedCurveTypes = new List<WarpCurveType>
            {
                WarpCurveType.LINE,
                WarpCurveType.ARC,
                WarpCurveType.ELLIPSE,
            };
            List<WarpFaceType> supportedFaceTypes = new List<WarpFaceType>
            {
                WarpFaceType.PLANAR,
                WarpFaceType.CYLINDRICAL,
            };

            writer.Write(warpElement.Geometries.Solids.Count);
            foreach (WarpSolid solid in warpElement.Geometries.Solids)
            {
                writer.Write(solid.Faces.Count);
                foreach (IWarpFace face in solid.Faces)
                {
                    writer.Write((int)face.RevitMaterialId);
                    // The non-short-circuit | evaluates both checks; if either is true, the face
                    // goes to the mesh branch.
                    if (!supportedFaceTypes.Contains(face.Type) | face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type))))
                    {
                        // 7 takes the place of the face type and marks a mesh face; a missing mesh
                        // writes zero vertices and zero triangles, so the record still has both
                        // counts.
                        writer.Write(7);
                        if (face.Mesh == null)
                        { 
                            writer.Write(0); 
                            writer.Write(0);
                        }
                        else
                        {
                            writer.Write(face.Mesh.Vertices.Count);
                            foreach (WarpXYZ vert in face.Mesh.Vertices)
                                WriteXYZ(writer, vert);
                            // The triangle count, not the index count, precedes the indices, so
                            // the reader must know how many indices each triangle holds; each uint
                            // index is cast to int.
                            writer.Write(face.Mesh.Triangles.Count);
                            foreach (WarpTriangle triangle in face.Mesh.Triangles)
                                foreach (uint index in triangle.Indices)
                                    writer.Write((int)index);
                        }
                        continue;
                    }

                    // Analytic faces write their type, then a normal only for planar faces, then
                    // the loop count; a cylindrical face writes nothing between its type and its
                    // loop count.
                    writer.Write((int)face.Type);
                    if (face is WarpPlanarFace planarFace)
                        WriteXYZ(writer, planarFace.Normal);
                    writer.Write(face.Loops.Count);

                    foreach (WarpEdgeLoop loop in face.Loops)
                    {
                        writer.Write(loop.Curves.Count);

                        foreach (IWarpCurve curve in loop.Curves)
                        {
                            writer.Write((int)curve.Type);
                            // Bound curves write 1 and unbound curves write 2; the endpoints of
                            // every curve kind below appear only when the curve is bound.
                            if (curve.IsBound)
                                writer.Write(1);
                            else
                                writer.Write(2);
                            // An unbound line adds nothing after its type and flag.
                            if (curve is WarpLine warpLine)
                            {
                                if (warpLine.IsBound)
                                {
                                    WriteXYZ(writer, warpLine.StartPoint);
                                    WriteXYZ(writer, warpLine.EndPoint);
                                }
                            }
                            else if (curve is WarpArc warpArc)
                            {
                                // Arcs write the center, a float radius and the normal, in that
                                // order, before any endpoints.
                                WriteXYZ(writer, warpArc.Center);
                                writer.Write((float)warpArc.Radius);
                                WriteXYZ(writer, warpArc.Normal);
                                if (warpArc.IsBound)
                                {
                                    WriteXYZ(writer, warpArc.StartPoint);
                                    WriteXYZ(writer, warpArc.EndPoint);
                                }
                            }
                            else if (curve is WarpEllipse warpEllipse)
                            {
                                // Ellipses write the center, normal and both axis directions, then
                                // the two radii as floats, before any endpoints.
                                WriteXYZ(writer, warpEllipse.Center);
                                WriteXYZ(writer, warpEllipse.Normal);
                                WriteXYZ(writer, warpEllipse.XDirection);
                                WriteXYZ(writer, warpEllipse.YDirection);
                                writer.Write((float)warpEllipse.RadiusX);
                                writer.Write((float)warpEllipse.RadiusY);
                                if (warpEllipse.IsBound)
                                {
                                    WriteXYZ(writer, warpEllipse.StartPoint);
                                    WriteXYZ(writer, warpEllipse.EndPoint);
                                }
                            }
                        }
                    }
                }
            }

            // Instances reference a symbol by id with a transform of 12 floats, rather than
            // repeating the symbol's geometry.
            writer.Write(warpElement.Geometries.Instances.Count);
            foreach (WarpInstance instance in warpElement.Geometries.Instances)
            {
                writer.Write((int)instance.SymbolId);
                WriteTransformMatrix(writer, instance.Transform);
            }

            // Loose meshes carry their own material id, like solid faces, whose material id was
            // written before the face type or the 7.
            writer.Write(warpElement.Geometries.Meshes.Count);
            foreach (WarpMesh mesh in warpElement.Geometries.Meshes)
            {
                writer.Write((int)mesh.RevitMaterialId);
                writer.Write(mesh.Vertices.Count);
                foreach (WarpXYZ vert in mesh.Vertices)
                    WriteXYZ(writer, vert);
                writer.Write(mesh.Triangles.Count);
                foreach (WarpTriangle triangle in mesh.Triangles)
                    foreach (uint index in triangle.Indices)
                        writer.Write((int)index);
            }
        }


        private static void WriteMaterial(BinaryWriter writer, WarpMaterial material)
        {
            // The default material has no Revit id and is written with the no-material sentinel.
            writer.Write((int)(material.RevitId ?? EngineHelpers.DefaultMaterialID));
            // A flag of 1 means a float reflectance follows; 2 means the three color components
            // follow instead.
            writer.Write(material.Reflectance.HasValue ? 1 : 2);
            
            if (material.Reflectance.HasValue)
                writer.Write((float)material.Reflectance.Value);
            else
            {
                writer.Write(material.Color.Red);
                writer.Write(material.Color.Green);
                writer.Write(material.Color.Blue);
            }

            // Transmittance becomes a percentage truncated to int, e.g. 0.456 gives 45.
            // Image-preserving materials put it in the second of two ints with 0 first; others put
            // it first with 0 second.
            if (material.Transmittance.HasValue)
            {
                if (material.IsImagePreserving)
                {
                    writer.Write(0);
                    writer.Write((int)(material.Transmittance.Value * 100));
                }
                else
                {
                    writer.Write((int)(material.Transmittance.Value * 100));
                    writer.Write(0);
                }
            }
            else
            {
                // Without transmittance, the first int is 0 and the second slot holds Transparency
                // as stored.
                writer.Write(0);
                writer.Write(material.Transparency);
            }
        }

        private static void WriteSpatialElement(BinaryWriter writer, WarpSpatialElement warpSpatialElement)
        {
            // Record order is id, name, number, level id, type, bounding box min and max, then the
            // face list.
            writer.Write((int)warpSpatialElement.Id);
            WriteString(writer, warpSpatialElement.Name);
            WriteString(writer, warpSpatialElement.Number);
            writer.Write((int)warpSpatialElement.RevitLevelId);
            writer.Write((int)warpSpatialElement.Type);
            WriteXYZ(writer, warpSpatialElement.BoundingBox.Min);
            WriteXYZ(writer, warpSpatialElement.BoundingBox.Max);

            // With no faces, only a zero face count is written.
            if (warpSpatialElement.Faces.Count > 0)
                WriteFaces(writer, warpSpatialElement.Faces);
            else
                writer.Write(0);
        }
        #endregion

        /// <summary>
        /// Shared by spatial elements and the localized calc file. Faces follow WriteElement's
        /// per-face layout, but only planar faces count as analytic, so cylindrical faces here take
        /// the mesh form.
        /// </summary>
        private static void WriteFaces(BinaryWriter writer, List<IWarpFace> faces)
        {
            List<WarpCurveType> supportedCurveTypes = new List<WarpCurveType>
            {
                WarpCurveType.LINE,
                WarpCurveType.ARC,
                WarpCurveType.ELLIPSE,
            };
            List<WarpFaceType> supportedFaceTypes = new List<WarpFaceType>
            {
                WarpFaceType.PLANAR,
            };

            // Unlike solid faces in WriteElement, no material id is written before each face.
            writer.Write(faces.Count);
            foreach (IWarpFace face in faces)
            {
                if (!supportedFaceTypes.Contains(face.Type) | face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type))))
                {
                    writer.Write(7);
                    if (face.Mesh == null)
                    {
                        writer.Write(0);
                        writer.Write(0);
                    }
                    else
                    {
                        writer.Write(face.Mesh.Vertices.Count);
                        foreach (WarpXYZ vert in face.Mesh.Vertices)
                            WriteXYZ(writer, vert);
                        writer.Write(face.Mesh.Triangles.Count);
                        foreach (WarpTriangle triangle in face.Mesh.Triangles)
                            foreach (uint index in triangle.Indices)
                                writer.Write((int)index);
                    }
                    continue;
                }

                writer.Write((int)face.Type);
                if (face is WarpPlanarFace planarFace)
                    WriteXYZ(writer, planarFace.Normal);
                writer.Write(face.Loops.Count);

                foreach (WarpEdgeLoop loop in face.Loops)
                {
                    writer.Write(loop.Curves.Count);

                    foreach (IWarpCurve curve in loop.Curves)
                    {
                        writer.Write((int)curve.Type);
                        if (curve.IsBound)
                            writer.Write(1);
                        else
                            writer.Write(2);
                        if (curve is WarpLine warpLine)
                        {
                            if (warpLine.IsBound)
                            {
                                WriteXYZ(writer, warpLine.StartPoint);
                                WriteXYZ(writer, warpLine.EndPoint);
                            }
                        }
                        else if (curve is WarpArc warpArc)
                        {
                            WriteXYZ(writer, warpArc.Center);
                            writer.Write((float)warpArc.Radius);
                            WriteXYZ(writer, warpArc.Normal);
                            if (warpArc.IsBound)
                            {
                                WriteXYZ(writer, warpArc.StartPoint);
                                WriteXYZ(writer, warpArc.EndPoint);
                            }
                        }
                        else if (curve is WarpEllipse warpEllipse)
                        {
                            WriteXYZ(writer, warpEllipse.Center);
                            WriteXYZ(writer, warpEllipse.Normal);
                            WriteXYZ(writer, warpEllipse.XDirection);
                            WriteXYZ(writer, warpEllipse.YDirection);
                            writer.Write((float)warpEllipse.RadiusX);
                            writer.Write((float)warpEllipse.RadiusY);
                            if (warpEllipse.IsBound)
                            {
                                WriteXYZ(writer, warpEllipse.StartPoint);
                                WriteXYZ(writer, warpEllipse.EndPoint);
                            }
                        }
                    }
                }
            }
        }

        //////////////////////////////////
        #region Designer Document Write Methods
        //////////////////////////////////

        private static void WritePhotometricDefinitions(List<WarpPhotometricData> photometricData, Dictionary<Guid, int> indexDict, BinaryWriter writer)
        {
            writer.Write(photometricData.Count);

            int index = 1;
            foreach (WarpPhotometricData photometry in photometricData)
            {
                // Each luminaire face must have exactly four vertices; any other count throws
                // InvalidLuminaireFaceException partway through the file.
                writer.Write(photometry.Faces.Length);
                foreach (WarpLuminaireFace face in photometry.Faces)
                    WriteLuminaireFace(writer, face);

                // A null IES path is written as an empty quoted string, two quote bytes.
                WriteString(writer, photometry.IESFilepath ?? "");
                writer.Write(photometry.PhotometricType); 
                
                writer.Write(photometry.ThetaAngles.Length);
                foreach (float theta in photometry.ThetaAngles)
                    writer.Write(theta);

                writer.Write(photometry.PsiAngles.Length);
                foreach (float psi in photometry.PsiAngles)
                    writer.Write(psi);

                // The intensity count must equal psi count times theta count, e.g. 3 psi and 5
                // theta angles need 15 values; a mismatch throws after the angles are written,
                // leaving a partial LuminaireData.bin.
                if (photometry.LuminousIntensityData.Length != photometry.PsiAngles.Length * photometry.ThetaAngles.Length)
                    throw new InvalidIntensityValuesException($"Intensity Array length of {photometry.LuminousIntensityData.Length} should be {photometry.PsiAngles.Length * photometry.ThetaAngles.Length}.");
                foreach (float intensity in photometry.LuminousIntensityData)
                    writer.Write(intensity);

                // The index is the definition's 1-based position in the list; a repeated Guid
                // keeps the later position.
                indexDict[photometry.Guid] = index;
                index++;
            }
        }

        private static void WritePhotometricInstances(List<WarpLuminaireInstance> luminaireInstances, List<WarpLuminaireDefinition> luminaireDefinitions, Dictionary<Guid, int> indexDict, BinaryWriter writer)
        {
            // ToDictionary throws if two luminaire definitions share a Guid, and the lookups below
            // throw KeyNotFoundException for an instance whose definition or photometry Guid is
            // absent.
            Dictionary<Guid, WarpLuminaireDefinition> guidDefDict = luminaireDefinitions.ToDictionary(x => x.Guid);
            // When every definition has one photometry instance, the record count is the luminaire
            // count. Otherwise it is summed per instance, e.g. two instances of a three-photometry
            // definition plus one single-photometry instance give 7.
            if (luminaireDefinitions.All(x => x.PhotometryInstances.Count == 1))
                writer.Write(luminaireInstances.Count);
            else
            {
                int count = 0;
                foreach (WarpLuminaireInstance luminaireInstance in luminaireInstances)
                    count += guidDefDict[luminaireInstance.LuminaireDefinitionGuid].PhotometryInstances.Count;
                writer.Write(count);
            }

            foreach (WarpLuminaireInstance luminaireInstance in luminaireInstances)
            {
                foreach (WarpPhotometryInstance photometryInstance in guidDefDict[luminaireInstance.LuminaireDefinitionGuid].PhotometryInstances)
                {
                    writer.Write(indexDict[photometryInstance.PhotometryGuid]);
                    // Each record pairs the 1-based photometry index with the luminaire transform
                    // multiplied by the photometry's own transform, followed by the luminaire's
                    // LLF.
                    WriteTransformMatrix(writer, luminaireInstance.Transform.Multiply(photometryInstance.Transform));
                    writer.Write(luminaireInstance.LLF);
                }
            }
        }

        private static void WriteLuminaireFace(BinaryWriter writer, WarpLuminaireFace face)
        {
            if (face.Verts.Length == 4)
            {
                WriteXYZ(writer, face.Verts[0]);
                WriteXYZ(writer, face.Verts[1]);
                WriteXYZ(writer, face.Verts[2]);
                WriteXYZ(writer, face.Verts[3]);
                return;
            }
            throw new InvalidLuminaireFaceException($"Luminaire face has {face.Verts.Length} vertices.");
        }

        private static void WriteTransformMatrix(BinaryWriter writer, WarpTransform transform)
        {
            // Written as the three basis vectors and then the origin, 12 floats in total.
            WriteXYZ(writer, transform.BasisX);
            WriteXYZ(writer, transform.BasisY);
            WriteXYZ(writer, transform.BasisZ);
            WriteXYZ(writer, transform.Origin);
        }

        private static void WriteCalcType(BinaryWriter writer, GridCalcType type)
        {
            // Only these five values produce a name string; any other value writes nothing here.
            switch (type)
            {
                case GridCalcType.NORMAL:
                    WriteString(writer, "Normal");
                    break;
                case GridCalcType.TVILLUMINANCE:
                    WriteString(writer, "TVIlluminance");
                    break;
                case GridCalcType.MAXILLUMINANCE:
                    WriteString(writer, "MaxIlluminance");
                    break;
                case GridCalcType.UGR:
                    WriteString(writer, "UGR");
                    break;
                case GridCalcType.SPHERICAL:
                    WriteString(writer, "Spherical");
                    break;
            }
        }

        /// <summary>
        /// Returns false for a null document, or for a definition without photometry instances
        /// whose catalog matches no photometry definition.
        /// </summary>
        private static bool ValidateWarpDesignerDocument(WarpDesignerDocument? document)
        {
            if (document == null)
                return false;

            foreach (WarpLuminaireDefinition definition in document.LuminaireDefinitions)
            {
                if (definition.PhotometryInstances.Count == 0)
                {
                    // Catalogs are compared trimmed and lower-cased, and the first match wins;
                    // definitions handled earlier keep any instance added here even if a later one
                    // fails.
                    WarpPhotometricData? photometricData = document.PhotometryDefinitions.FirstOrDefault(x => x.Catalog.Trim().ToLower() == definition.Catalog.Trim().ToLower());
                    if (photometricData == null)
                    {
                        Log.Warning("No photometry found for luminaire definition " + definition.Catalog);
                        return false;
                    }

                    // The definition is changed in place, so the matched instance stays in the
                    // document after this call.
                    definition.PhotometryInstances.Add(new WarpPhotometryInstance
                    {
                        PhotometryGuid = photometricData.Guid
                    });
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Creates the BinaryWriter for serializing out objects in the WARP Inputs.
        /// </summary>
        /// <param name="directory">Base directory for the file output.</param>
        /// <param name="filename">Filename of the objects being serialized.</param>
        /// <returns>BinaryWriter</returns>
        private static BinaryWriter CreateBinaryWriter(string directory, string filename)
        {
            // The name gets a .bin extension, e.g. "Geometry" becomes Geometry.bin in the given
            // directory; an existing file is deleted first, and FileMode.Create would also
            // truncate it.
            string filepath = Path.Combine(directory, filename + ".bin");
            if (File.Exists(filepath))
                File.Delete(filepath);
            FileStream fs = new FileStream(filepath, FileMode.Create);

            // The returned writer owns the stream; callers wrap it in using, which closes the
            // file.
            return new BinaryWriter(fs);
        }

        #endregion // Private Methods
    }
}
