/*
 * Turns in-memory Revit and Designer documents into the binary .bin files an engine reads. A Revit
 * document becomes Geometry.bin, Materials.bin and SpatialElements.bin; a Designer document
 * becomes LuminaireData.bin, CalcGridData.bin and, when it has faces, LocalizedCalcData.bin. Each
 * public entry point checks the directory and then calls one private writer per file. Each writer
 * opens its file through CreateBinaryWriter, which replaces any existing file, and writes every
 * count before the records it describes. For Designer output, validation runs first and may add
 * photometry instances to luminaire definitions. Photometry definitions are written before
 * luminaire instances, because instances refer to the 1-based indices recorded while the
 * definitions are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Turbolift.Exceptions;
using Turbolift.EngineClasses;
using Turbolift.WarpClasses;
using Serilog;

namespace Turbolift
{
    
    /// <summary>
    /// Class to write .bin files to be processed by warp Engine
    /// </summary>
    public static class ToEngineBinary
    {
        /// <summary>
        /// Byte written before and after every string by WriteString, so the reader can find where
        /// each string starts and ends; it is ASCII 34, the double-quote character.
        /// </summary>
        private static readonly byte doubleQuote = (byte)34;

        /// <summary>
        /// Writes the three Revit-side files in a fixed order. Nothing is written unless the
        /// directory exists and the document is non-null.
        /// </summary>
        public static void WriteRevitEngineInputBinFiles(WarpRevitDocument warpRevitDocument,
                                                         string directory)
        {
            // A null document with an existing directory also fails this check, so the warning
            // below then reports the directory as invalid even though it exists.
            var validDirectory = Directory.Exists(directory) && warpRevitDocument != null;
            
            if (!validDirectory)
            {
                // Null and empty paths get their own message, because for them there is no
                // directory name to include in the text.
                if (string.IsNullOrEmpty(directory))
                {
                    Log.Warning("Warning: Write Engine bin files - No output directory set for bin files.");
                }
                else
                {
                    Log.Warning("Warning: Write Engine bin files - " + directory + " is not a valid directory.");
                }
            }
            else
            {
                // Each writer creates and disposes its own file, so an exception in a later writer
                // leaves the earlier files already written to disk.
                WriteGeometryInputFile(warpRevitDocument, directory);
                WriteMaterialsInputFile(warpRevitDocument, directory);
                WriteSpatialElementsFile(warpRevitDocument, directory);
            }
        }

        /// <summary>
        /// Writes the Designer-side files only when the directory exists and
        /// ValidateWarpDesignerDocument accepts the document. Validation is what fills in missing
        /// photometry instances, which WritePhotometricInstances relies on.
        /// </summary>
        public static void WriteDesignerEngineInputBinFiles(WarpDesignerDocument warpDesignerDocument,
                                                            string directory)
        {

            if (!Directory.Exists(directory))
            {
                if (string.IsNullOrEmpty(directory))
                {
                    Log.Warning("Write Engine design files - No output directory set.");
                }
                else
                {
                    Log.Warning("Write Engine design files - " + directory + " is not a valid directory.");
                }

                return;
            }


            // Validation can change the document: it adds photometry instances to luminaire
            // definitions that have none. It must therefore run before the luminaire file is
            // written.
            var isValid = ValidateWarpDesignerDocument(warpDesignerDocument);
            
            if (!isValid)
            {
                Log.Warning("Write Engine design files - Invalid Designer Document.");
                return;
            }

            WriteLuminaireEngineInputBinFile(warpDesignerDocument, directory);
            WriteCalcGridEngineInputBinFile(warpDesignerDocument, directory);
            // With no faces, the localized file is deleted rather than written empty. This keeps a
            // LocalizedCalcData.bin from an earlier write in the same directory from sitting next
            // to the new luminaire and grid files.
            if (warpDesignerDocument.Faces.Count > 0)
            {
                WriteLocalizedCalcsFile(warpDesignerDocument, directory);
            }
            else
            {
                var filePath = Path.Combine(directory, "LocalizedCalcData.bin");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        private static void WriteGeometryInputFile(WarpRevitDocument warpRevitDocument,
                                                   string directory)
        {
            // Disposing the BinaryWriter also closes the FileStream that CreateBinaryWriter
            // wrapped, so the file is flushed and released when this block exits.
            using (var writer = CreateBinaryWriter(directory, "Geometry"))
            {
                WriteGeometryInputFile_ToStream(warpRevitDocument, writer);
            }
        }

        /// <summary>
        /// Geometry.bin layout: metadata, a level count with its levels, then the definition count
        /// and the element count. After that come all definitions, followed by all elements.
        /// </summary>
        private static void WriteGeometryInputFile_ToStream(WarpRevitDocument warpRevitDocument, BinaryWriter writer) {
            
            WriteMetadata(warpRevitDocument.Metadata, writer);

            writer.Write((int)warpRevitDocument.Levels.Count);
            foreach (var level in warpRevitDocument.Levels)
            {
                WriteLevel(writer, level);
            }

            // Both counts come before either list, so a reader knows where the definitions end and
            // the elements begin. For example, 3 definitions and 10 elements give the header 3,
            // 10, followed by 13 element records.
            writer.Write(warpRevitDocument.ElementDefinitions.Count());
            writer.Write(warpRevitDocument.Elements.Count());
            foreach (var elementDef in warpRevitDocument.ElementDefinitions)
            {
                WriteElement(writer, elementDef);
            }

            foreach (var element in warpRevitDocument.Elements)
            {
                WriteElement(writer, element);
            }
        }

        private static void WriteMaterialsInputFile(WarpRevitDocument warpRevitDocument,
                                                   string directory)
        {
            using (var writer = CreateBinaryWriter(directory, "Materials"))
            {

            // The count is one more than the document's materials because the default material is
            // always appended after them. For example, 4 materials give a count of 5.
            writer.Write(warpRevitDocument.Materials.Count() + 1);

            foreach (var material in warpRevitDocument.Materials)
            {
                WriteMaterial(writer, material);
            }

            // The default material is written last, so it keeps the highest position in the file
            // whatever the document contains.
            var defaultMaterial = WarpUtilities.DefaultMaterial;
            WriteMaterial(writer, defaultMaterial);
            }
        }

        private static void WriteSpatialElementsFile(WarpRevitDocument warpRevitDocument,
                                                    string directory)
        {
            using (var writer = CreateBinaryWriter(directory, "SpatialElements"))
            {

            // Each spatial element record starts with its own fields and ends with a face count (0
            // when it has no faces) and then those faces.
            writer.Write(warpRevitDocument.SpatialElements.Count());

            foreach (var element in warpRevitDocument.SpatialElements)
            {
                WriteSpatialElement(writer, element);
            }
            }
        }

        private static void WriteLuminaireEngineInputBinFile(WarpDesignerDocument warpDesignerDocument,
                                                            string directory)
        {
            // LuminaireData.bin layout: the "Designer" tag, the version, the photometric
            // definitions, then the luminaire instances.
            using (var writer = CreateBinaryWriter(directory, "LuminaireData"))
            {

            WriteString(writer, "Designer");

            WriteString(writer, warpDesignerDocument.Version);

            //Write PhotometricData
            //We need to keep track of the indices of the photometric data 
            //so that we can reference them later in the lumniaire instances
            //We let the IDs be the index of the photometric definition
            //This should be fine since we don't really have any control over these IDs, but they
            //need to be unique
            var indexDict = new Dictionary<Guid, int>();
            // Fills indexDict as a side effect. The call below reads from it, so the two calls
            // must stay in this order.
            WritePhotometricDefinitions(warpDesignerDocument.PhotometryDefinitions, indexDict, writer);

            WritePhotometricInstances(warpDesignerDocument.LuminaireInstances,
                                      warpDesignerDocument.LuminaireDefinitions,
                                      indexDict,
                                      writer);
            }
        }

        private static void WriteCalcGridEngineInputBinFile(WarpDesignerDocument warpDesignerDocument,
                                                           string directory)
        {
            // CalcGridData.bin header: the "Designer" tag, the version, then three ints — total
            // calc points across all grids, the largest vertex count of any grid, and the number
            // of grids.
            using (var writer = CreateBinaryWriter(directory, "CalcGridData"))
            {
                WriteString(writer, "Designer");

                WriteString(writer, warpDesignerDocument.Version);

                // With no grids, Max would throw on an empty sequence, so the three header ints
                // are written as zeros and the method returns early.
                if (warpDesignerDocument.CalcGrids.Count == 0)
                {
                    writer.Write(0);    // total calcutlation points
                    writer.Write(0);    // maximum vertices in calc grid
                    writer.Write(0);    // total number of calc grids
                    return;

                }

                // Example: two grids with 10 and 20 calc points and 4 and 6 vertices give the
                // header 30, 6, 2, and the grids are then numbered 1 and 2.
                writer.Write(warpDesignerDocument.CalcGrids.Sum(x => x.CalcPoints.Length)); // total calcutlation points
                writer.Write(warpDesignerDocument.CalcGrids.Max(x => x.Verts.Length)); // maximum vertices in calc grid
                writer.Write(warpDesignerDocument.CalcGrids.Count); // total number of calc grids

                var gridId = 1; //grids need to be unique to the photometry - since we are processing only 1 designer file, the range should be 1 to number of calc grids
                foreach (var grid in warpDesignerDocument.CalcGrids)
                {
                    // Each grid record is: id, mapped boundary type, vertex count and vertices,
                    // calc type string, normal, calc point count and calc point locations.
                    writer.Write(gridId++); 

                /******** SHARD SPECIFIC ****************************/
                int boundaryType = (int)EngineInterop.MapBoundaryType(grid.BoundaryType);
                writer.Write(boundaryType);
                /*****************************************************/

                writer.Write(grid.Verts.Length);    //number of vertices in grid
                // Each vertex takes 12 bytes through WriteXYZ, so a grid's vertex block is 12 ×
                // Verts.Length bytes after its count.
                foreach (var point in grid.Verts)
                {
                    WriteXYZ(writer, point);
                }

                WriteCalcType(writer, grid.CalcType); // Calcgrid Type
                WriteXYZ(writer, grid.Normal);      // CalcGrid Normal (direction of the non-displaced face)


                // Only the Location of each calc point is written, as three floats; no other calc
                // point data reaches the file.
                writer.Write(grid.CalcPoints.Length);   //number of calc points
                foreach (var point in grid.CalcPoints)
                {
                    WriteXYZ(writer, point.Location);
                }
                }
            }
        }

        private static void WriteLocalizedCalcsFile(WarpDesignerDocument warpDesignerDocument,
                                                    string directory)
        {
            // LocalizedCalcData.bin holds the tag and version followed by the document's faces, in
            // the same face layout that spatial elements use.
            using (var writer = CreateBinaryWriter(directory, "LocalizedCalcData"))
            {

            // Need to send the version information in order to know how the bin file needs to be processed
            WriteString(writer, "Designer");
            WriteString(writer, warpDesignerDocument.Version);

            WriteFaces(writer, warpDesignerDocument.Faces);
            }
        }

        /// <summary>
        /// Writes source, version and title as delimited strings, then three int codes and the two
        /// extent points. Every code uses 1 and 2 rather than 0 and 1.
        /// </summary>
        private static void WriteMetadata(WarpRevitDocumentMetadata metadata,
                                          BinaryWriter writer)
        {

            WriteString(writer, "Revit");   // source
            WriteString(writer, metadata.Version);
            WriteString(writer, metadata.Title);

            // Convert the CalcMode into an int for the engine
            if (metadata.CalcMode == WarpCalcMode.DIRECT)
            {
                // DIRECT is coded 1; every other calc mode is coded 2.
                writer.Write((int)1);
            }
            else
            {
                writer.Write((int)2);
            }

            // Convert the  units into an int for the engine
            if (metadata.Units == WarpUnits.FEET)
            {
                // FEET is 1. METERS and any other unit are both 2, so the engine cannot tell
                // METERS apart from any other unit.
                writer.Write((int)1);
            }
            else if (metadata.Units == WarpUnits.METERS)
            {
                writer.Write((int)2);
            }
            else
            {
                writer.Write((int)2);
            }

            if (metadata.DebugFlag == WarpDebugFlag.DEBUG)
            {
                // DEBUG is 1; every other flag value is 2.
                writer.Write((int)1);
            }
            else
            {
                writer.Write((int)2);
            }

            // Minimum extents first, then maximum, as 24 bytes of floats in total.
            WriteXYZ(writer, metadata.MinExtents);
            WriteXYZ(writer, metadata.MaxExtents);
        }

        private static void WriteLevel(BinaryWriter writer,
                                       WarpLevel warpLevel)
        {
            // Each level is 8 bytes: its Revit id cast to int, then its elevation cast to float.
            // Elements refer to levels by this id.
            writer.Write((int)warpLevel.RevitId);
            writer.Write((float)warpLevel.Elevation);
        }

        /// <summary>
        /// Writes a string framed by the quote byte, with no length prefix. Any double quote inside
        /// the value becomes a single quote, so it cannot end the string early. Encoding.ASCII
        /// replaces non-ASCII characters with '?', one byte each. For example, say "hi" is written
        /// as the 6 bytes "say 'hi'" framed by two quote bytes. A null value throws at Replace, so
        /// callers must pass a non-null string, as the IES path call does with ??.
        /// </summary>
        private static void WriteString(BinaryWriter writer,
                                        string value)
        {
            writer.Write(doubleQuote);
            var stringBytes = System.Text.Encoding.ASCII.GetBytes(value.Replace('"', '\''));
            writer.Write(stringBytes);
            writer.Write(doubleQuote);
        }

        /// <summary>
        /// Every point and vector is written as three 4-byte floats in X, Y, Z order.
        /// </summary>
        private static void WriteXYZ(BinaryWriter writer,
                                    WarpXYZ xyz)
        {
            writer.Write((float)xyz.X);
            writer.Write((float)xyz.Y);
            writer.Write((float)xyz.Z);
        }

        /// <summary>
        /// An element record is: id, level id, room-bounding flag (1 or 0), then solids, then
        /// instances, then meshes. Each section starts with its count.
        /// </summary>
        private static void WriteElement(BinaryWriter writer,
                                         WarpElement warpElement)
        {
            writer.Write((int)warpElement.Id);
            writer.Write((int)warpElement.RevitLevelId);
            writer.Write(warpElement.IsRoomBounding? 1 : 0);

            // Element faces may be planar or cylindrical. WriteFaces accepts only planar, so a
            // cylindrical face is written analytically here but as a mesh there.
            List<WarpCurveType> supportedCurveTypes = new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
            List<WarpFaceType> supportedFaceTypes = new List<WarpFaceType>() { WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };

            writer.Write(warpElement.Geometries.Solids.Count);
            foreach (var solid in warpElement.Geometries.Solids)
            {
                // Each face begins with its material id, which the engine can match against the
                // ids written to Materials.bin.
                writer.Write(solid.Faces.Count);

                foreach (var face in solid.Faces)
                {
                    writer.Write((int)face.RevitMaterialId);

                    // A face falls back to a mesh when its type is unsupported or any curve in any
                    // loop is of an unsupported type. For example, a planar face with one spline
                    // edge is written as a mesh even though all its other edges are lines.
                    var processAsMesh = !supportedFaceTypes.Contains(face.Type) || face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type)));

                    if (!processAsMesh)
                    {
                        // Only planar faces carry a normal after the type code. A cylindrical face
                        // goes straight from its type to its loop count.
                        writer.Write((int)face.Type);

                        if (face is WarpPlanarFace planarFace)
                        {
                            WriteXYZ(writer, planarFace.Normal);
                        }
                        writer.Write(face.Loops.Count);
                        foreach (var loop in face.Loops)
                        {
                            writer.Write(loop.Curves.Count);
                            foreach (var curve in loop.Curves)
                            {
                                // The curve type is written as its enum's int value, so reordering
                                // the WarpCurveType enum changes the file.
                                var curveType = (int)curve.Type;
                                writer.Write(curveType);
                                // Bound is 1 and unbound is 2, matching the 1/2 coding used for
                                // flags in the metadata.
                                if (curve.IsBound)
                                {
                                    writer.Write((int)1);
                                }
                                else
                                {
                                    writer.Write((int)2);    // Unbound FALSE
                                }

                                if (curve is WarpLine warpLine)
                                {
                                    // An unbound line writes no geometry at all after its type and
                                    // bound flag. Arcs and ellipses still write their shape, and
                                    // add endpoints only when bound.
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
                    else
                    {
                        // Code 7 marks a mesh face. It is followed by a vertex count, the
                        // vertices, a triangle count, and every triangle's indices as ints.
                        writer.Write((int)7);
                        // A face with no mesh is still written as an empty mesh, with zero
                        // vertices and zero triangles. This keeps the face count written earlier
                        // correct.
                        if (face.Mesh == null)
                        {
                            writer.Write((int)0);   // number of verts
                            writer.Write((int)0);   // number of triangles 
                            continue;
                        }
                        writer.Write(face.Mesh.Vertices.Count);   // number of verts
                        foreach (var vert in face.Mesh.Vertices)
                            WriteXYZ(writer, vert);

                        writer.Write(face.Mesh.Triangles.Count);   // number of triangles 
                        foreach (var tri in face.Mesh.Triangles)
                        {
                            // The indices of each triangle are written one after another with no
                            // count in front. The reader must therefore know how many indices each
                            // triangle has.
                            foreach (var index in tri.Indices)
                                writer.Write((int)index);
                        }
                    }
                }
            }
            // Instances refer to a symbol by id and place it with a 48-byte transform. Element
            // definitions are written before elements, so the symbols they refer to come earlier
            // in the file.
            writer.Write(warpElement.Geometries.Instances.Count);
            foreach (var instance in warpElement.Geometries.Instances)
            {
                writer.Write((int)instance.SymbolId);
                WriteTransformMatrix(writer, instance.Transform);
            }
            writer.Write(warpElement.Geometries.Meshes.Count);
            foreach (var mesh in warpElement.Geometries.Meshes)
            {
                writer.Write((int)mesh.RevitMaterialId);
                writer.Write(mesh.Vertices.Count);
                foreach (var vert in mesh.Vertices)
                    WriteXYZ(writer, vert);

                writer.Write(mesh.Triangles.Count);
                foreach (var tri in mesh.Triangles)
                {
                    foreach (var index in tri.Indices)
                        writer.Write((int)index);
                }
            }
        }

        /// <summary>
        /// A material record is: id, a 1/2 flag choosing reflectance or colour, the value or the
        /// three colour components, then two ints for transmittance. RevitId.Value throws on a null
        /// id.
        /// </summary>
        private static void WriteMaterial(BinaryWriter writer,
                                          WarpMaterial material)
        {
            writer.Write((int)material.RevitId.Value);

            // When both reflectance and colour are set, reflectance wins and the colour is not
            // written.
            var colorOrReflectance = material.Reflectance.HasValue ? 1 : 2;
            writer.Write(colorOrReflectance);

            if (material.Reflectance.HasValue)
            {
                writer.Write((float)material.Reflectance.Value);
            }
            else
            {
                writer.Write(material.Color.Red);
                writer.Write(material.Color.Green);
                writer.Write(material.Color.Blue);
            }

            if (material.Transmittance.HasValue)
            {
                // Transmittance is scaled to a whole percentage and truncated by the int cast. For
                // example, 0.357 becomes 35. Image-preserving materials put it in the second slot
                // with 0 in the first; other materials put it in the first slot with 0 in the
                // second.
                if (material.IsImagePreserving)
                {
                    writer.Write((int)0);
                    writer.Write((int)(material.Transmittance.Value * 100));
                }
                else
                {
                    writer.Write((int)(material.Transmittance.Value * 100));
                    writer.Write((int)0);
                }
            }
            else
            {
                // Without transmittance, the first slot is 0 and the second holds Transparency as
                // it stands, written with whatever width its type has.
                writer.Write((int)0);
                writer.Write(material.Transparency);
            }
        }

        private static void WriteSpatialElement(BinaryWriter writer,
                                                WarpSpatialElement warpSpatialElement)
        {

            // A spatial element record is: id, name, number, level id, type code, bounding box min
            // and max, then its faces.
            writer.Write((int)warpSpatialElement.Id);
            WriteString(writer, warpSpatialElement.Name);
            WriteString(writer, warpSpatialElement.Number);

            writer.Write((int)warpSpatialElement.RevitLevelId);
            writer.Write((int)warpSpatialElement.Type);

            WriteXYZ(writer, warpSpatialElement.BoundingBox.Min);
            WriteXYZ(writer, warpSpatialElement.BoundingBox.Max);

            // An empty face list writes a single 0. This is the same count WriteFaces would write
            // for no faces.
            if (warpSpatialElement.Faces.Count > 0)
            {
                WriteFaces(writer, warpSpatialElement.Faces);
            }
            else
            {
                writer.Write(0);
            }
        }

        /// <summary>
        /// Writes a face count and then each face in the same layout as element faces, minus the
        /// per-face material id. Only planar faces count as supported here, so cylindrical faces
        /// fall back to the mesh code 7.
        /// </summary>
        private static void WriteFaces(BinaryWriter writer,
                                       List<IWarpFace> faces)
        {
            List<WarpCurveType> supportedCurveTypes = new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
            List<WarpFaceType> supportedFaceTypes = new List<WarpFaceType>() { WarpFaceType.PLANAR};

            writer.Write(faces.Count);
            foreach(var face in faces)
            {
                var processAsMesh = !supportedFaceTypes.Contains(face.Type) || face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type)));

                if (!processAsMesh)
                {
                    writer.Write((int)face.Type);

                    if (face is WarpPlanarFace planarFace)
                    {
                        WriteXYZ(writer, planarFace.Normal);
                    }
                    writer.Write(face.Loops.Count);
                    foreach (var loop in face.Loops)
                    {
                        writer.Write(loop.Curves.Count);
                        foreach (var curve in loop.Curves)
                        {
                            var curveType = (int)curve.Type;
                            writer.Write(curveType);
                            if (curve.IsBound)
                            {
                                writer.Write((int)1);
                            }
                            else
                            {
                                writer.Write((int)2);    // Unbound FALSE
                            }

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
                else
                {
                    writer.Write((int)7);
                    if (face.Mesh == null)
                    {
                        writer.Write((int)0);   // number of verts
                        writer.Write((int)0);   // number of triangles 
                        continue;
                    }
                    writer.Write(face.Mesh.Vertices.Count);   // number of verts
                    foreach (var vert in face.Mesh.Vertices)
                        WriteXYZ(writer, vert);

                    writer.Write(face.Mesh.Triangles.Count);   // number of triangles 
                    foreach (var tri in face.Mesh.Triangles)
                    {
                        foreach (var index in tri.Indices)
                            writer.Write((int)index);
                    }
                }
            }
        }

        /// <summary>
        /// Writes each photometric definition and records its 1-based position in indexDict under
        /// its Guid. Luminaire instances later write that position to point back at their
        /// definition.
        /// </summary>
        private static void WritePhotometricDefinitions(List<WarpPhotometricData> photometricData,
                                                        Dictionary<Guid, int> indexDict,
                                                        BinaryWriter writer)
        {
            
            writer.Write(photometricData.Count);

            int counter = 1;
            foreach (var photometricDefinition in photometricData)
            {
                // Each luminaire face must have exactly four vertices; WriteLuminaireFace throws
                // otherwise, partway through the file.
                writer.Write(photometricDefinition.Faces.Length);
                foreach (var face in photometricDefinition.Faces)
                {
                    WriteLuminaireFace(writer, face);
                }
                
                // A null IES path is written as an empty quoted string, so the two quote bytes are
                // still there for the reader.
                WriteString(writer, photometricDefinition.IESFilepath??"");
                writer.Write(photometricDefinition.PhotometricType);

                writer.Write(photometricDefinition.ThetaAngles.Length);
                foreach (var theta in photometricDefinition.ThetaAngles)
                {
                    writer.Write(theta);
                }

                writer.Write(photometricDefinition.PsiAngles.Length);
                foreach (var psi in photometricDefinition.PsiAngles)
                {
                    writer.Write(psi);
                }

                // The intensity table must hold one value per angle pair. For example, 37 theta
                // angles and 5 psi angles need 185 values. The check runs after the angles are
                // written, so when it throws, the file already holds this definition's earlier
                // fields.
                if (photometricDefinition.LuminousIntensityData.Length != photometricDefinition.PsiAngles.Length*photometricDefinition.ThetaAngles.Length)
                {
                    throw new InvalidIntensityValuesException($"Intensity Array length of " +
                        $"{photometricDefinition.LuminousIntensityData.Length} should be " +
                        $"{photometricDefinition.PsiAngles.Length*photometricDefinition.ThetaAngles.Length}.");
                }
                foreach (var intensity in photometricDefinition.LuminousIntensityData)
                {
                    writer.Write(intensity);
                }

                // A repeated Guid overwrites its entry, so instances refer to the later
                // definition's position.
                indexDict[photometricDefinition.Guid] = counter;
                counter++;
            }
        }

        /// <summary>
        /// Writes one record per photometry instance of each luminaire instance: the definition
        /// index, the combined transform, and the instance's light loss factor. An instance whose
        /// definition Guid is missing from the definitions throws KeyNotFoundException.
        /// </summary>
        private static void WritePhotometricInstances(List<WarpLuminaireInstance> luminaireInstances,
                                                      List<WarpLuminaireDefinition> luminaireDefinitions,
                                                      Dictionary<Guid, int> indexDict,
                                                      BinaryWriter writer)
        {
            // ToDictionary throws ArgumentException if two luminaire definitions share a Guid.
            var definitionDict = luminaireDefinitions.ToDictionary(x => x.Guid, x => x);

            // When every definition has exactly one photometry instance, the record count equals
            // the luminaire count. Otherwise the counts are summed per instance. For example,
            // three luminaires whose definitions have 1, 2 and 1 photometry instances give 4
            // records.
            var oneEachGuid = luminaireDefinitions.All(x => x.PhotometryInstances.Count == 1);

            if (oneEachGuid)
            {
                writer.Write(luminaireInstances.Count);
            }
            else
            {
                var numPhotometry = 0;
                foreach(var instance in luminaireInstances)
                {
                    var definition = definitionDict[instance.LuminaireDefinitionGuid];
                    numPhotometry += definition.PhotometryInstances.Count;
                }
                writer.Write(numPhotometry);
            }

            foreach (var instance in luminaireInstances)
            {
                var definiton = definitionDict[instance.LuminaireDefinitionGuid];
                foreach (var photometricInstance in definiton.PhotometryInstances)
                {
                    // The Guid must have been recorded by WritePhotometricDefinitions; otherwise
                    // the lookup throws KeyNotFoundException.
                    writer.Write(indexDict[photometricInstance.PhotometryGuid]);
                    // The luminaire's placement is combined with the photometry instance's own
                    // transform through Multiply. Instances added by validation set only a Guid,
                    // so they use whatever transform WarpPhotometryInstance starts with.
                    WriteTransformMatrix(writer, instance.Transform.Multiply(photometricInstance.Transform));
                    writer.Write(instance.LLF);
                }
            }
        }

        private static void WriteLuminaireFace(BinaryWriter writer,
                                               WarpLuminaireFace face)
        {
            // A luminaire face is always four points, 48 bytes, with no count in front. Any other
            // vertex count throws.
            if (face.Verts.Length == 4)
            {
                WriteXYZ(writer, face.Verts[0]);
                WriteXYZ(writer, face.Verts[1]);
                WriteXYZ(writer, face.Verts[2]);
                WriteXYZ(writer, face.Verts[3]);
            }
            else
            {
                throw new InvalidLuminaireFaceException($"Luminaire face has {face.Verts.Length} vertices.");
            }

        }

        /// <summary>
        /// A transform is 48 bytes: the X, Y and Z basis vectors, then the origin.
        /// </summary>
        private static void WriteTransformMatrix(BinaryWriter writer,
                                                       WarpTransform transform)
        {
            WriteXYZ(writer, transform.BasisX);
            WriteXYZ(writer, transform.BasisY);
            WriteXYZ(writer, transform.BasisZ);
            WriteXYZ(writer, transform.Origin);
        }

        /// <summary>
        /// Writes the calc type as a quoted name string instead of an int.
        /// </summary>
        private static void WriteCalcType(BinaryWriter writer,
                                         GridCalcType type)
        {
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
        /// Returns false for a null document or for the first luminaire definition without
        /// photometry that has no catalog match. Definitions without photometry instances get one
        /// pointing at the first photometry definition whose catalog matches, ignoring case and
        /// surrounding spaces. These additions stay on the document even when a later definition
        /// fails.
        /// </summary>
        private static bool ValidateWarpDesignerDocument(WarpDesignerDocument document)
        {
            if (document == null)
                return false;
            
            foreach (var definition in document.LuminaireDefinitions)
            {
                if (definition.PhotometryInstances.Count == 0)
                {
                    // Example: a definition catalog " ABC-1 " matches a photometry catalog
                    // "abc-1". If several photometry definitions match, the first one in the list
                    // is used.
                    var photometry = document.PhotometryDefinitions.FirstOrDefault(x => x.Catalog.Trim().ToLower() == definition.Catalog.Trim().ToLower());

                    if (photometry == null)
                    {
                        Log.Warning("No photometry found for luminaire definition " + definition.Catalog);
                        return false;
                    }

                    definition.PhotometryInstances.Add(new WarpPhotometryInstance { PhotometryGuid = photometry.Guid });
                }
            }

            return true;
        }

        private static BinaryWriter CreateBinaryWriter(string directory, string filename)
        {
            // The file name is the given name plus ".bin", placed directly in the directory.
            var binaryFilesPath = Path.Combine(directory, filename+".bin");

            if (File.Exists(binaryFilesPath))
            {
                File.Delete(binaryFilesPath);
            }

            // FileMode.Create makes a new, empty file. The caller owns the returned writer and
            // must dispose it, which also closes this stream.
            return new BinaryWriter(new FileStream(binaryFilesPath, FileMode.Create));
        }
    }
}
