/*
 * Serializes a Revit document model or a Designer document model into line-oriented text files in
 * a given directory, one file per section: Geometry, Materials and SpatialElements for Revit, and
 * LuminaireData, CalcGridData and LocalizedCalcData for Designer. Each public entry point checks
 * its inputs, then calls private section writers. Each writer opens a fresh .txt through
 * CreateStreamWriter and puts a count line before every repeated block, so a reader has to consume
 * the lines in exactly the order they are written. Shared helpers write vectors as float triples
 * in angle brackets, transforms as four vectors, and faces either as curve loops or as triangle
 * meshes. For luminaires, the photometric definitions must be written first because they fill the
 * GUID-to-index map that the instance writer reads.
 */
using Serilog;
using Turbolift.EngineClasses;
using Turbolift.Exceptions;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public static class ToEnginePlainText
    {
        /// <summary>
        /// Returns without creating any file if the directory does not exist or the document is
        /// null. Otherwise it writes Geometry.txt, Materials.txt and SpatialElements.txt in that
        /// order, replacing any files with those names.
        /// </summary>
        public static void WriteRevitEngineInputTextFiles(WarpRevitDocument warpRevitDocument, string directory)
        {
            if (!Directory.Exists(directory) || warpRevitDocument == null) return;

            WriteGeometryInputFile(warpRevitDocument, directory);
            WriteMaterialsInputFile(warpRevitDocument, directory);

            WriteSpatialElementsFile(warpRevitDocument, directory);
        }
        
        /// <summary>
        /// Returns silently on a missing directory or a null document. LuminaireData is written
        /// first, so an exception it throws for bad photometry or a bad luminaire face stops the
        /// call before CalcGridData and LocalizedCalcData are written.
        /// </summary>
        public static void WriteDesignerEngineInputTextFiles(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            if (!Directory.Exists(directory) || warpDesignerDocument == null) return;
            
            WriteLuminaireEngineInputTextFiles(warpDesignerDocument, directory);
            WriteCalcGridEngineInputTextFiles(warpDesignerDocument, directory);
            
            // With no faces, the localized calc file is not written at all. Instead any existing
            // copy is removed, so no leftover file from an earlier write sits beside the freshly
            // written ones.
            if (warpDesignerDocument.Faces.Count > 0)
            {
                WriteLocalizedCalcsFile(warpDesignerDocument, directory);
            }
            else
            {
                // This name must match the path that CreateStreamWriter builds for
                // "LocalizedCalcData", which is the directory plus the name plus ".txt".
                var filePath = Path.Combine(directory, "LocalizedCalcData.txt");
                if (File.Exists(filePath)) File.Delete(filePath);
            }
        }

        #region WriteRevitInputFiles

        /*
         * Write a geometry input file that has the required materials from all the elements
         *      - Adjust the material IDs to be ASSIGNED
        */
        private static void WriteGeometryInputFile(WarpRevitDocument warpRevitDocument, string directory)
        {
            // The using declaration disposes the writer when the method ends, which flushes and
            // closes Geometry.txt.
            using var writer = CreateStreamWriter(directory, "Geometry");
            WriteGeometryInputFile_ToStream(warpRevitDocument, writer);
        }

        /// <summary>
        /// Layout: a [Global Settings] header with the metadata lines, a [Levels] header with a
        /// count line and one line per level, then [Geometry] with a combined count line. All
        /// definitions are written before all elements, and both use the same WriteElement block.
        /// </summary>
        private static void WriteGeometryInputFile_ToStream(WarpRevitDocument warpRevitDocument,
            StreamWriter writer)
        {
            // Write Globals
            writer.WriteLine("[Global Settings]");
            WriteMetadata(warpRevitDocument.Metadata, writer);

            // Write Levels
            writer.WriteLine("[Levels]");
            writer.WriteLine($"[Count: {warpRevitDocument.Levels.Count}]");
            foreach (var level in warpRevitDocument.Levels) WriteLevel(writer, level);

            // Write Elements
            writer.WriteLine("[Geometry]");
            var definitionCount = warpRevitDocument.ElementDefinitions.Count;
            var instanceCount = warpRevitDocument.Elements.Count;
            // The first number on the line is the sum of both groups. For example, 3 definitions
            // and 10 elements give "13 [Count: 3 Definitions, 10 Elements]".
            var totalTypeCount = definitionCount + instanceCount;
            writer.WriteLine($"{totalTypeCount} [Count: {definitionCount} Definitions, {instanceCount} Elements]");
            writer.WriteLine("[Definitions]");
            foreach (var element in warpRevitDocument.ElementDefinitions) WriteElement(writer, element);

            writer.WriteLine("[Elements]");
            foreach (var element in warpRevitDocument.Elements) WriteElement(writer, element);
        }

        /*
         * Materials Input File:
         * Save our own Material library that works off of our material ID schema (so we can sort by Building Category)
         * Save the default material (Concrete + 99)
         * The engine has a library of materials that correspond to those same IDs that you don't need to send
         * Just send the warp materials that are required for the project.
         */
        private static void WriteMaterialsInputFile(WarpRevitDocument warpRevitDocument, string directory)
        {
            // Only the project's own materials and one default are written here.
            using var writer = CreateStreamWriter(directory, "Materials");
            writer.WriteLine("[Materials]");
            // NOTE: Add 1 to the end for the default material.
            writer.WriteLine($"{warpRevitDocument.Materials.Count() + 1} [Count]");
            // Count() is the LINQ extension, so Materials is enumerated once for the count and
            // again for this loop.
            foreach (var material in warpRevitDocument.Materials) WriteMaterial(writer, material);

            // The default is just Concrete and 99% Reflectance and 0% Transmittance
            WriteMaterial(writer, WarpUtilities.DefaultMaterial);
        }

        /*
         * Write a spatial element input file
         * The plan is we just send the bounding box to the Engine and that can actually return an immutable room
         * object that has everything the engine needs to keep track of the room within the scene
         */
        private static void WriteSpatialElementsFile(WarpRevitDocument warpRevitDocument, string directory)
        {
            // Unlike the other files, this one has no header line. Its first line is just the
            // number of spatial element blocks that follow.
            using var writer = CreateStreamWriter(directory, "SpatialElements");
            writer.WriteLine($"{warpRevitDocument.SpatialElements.Count()}");
            foreach (var element in warpRevitDocument.SpatialElements) WriteSpatialElement(writer, element);
        }
        #endregion

        #region WriteDesignerInputFiles

        /*
         * This method does NOT use the WarpMaterial objects
         */
        private static void WriteCalcGridEngineInputTextFiles(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            // Layout: "Designer", the version, three summary lines (total points, largest vertex
            // count in one grid, grid count), then one block per grid.
            using var writer = CreateStreamWriter(directory, "CalcGridData");
            writer.WriteLine("Designer");
            writer.WriteLine(warpDesignerDocument.Version);

            // The empty case has its own early return because Max on an empty sequence throws
            // InvalidOperationException. The three summary lines are still written, with zeros.
            if (warpDesignerDocument.CalcGrids.Count == 0)
            {
                writer.WriteLine("0     [Total # Points]");
                writer.WriteLine("0     [Max # Verts in Single Grid]");
                writer.WriteLine("0     [Total # Grids]");
                return;
            }

            // Points are summed over all grids and vertices are maximized over all grids. For
            // example, grids with 100 and 50 points and 4 and 6 vertices give 150 and 6.
            writer.WriteLine($"{warpDesignerDocument.CalcGrids.Sum(x => x.CalcPoints.Length)}     [Total # Points]");
            writer.WriteLine($"{warpDesignerDocument.CalcGrids.Max(x => x.Verts.Length)}     [Max # Verts in Single Grid]");
            writer.WriteLine($"{warpDesignerDocument.CalcGrids.Count}     [Total # Grids]");

            // Grid numbers are 1-based and written next to the grid's Guid in brackets.
            var gridIndex = 1;
            foreach (var grid in warpDesignerDocument.CalcGrids)
            {
                writer.WriteLine($"{gridIndex++}     [{grid.Guid}]");
                // The boundary type is translated through EngineInterop.MapBoundaryType and
                // written as its integer value.
                writer.WriteLine((int)EngineInterop.MapBoundaryType(grid.BoundaryType));

                writer.WriteLine(grid.Verts.Length);
                foreach (var vert in grid.Verts) WriteXYZ(writer, vert);

                // The calc type is written only inside this bracketed marker line, followed by the
                // grid normal.
                writer.WriteLine($"[{grid.CalcType} Calc Type]");
                WriteXYZ(writer, grid.Normal);

                writer.WriteLine(grid.CalcPoints.Length);
                // A zero count is followed by an extra marker line, so an empty grid block has one
                // more line than its count suggests. The photometric writer uses the same
                // convention.
                if (grid.CalcPoints.Length == 0) writer.WriteLine("[Empty Calc Points]");

                foreach (var calcPoint in grid.CalcPoints)
                    WriteXYZ(writer, calcPoint.Location);
            }
        }

        /**
         * Each WarpLuminaireDefinition has a list of WarpPhotometryInstances which have a GUID
         * We want to create a dictionary of each of these GUIDs to a new numeric index
         * We also need to create a dictionary of each of these GUIDs to the WarpLuminaireInstances that use each one
         * We start with the definition guids for each warpluminaire instance, and map it to the photometry instances
         *
         * Then we can go through the photometric datasets and write the numeric index out with the translated transform matrices
         *
         * WarpLuminaireInstance --> WarpLuminaireDef, then through dictionary to list of WarpPhotometryInstance --> dictionary --> numeric index
        */
        private static void WriteLuminaireEngineInputTextFiles(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            // The file holds "Designer", the version, the photometric definitions block and then
            // the instance block.
            using var writer = CreateStreamWriter(directory, "LuminaireData");
            writer.WriteLine("Designer");
            writer.WriteLine(warpDesignerDocument.Version);

            // This creates a dictionary of the unique GUIDs of the photometric data to our index numbers starting at 1
            // Then it writes out each of the photometric definitions in order of the indexes
            var indexDict = new Dictionary<Guid, int>();
            // indexDict starts empty and is filled here. WritePhotometricInstances reads it next,
            // so swapping the two calls would make every index lookup fail with
            // KeyNotFoundException.
            WritePhotometricDefinitions(warpDesignerDocument.PhotometryDefinitions, indexDict, writer);

            // This goes through each luminaire instance and writes out each index number as necessary with the numeric index
            // that refers to the photometric definition written out previously.
            WritePhotometricInstances(warpDesignerDocument.LuminaireInstances, warpDesignerDocument.LuminaireDefinitions, indexDict, writer);
        }

        /// <summary>
        /// Called only when the document has at least one face. The file is "Designer", the
        /// version, then the WriteFaces block.
        /// </summary>
        private static void WriteLocalizedCalcsFile(WarpDesignerDocument warpDesignerDocument, string directory)
        {
            using var writer = CreateStreamWriter(directory, "LocalizedCalcData");
            writer.WriteLine("Designer");
            writer.WriteLine(warpDesignerDocument.Version);

            WriteFaces(writer, warpDesignerDocument.Faces);
        }

        #endregion

        #region BasicWriteFunctions

        /// <summary>
        /// Writes seven fixed lines in order: "Revit", the version, the title, the calc mode, the
        /// units, the debug flag, and then the two labelled extents. Any calc mode other than
        /// DIRECT is written as 2 [Full], and any debug flag other than DEBUG as 2 [Release].
        /// </summary>
        private static void WriteMetadata(WarpRevitDocumentMetadata metadata, StreamWriter writer)
        {
            writer.WriteLine($"Revit");
            writer.WriteLine($"{metadata.Version}");
            writer.WriteLine($"{metadata.Title}");
            if (metadata.CalcMode == WarpCalcMode.DIRECT)
                writer.WriteLine($"1 [Direct]");
            else
                writer.WriteLine($"2 [Full]");

            // Units other than feet or meters are written as metric (2), as the binary writer does.
            if (metadata.Units == WarpUnits.FEET)
                writer.WriteLine($"1 [Feet]");
            else if (metadata.Units == WarpUnits.METERS)
                writer.WriteLine($"2 [Meters]");
            else
                writer.WriteLine($"2 [Other Metric]");

            if (metadata.DebugFlag == WarpDebugFlag.DEBUG)
                writer.WriteLine($"1 [Debug]");
            else
                writer.WriteLine($"2 [Release]");
            
            // Each extents label is followed by one vector line, so the extents take four lines in
            // total.
            writer.WriteLine($"[Min Extents]");
            WriteXYZ(writer, metadata.MinExtents);
            writer.WriteLine($"[Max Extents]");
            WriteXYZ(writer, metadata.MaxExtents);

        }

        /// <summary>
        /// Each component is cast to float before formatting, so doubles lose precision.
        /// Interpolation uses the current culture, so the decimal separator follows the thread's
        /// culture.
        /// </summary>
        private static void WriteXYZ(StreamWriter writer, WarpXYZ xyz)
        {
            writer.WriteLine($"<{(float)xyz.X},{(float)xyz.Y},{(float)xyz.Z}>");
        }

        /// <summary>
        /// The bracketed id is the vertex's 0-based position in its mesh, and the triangle lines
        /// written later refer to vertices by that id.
        /// </summary>
        private static void WriteXYZWithID(StreamWriter writer, WarpXYZ xyz, int id)
        {
            writer.WriteLine($"[{id}] <{(float)xyz.X},{(float)xyz.Y},{(float)xyz.Z}>");
        }

        private static void WriteLevel(StreamWriter writer, WarpLevel warpLevel)
        {
            // The Revit id is cast to int and the elevation to float, both on one labelled line.
            writer.WriteLine($"ID: {(int)warpLevel.RevitId}, Elevation: {(float)warpLevel.Elevation}");
        }

        /// <summary>
        /// Per element: id, level id, a room-bounding line ("true: 1" or "false: 0"), then a solids
        /// section, an [Instances] section and a [Mesh] section. Each section starts with its
        /// count.
        /// </summary>
        private static void WriteElement(StreamWriter writer, WarpElement warpElement)
        {
            writer.WriteLine((int)warpElement.Id);
            writer.WriteLine((int)warpElement.RevitLevelId);
            writer.WriteLine(
                $"{(warpElement.IsRoomBounding ? "true" : "false")}: {(warpElement.IsRoomBounding ? "1" : "0")}");

            #region Solids

            writer.WriteLine($"{warpElement.Geometries.Solids.Count}");
            foreach (var solid in warpElement.Geometries.Solids)
            {
                writer.WriteLine($"{solid.Faces.Count}");
                foreach (var face in solid.Faces)
                {
                    // Every solid face starts with its Revit material id, whether it is later
                    // written with curve loops or as a mesh.
                    writer.WriteLine((int)face.RevitMaterialId);
                    // These lists are rebuilt for every face. A face is written with curve loops
                    // only if it is planar or cylindrical and every curve in every loop is a line,
                    // arc or ellipse. For example, a planar face with a single curve of any other
                    // type falls through to the mesh branch.
                    var supportedCurveTypes =
                        new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
                    var supportedFaceTypes = new List<WarpFaceType>()
                        { WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };

                    if (supportedFaceTypes.Contains(face.Type) &&
                        !face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type))))
                    {
                        writer.WriteLine((int)face.Type);
                        // Planar faces carry their normal. Cylindrical faces get only a marker
                        // line, with no axis or radius data.
                        if (face is WarpPlanarFace planarFace)
                        {
                            writer.WriteLine("[Planar Face]");
                            WriteXYZ(writer, planarFace.Normal);
                        }
                        else
                        {
                            writer.WriteLine("[Cylindrical Face]");
                        }

                        writer.WriteLine($"{face.Loops.Count}");
                        foreach (var loop in face.Loops)
                        {
                            writer.WriteLine($"{loop.Curves.Count}");
                            foreach (var curve in loop.Curves)
                            {
                                var curveType = (int)curve.Type;
                                writer.WriteLine($"{curveType}");
                                // Every curve writes its type and then a bound flag: 1 for bound,
                                // 2 for unbound.
                                if (curve.IsBound)
                                    writer.WriteLine("1");
                                else
                                    writer.WriteLine("2");
                                if (curve is WarpLine line)
                                {
                                    writer.WriteLine($"[Line]");
                                    // An unbound line writes no points at all. Arcs and ellipses
                                    // always write their defining data, and add start and end
                                    // points only when bound.
                                    if (line.IsBound)
                                    {
                                        WriteXYZ(writer, line.StartPoint);
                                        WriteXYZ(writer, line.EndPoint);
                                    }
                                }
                                else if (curve is WarpArc arc)
                                {
                                    writer.WriteLine($"[Arc]");
                                    WriteXYZ(writer, arc.Center);
                                    writer.WriteLine((float)arc.Radius);
                                    WriteXYZ(writer, arc.Normal);
                                    if (arc.IsBound)
                                    {
                                        WriteXYZ(writer, arc.StartPoint);
                                        WriteXYZ(writer, arc.EndPoint);
                                    }
                                }
                                else if (curve is WarpEllipse ellipse)
                                {
                                    writer.WriteLine($"[Ellipse]");
                                    WriteXYZ(writer, ellipse.Center);
                                    WriteXYZ(writer, ellipse.Normal);
                                    WriteXYZ(writer, ellipse.XDirection);
                                    WriteXYZ(writer, ellipse.YDirection);
                                    // The two radii come after the four vectors, each cast to
                                    // float on its own line.
                                    writer.WriteLine($"{(float)ellipse.RadiusX}");
                                    writer.WriteLine($"{(float)ellipse.RadiusY}");
                                    if (ellipse.IsBound)
                                    {
                                        WriteXYZ(writer, ellipse.StartPoint);
                                        WriteXYZ(writer, ellipse.EndPoint);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Faces that fail the support test are written with the MESH type value
                        // instead of their own type.
                        writer.WriteLine($"{(int)WarpFaceType.MESH}");
                        writer.WriteLine("[Mesh Face]");
                        // A face with no mesh writes two zero lines in place of the vertex and
                        // triangle counts, without the [Verts] and [Triangles] markers.
                        if (face.Mesh == null)
                        {
                            // Write out fake 
                            writer.WriteLine($"{0}");
                            writer.WriteLine($"{0}");
                        }
                        else
                        {
                            int i = 0;
                            writer.WriteLine("[Verts]");
                            writer.WriteLine($"{face.Mesh.Vertices.Count}");
                            foreach (var vert in face.Mesh.Vertices)
                            {
                                WriteXYZWithID(writer, vert, i++);
                            }

                            // The counter restarts so that triangle lines are numbered from 0,
                            // separately from the vertex ids.
                            i = 0;
                            writer.WriteLine($"[Triangles]");
                            writer.WriteLine($"{face.Mesh.Triangles.Count}");
                            foreach (var tri in face.Mesh.Triangles)
                            {
                                // A triangle's vertex indices are joined with commas. For example,
                                // a triangle on vertices 0, 2 and 5 at position 3 is written "[3]
                                // 0,2,5".
                                string triIndices = string.Join(",", tri.Indices);
                                writer.WriteLine($"[{i++}] {triIndices}");
                            }
                        }
                    }
                }
            }

            // Each instance is its symbol id followed by the four vector lines of its transform.
            writer.WriteLine("[Instances]");
            writer.WriteLine(warpElement.Geometries.Instances.Count);
            foreach (var instance in warpElement.Geometries.Instances)
            {
                writer.WriteLine(instance.SymbolId);
                WriteTransformMatrix(writer, instance.Transform);
            }

            // Element-level meshes use the same vertex and triangle lines as face meshes, but put
            // the material id first and have no [Verts] or [Triangles] markers.
            writer.WriteLine("[Mesh]");
            writer.WriteLine(warpElement.Geometries.Meshes.Count);
            foreach (var mesh in warpElement.Geometries.Meshes)
            {
                int i = 0;
                writer.WriteLine(mesh.RevitMaterialId);
                writer.WriteLine(mesh.Vertices.Count);
                foreach (var vert in mesh.Vertices)
                {
                    WriteXYZWithID(writer, vert, i++);
                }

                i = 0;
                writer.WriteLine(mesh.Triangles.Count);
                foreach (var tri in mesh.Triangles)
                {
                    string triIndices = string.Join(",", tri.Indices);
                    writer.WriteLine($"[{i++}] {triIndices}");
                }
            }

            #endregion
        }

        /// <summary>
        /// Writes four lines: the id, the kind (1 for reflectance, 2 for RGB), the value for that
        /// kind, and a transmittance pair.
        /// </summary>
        private static void WriteMaterial(StreamWriter writer, WarpMaterial material)
        {
            // The default material has no Revit id and is written with the no-material sentinel.
            writer.WriteLine((int)(material.RevitId ?? EngineHelpers.DefaultMaterialID));
            // When Reflectance is absent, Color is dereferenced with the null-forgiving operator.
            // The RGB branch therefore expects Color to be set whenever Reflectance is null.
            var type = (material.Reflectance.HasValue) ? "1 [Reflectance]" : "2 [RGB]";
            writer.WriteLine(type);

            if (material.Reflectance.HasValue)
            {
                writer.WriteLine((float)material.Reflectance.Value);
            }
            else
            {
                writer.WriteLine($"{(int)material.Color!.Red}R, {(int)material.Color.Green}G, {(int)material.Color.Blue}B");
            }

            if (material.Transmittance.HasValue)
            {
                if (material.IsImagePreserving)
                {
                    // Transmittance is scaled by 100 and truncated by the int cast.
                    // Image-preserving materials put it in the second slot, others in the first.
                    // For example, 0.25 gives "0,25" or "25,0".
                    writer.WriteLine($"0,{(int)(material.Transmittance.Value * 100)}");
                }
                else
                {
                    writer.WriteLine($"{(int)(material.Transmittance.Value * 100)},0");
                }
            }
            else
            {
                // Without transmittance, Transparency is written as-is into the second slot, with
                // no scaling.
                writer.WriteLine($"0,{material.Transparency}");
            }
        }

        /// <summary>
        /// Writes the id, name, number, level id and type as raw lines, then the bounding box min
        /// and max, then a faces block.
        /// </summary>
        private static void WriteSpatialElement(StreamWriter writer, WarpSpatialElement warpSpatialElement)
        {
            writer.WriteLine(warpSpatialElement.Id); // ID from Revit
            writer.WriteLine(warpSpatialElement.Name); // Name
            writer.WriteLine(warpSpatialElement.Number); // Number
            writer.WriteLine(warpSpatialElement.RevitLevelId); // Level ID
            writer.WriteLine(warpSpatialElement.Type); // Type
            WriteXYZ(writer, warpSpatialElement.BoundingBox.Min);
            WriteXYZ(writer, warpSpatialElement.BoundingBox.Max);
            if (warpSpatialElement.Faces.Count > 0)
            {
                WriteFaces(writer, warpSpatialElement.Faces);
            }
            else
            {
                // WriteFaces on an empty list would also write just its count, so this branch
                // produces the same single "0" line.
                writer.WriteLine(0);
            }
        }

        /// <summary>
        /// Uses the same per-face layout as the solid faces in WriteElement, but with no material
        /// id line. Only planar faces qualify for curve loops, so cylindrical faces are written as
        /// meshes here.
        /// </summary>
        private static void WriteFaces(StreamWriter writer, List<IWarpFace> faces)
        {
            var supportedCurveTypes =
                new List<WarpCurveType>() { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };

            var supportedFaceTypes = new List<WarpFaceType>() { WarpFaceType.PLANAR };

            writer.WriteLine($"{faces.Count}");

            foreach (var face in faces)
            {
                if (supportedFaceTypes.Contains(face.Type) &&
                    !face.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type))))
                {
                    writer.WriteLine((int)face.Type);
                    if (face is WarpPlanarFace planarFace)
                    {
                        writer.WriteLine("[Planar Face]");
                        WriteXYZ(writer, planarFace.Normal);
                    }
                    else
                    {
                        writer.WriteLine("[Cylindrical Face]");
                    }

                    writer.WriteLine($"{face.Loops.Count}");
                    foreach (var loop in face.Loops)
                    {
                        writer.WriteLine($"{loop.Curves.Count}");
                        foreach (var curve in loop.Curves)
                        {
                            var curveType = (int)curve.Type;
                            writer.WriteLine($"{curveType}");
                            if (curve.IsBound)
                                writer.WriteLine("1");
                            else
                                writer.WriteLine("2");
                            if (curve is WarpLine line)
                            {
                                writer.WriteLine($"[Line]");
                                if (line.IsBound)
                                {
                                    WriteXYZ(writer, line.StartPoint);
                                    WriteXYZ(writer, line.EndPoint);
                                }
                            }
                            else if (curve is WarpArc arc)
                            {
                                writer.WriteLine($"[Arc]");
                                WriteXYZ(writer, arc.Center);
                                writer.WriteLine((float)arc.Radius);
                                WriteXYZ(writer, arc.Normal);
                                if (arc.IsBound)
                                {
                                    WriteXYZ(writer, arc.StartPoint);
                                    WriteXYZ(writer, arc.EndPoint);
                                }
                            }
                            else if (curve is WarpEllipse ellipse)
                            {
                                writer.WriteLine($"[Ellipse]");
                                WriteXYZ(writer, ellipse.Center);
                                WriteXYZ(writer, ellipse.Normal);
                                WriteXYZ(writer, ellipse.XDirection);
                                WriteXYZ(writer, ellipse.YDirection);
                                writer.WriteLine($"{(float)ellipse.RadiusX}");
                                writer.WriteLine($"{(float)ellipse.RadiusY}");
                                if (ellipse.IsBound)
                                {
                                    WriteXYZ(writer, ellipse.StartPoint);
                                    WriteXYZ(writer, ellipse.EndPoint);
                                }
                            }
                        }
                    }
                }
                else
                {
                    writer.WriteLine($"{(int)WarpFaceType.MESH}");
                    writer.WriteLine("[Mesh Face]");
                    // A null mesh writes the same two zero lines as in WriteElement.
                    if (face.Mesh == null)
                    {
                        // Write out fake 
                        writer.WriteLine($"{0}");
                        writer.WriteLine($"{0}");
                    }
                    else
                    {
                        int i = 0;
                        writer.WriteLine("[Verts]");
                        writer.WriteLine($"{face.Mesh.Vertices.Count}");
                        foreach (var vert in face.Mesh.Vertices)
                        {
                            WriteXYZWithID(writer, vert, i++);
                        }

                        i = 0;
                        writer.WriteLine($"[Triangles]");
                        writer.WriteLine($"{face.Mesh.Triangles.Count}");
                        foreach (var tri in face.Mesh.Triangles)
                        {
                            string triIndices = string.Join(",", tri.Indices);
                            writer.WriteLine($"[{i++}] {triIndices}");
                        }
                    }
                }
            }
        }

        /*
         * Writes all photometric stuff first
         * Each write starts with the index as we mapped from WarpPhotometryInstances to GUIDs.
         * It's mostly done to match and leave room for better timing.
        */
        private static void WritePhotometricDefinitions(List<WarpPhotometricData> photometricData, Dictionary<Guid, int> indexDict, StreamWriter writer)
        {
            // First we just write the photometric data out
            writer.WriteLine(photometricData.Count);
            // Indices are 1-based and follow list order. Each one is stored only after its
            // definition's block is complete, so a duplicate Guid overwrites the earlier entry and
            // the later index wins.
            var index = 1;
            foreach (var definition in photometricData)
            {
                // First write out the guid of the photometric definition
                writer.WriteLine($"[{definition.Guid}]");

                // Then We just write out all the info from the luminaire definition as we are used to
                writer.WriteLine(definition.Faces.Length);
                if (definition.Faces.Length == 0) writer.WriteLine("[Empty Faces]");

                // Luminaire faces have no per-face count line. Each face is always exactly four
                // vector lines.
                foreach (var face in definition.Faces)
                    WriteLuminaireFace(writer, face);

                // The IES file path and the photometric type are written as plain lines between
                // the faces and the angle arrays.
                writer.WriteLine(definition.IESFilepath);
                writer.WriteLine(definition.PhotometricType);
                writer.WriteLine(definition.ThetaAngles.Length);
                if (definition.ThetaAngles.Length == 0) writer.WriteLine("[Empty Theta Angles]");

                foreach (var theta in definition.ThetaAngles)
                    writer.WriteLine(theta);

                writer.WriteLine(definition.PsiAngles.Length);
                if (definition.PsiAngles.Length == 0) writer.WriteLine("[Empty Psi Angles]");

                foreach (var psi in definition.PsiAngles)
                    writer.WriteLine(psi);

                // The intensity array must hold one value per psi and theta pair. For example, 3
                // psi and 37 theta angles need 111 values. The check runs after the angles are
                // written, so a mismatch throws InvalidIntensityValuesException and leaves the
                // file cut off at that point.
                if (definition.LuminousIntensityData.Length != definition.PsiAngles.Length * definition.ThetaAngles.Length)
                {
                    throw new InvalidIntensityValuesException($"Intensity Array length of " +
                                                              $"{definition.LuminousIntensityData.Length} should be {definition.PsiAngles.Length * definition.ThetaAngles.Length}.");
                }

                if (definition.LuminousIntensityData.Length == 0) writer.WriteLine("[Empty Luminous Intensity Data]");

                foreach (var lumIntensity in definition.LuminousIntensityData)
                    writer.WriteLine(lumIntensity);

                indexDict[definition.Guid] = index;
                index++;
            }
        }

        private static void WritePhotometricInstances(List<WarpLuminaireInstance> luminaireInstances, List<WarpLuminaireDefinition> luminaireDefinitions, Dictionary<Guid, int> indexDict, StreamWriter writer)
        {
            // ToDictionary throws ArgumentException if two luminaire definitions share a Guid.
            var luminaireDefDict = luminaireDefinitions.ToDictionary(x => x.Guid);
            // If all luminaire definitions map to 1 photometry instance, then we don't have to separate them out
            if (luminaireDefinitions.All(x => x.PhotometryInstances.Count == 1))
            {
                writer.WriteLine(luminaireInstances.Count);
            }
            else
            {
                var total = 0;
                foreach (var luminaireInstance in luminaireInstances)
                {
                    // An instance whose definition Guid is missing from the list throws
                    // KeyNotFoundException, both here and in the write loop.
                    total += luminaireDefDict[luminaireInstance.LuminaireDefinitionGuid].PhotometryInstances.Count;
                }
                writer.WriteLine(total);
            }
            foreach (var luminaireInstance in luminaireInstances)
            {
                // Then we need to write out each instance line by line
                // by combining our transform matrix with the photometry instance matrix for the combined get the index from indexDict
                // and then write out the index, then write out the combined matrix, but it needs to be translated like the others for the Revit Model.
                var luminaireDefinition = luminaireDefDict[luminaireInstance.LuminaireDefinitionGuid];
                foreach (var photometryInstance in luminaireDefinition.PhotometryInstances)
                {
                    // Each written entry starts with the 1-based photometry index from indexDict,
                    // then the photometry and definition Guids in brackets. A photometry Guid that
                    // was not among the written definitions throws KeyNotFoundException.
                    writer.WriteLine($"{indexDict[photometryInstance.PhotometryGuid]}     [{photometryInstance.PhotometryGuid} in {luminaireDefinition.Guid}]");

                    // The instance transform is multiplied by the photometry instance's transform,
                    // in that order, and the product is the only matrix written for the entry.
                    var matrix = luminaireInstance.Transform.Multiply(photometryInstance.Transform);
                    
                    WriteTransformMatrix(writer, matrix);
                    // The instance's LLF is written after the matrix, so it is repeated once for
                    // every photometry instance of a definition.
                    writer.WriteLine(luminaireInstance.LLF);
                }
            }
        }

        private static void WriteLuminaireFace(StreamWriter writer, WarpLuminaireFace face)
        {
            // Exactly four vertices are required. Any other count throws
            // InvalidLuminaireFaceException, after any earlier lines of the file have been
            // written.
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
        /// A transform takes four vector lines: BasisX, BasisY, BasisZ and then Origin.
        /// </summary>
        private static void WriteTransformMatrix(StreamWriter writer, WarpTransform transform)
        {
            WriteXYZ(writer, transform.BasisX);
            WriteXYZ(writer, transform.BasisY);
            WriteXYZ(writer, transform.BasisZ);
            WriteXYZ(writer, transform.Origin);
        }

        /// <summary>
        /// Builds the path as the directory plus the name plus ".txt", removes any existing file at
        /// that path, and returns a new writer from File.CreateText. The caller owns and disposes
        /// the writer.
        /// </summary>
        private static StreamWriter CreateStreamWriter(string directory, string filename)
        {
            // Use Path.Combine to create the file path
            var path = Path.Combine(directory, filename + ".txt");

            // If the file already exists, delete it first
            if (File.Exists(path)) File.Delete(path);

            return File.CreateText(path);
        }
        #endregion
    }
}
