using System;
using System.Collections.Generic;
using System.IO;
using Turbolift.WarpClasses;
using System.Linq;

namespace Turbolift
{
	public static class ToEnginePlainText
	{
		public static void WriteRevitEngineInputTextFiles( WarpRevitDocument warpRevitDocument, string directory )
		{
			// A missing folder or a null document writes nothing and leaves any existing files as
			// they are.
			if( !Directory.Exists( directory ) || warpRevitDocument == null )
			{
				// Nothing to do. Directory must exist, and document must be present.
			}
			else
			{
				// Write Geometry Text File
				WriteGeometryInputFile( warpRevitDocument, directory );

				// Write Materials Text File
				WriteMaterialsInputFile( warpRevitDocument, directory );

				// Write Spatial Elements Text File
				WriteSpatialElementsFile( warpRevitDocument, directory );
			}
		}

		public static void WriteDesignerEngineInputTextFiles( WarpDesignerDocument warpDesignerDocument, string directory )
		{
			if( !Directory.Exists( directory ) || warpDesignerDocument == null )
			{
				// Nothing to do. Directory must exist, and document must be present.
			}
			else
			{
				// Write Luminaire Data Text File
				WriteLuminaireEngineInputTextFiles( warpDesignerDocument, directory );

				// Write Calc Grid Data Text File
				WriteCalcGridEngineInputTextFiles( warpDesignerDocument, directory );

				// Write Localized Calc Data Text File
				if( warpDesignerDocument.Faces.Count > 0 )
				{
					WriteLocalizedCalcsFile( warpDesignerDocument, directory );
				}
				else
				{
					string filePath = Path.Combine( directory, "LocalizedCalcData.txt" );
					if( File.Exists( filePath ) )
					{
						File.Delete( filePath );
					}
				}
			}
		}

		private static void WriteGeometryInputFile( WarpRevitDocument warpRevitDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "Geometry" ) )
			{
				// Write Revit Data to Stream
				WriteGeometryInputFile_ToStream( warpRevitDocument, writer );
			}
		}

		private static void WriteGeometryInputFile_ToStream( WarpRevitDocument warpRevitDocument, StreamWriter writer )
		{
			// Write Global and Metadata Constants
			writer.WriteLine( "[Global Settings]" );
			WriteMetadata( warpRevitDocument.Metadata, writer );

			// Revit Levels
			writer.WriteLine( "[Levels]" );
			writer.WriteLine( "[Count: {0}]", warpRevitDocument.Levels.Count );
			foreach( WarpLevel warpLevel in warpRevitDocument.Levels )
			{
				WriteLevel( writer, warpLevel );
			}

			// Geometry
			writer.WriteLine( "[Geometry]" );
			int definitions = warpRevitDocument.ElementDefinitions.Count;
			int elements    = warpRevitDocument.Elements.Count;
			int total       = definitions + elements;
			// The total is written first, followed by its parts. Definitions and elements share
			// one element layout, and definitions come first.
			writer.WriteLine( $"{total} [Count: {definitions} Definitions, {elements} Elements]" );

			writer.WriteLine( "[Definitions]" );
			foreach( WarpElement warpElement in warpRevitDocument.ElementDefinitions )
			{
				WriteElement( writer, warpElement );
			}

			writer.WriteLine( "[Elements]" );
			foreach( WarpElement warpElement in warpRevitDocument.Elements )
			{
				WriteElement( writer, warpElement );
			}
		}

		private static void WriteMaterialsInputFile( WarpRevitDocument warpRevitDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "Materials" ) )
			{
				// Materials
				writer.WriteLine( "[Materials]" );
				// The count is one more than the list because the default material is always
				// appended last.
				writer.WriteLine( $"{warpRevitDocument.Materials.Count( ) + 1} [Count]" );

				foreach( WarpMaterial material in warpRevitDocument.Materials )
				{
					WriteMaterial( writer, material );
				}

				// And finally, add default material...
				WriteMaterial( writer, WarpUtilities.DefaultMaterial );
			}
		}

		private static void WriteSpatialElementsFile( WarpRevitDocument warpRevitDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "SpatialElements" ) )
			{
				// Spatial Elements
				writer.WriteLine( warpRevitDocument.SpatialElements.Count( ) );
				foreach( WarpSpatialElement warpSpatialElement in warpRevitDocument.SpatialElements )
				{
					WriteSpatialElement( writer, warpSpatialElement );
				}
			}
		}

		/// <summary>
		/// The header lines, the definitions and then the instances must keep this order, because
		/// instance records refer to the definition indices.
		/// </summary>
		private static void WriteLuminaireEngineInputTextFiles( WarpDesignerDocument warpDesignerDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "LuminaireData" ) )
			{
				// Write Designer metadata: document type, version
				writer.WriteLine( "Designer" );
				writer.WriteLine( warpDesignerDocument.Version );

				// Photometric Definitions
				Dictionary<Guid, int> indexDict = new Dictionary<Guid, int>( );
				WritePhotometricDefinitions( warpDesignerDocument.PhotometryDefinitions, indexDict, writer );

				// Photometric Instances
				WritePhotometricInstances( warpDesignerDocument.LuminaireInstances, warpDesignerDocument.LuminaireDefinitions, indexDict, writer );
			}
		}

		private static void WriteCalcGridEngineInputTextFiles( WarpDesignerDocument warpDesignerDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "CalcGridData" ) )
			{
				// Write Designer metadata: document type, version
				writer.WriteLine( "Designer" );
				writer.WriteLine( warpDesignerDocument.Version );

				// With no grids, the three header counts are still written as zero, because Sum
				// and Max would work on an empty sequence, and Max throws on one.
				if( warpDesignerDocument.CalcGrids.Count == 0 )
				{
					//There are no grids
					writer.WriteLine( "0     [Total # Points]" );
					writer.WriteLine( "0     [Max # Verts in Single Grid]" );
					writer.WriteLine( "0     [Total # Grids]" );
				}
				else
				{
					// Total points counts across all grids. For example, grids of 100 and 50
					// points give 150. The vertex figure is the largest single grid, not a sum.
					writer.WriteLine( $"{warpDesignerDocument.CalcGrids.Sum( x => x.CalcPoints.Length ) }     [Total # Points]" );
					writer.WriteLine( $"{warpDesignerDocument.CalcGrids.Max( x => x.Verts.Length ) }     [Max # Verts in Single Grid]" );
					writer.WriteLine( $"{warpDesignerDocument.CalcGrids.Count }     [Total # Grids]" );

					// Grid numbers are 1-based and follow list order.
					int gridIndex = 1;
					foreach( WarpCalcGrid calcGrid in warpDesignerDocument.CalcGrids )
					{
						writer.WriteLine( $"{gridIndex++}     [{calcGrid.Guid}]");
						writer.WriteLine( (int)EngineClasses.EngineInterop.MapBoundaryType( calcGrid.BoundaryType ) );
						writer.WriteLine( calcGrid.Verts.Length );
						foreach( WarpXYZ xyz in calcGrid.Verts )
						{
							WriteXYZ( writer, xyz );
						}
						writer.WriteLine( $"[{calcGrid.CalcType} Calc Type]" );
						WriteXYZ( writer, calcGrid.Normal );
						writer.WriteLine( calcGrid.CalcPoints.Length );

						// The marker follows the zero count, so a grid's record is never ended by
						// a bare count.
						if(calcGrid.CalcPoints.Length == 0)
                        {
							writer.WriteLine( "[Empty Calc Points]" );
						}

						foreach( WarpCalcPoint point in calcGrid.CalcPoints )
						{
							WriteXYZ( writer, point.Location );
						}
					}
				}
			}
		}

		private static void WriteLocalizedCalcsFile( WarpDesignerDocument warpDesignerDocument, string directory )
		{
			using( StreamWriter writer = CreateStreamWriter( directory, "LocalizedCalcData" ) )
			{
				// Write Designer metadata: document type, version
				writer.WriteLine( "Designer" );
				writer.WriteLine( warpDesignerDocument.Version );

				// Write Faces
				WriteFaces( writer, warpDesignerDocument.Faces );
			}
		}

		// ----------
		// Functions for writing the top level structures
		// ----------
		private static void WriteMetadata( WarpRevitDocumentMetadata metadata, StreamWriter writer )
		{
			// Revit identifier
			writer.WriteLine( "Revit" );
			writer.WriteLine( metadata.Version );
			writer.WriteLine( metadata.Title );

			// Design/Extract
			if( metadata.CalcMode == WarpCalcMode.DIRECT )
			{
				writer.WriteLine( "1 [Direct]" );
			}
			else { writer.WriteLine( "2 [Full]" ); }

			// Units?
			if( metadata.Units == WarpUnits.FEET )
			{
				writer.WriteLine( "1 [Feet]" );
			}
			else if( metadata.Units == WarpUnits.METERS )
			{
				writer.WriteLine( "2 [Meters]" );
			}
			else { writer.WriteLine( "2 [Other Metric]" ); }

			// Debug?
			if( metadata.DebugFlag == WarpDebugFlag.DEBUG )
			{
				writer.WriteLine( "1 [Debug]" );
			}
			else { writer.WriteLine( "2 [Release]" ); }

			// Min/Max extents
			writer.WriteLine( "[Min Extents]" );
			WriteXYZ( writer, metadata.MinExtents );
			writer.WriteLine( "[Max Extents]" );
			WriteXYZ( writer, metadata.MaxExtents );
		}

		/// <summary>
		/// Doubles are narrowed to float, so about 7 significant digits survive. For example,
		/// 1234.56789 becomes about 1234.568. The output format depends on the current culture's
		/// decimal separator.
		/// </summary>
		private static void WriteXYZ( StreamWriter writer, WarpXYZ xyz )
		{
			// Engine takes a float only -- causing small inaccuracies in calculations
			writer.WriteLine( $"<{(float)xyz.X},{(float)xyz.Y},{(float)xyz.Z}>" );
		}

		private static void WriteXYZWithID( StreamWriter writer, WarpXYZ xyz, int id )
		{
			// Engine takes a float only -- causing small inaccuracies in calculations
			writer.WriteLine( $"[{id}] <{(float)xyz.X},{(float)xyz.Y},{(float)xyz.Z}>" );
		}

		private static void WriteLevel( StreamWriter writer, WarpLevel warpLevel )
		{
			// Level ids and elevations are narrowed to int and float.
			writer.WriteLine( $"ID: {(int)warpLevel.RevitId}, Elevation: {(float)warpLevel.Elevation}" );
		}

		private static void WriteElement( StreamWriter writer, WarpElement warpElement )
		{
			// Write basic element data
			writer.WriteLine( (int)warpElement.Id );
			writer.WriteLine( (int)warpElement.RevitLevelId );
			// Writes both forms, for example "true: 1".
			writer.WriteLine( ( warpElement.IsRoomBounding ? "true" : "false") + ": " + ( warpElement.IsRoomBounding ? "1" : "0" ) );

			// Write Solids
			writer.WriteLine( warpElement.Geometries.Solids.Count );
			foreach( WarpSolid warpSolid in warpElement.Geometries.Solids )
			{
				writer.WriteLine( warpSolid.Faces.Count );
				foreach( IWarpFace warpFace in warpSolid.Faces )
				{
					// Write material index
					writer.WriteLine( (int)warpFace.RevitMaterialId );

					// Determine if we can export an edge-based face, or if we need to fall back to a mesh-based face
					var supportedCurveTypes = new List<WarpCurveType>( ) { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
					var supportedFaceTypes = new List<WarpFaceType>( ) { WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };
					// Only planar and cylindrical faces whose every loop uses lines, arcs or
					// ellipses are written as edges. Any other face type, or any other curve type,
					// falls back to the triangle mesh.
					bool exportAsMesh = !supportedFaceTypes.Contains( warpFace.Type );
					exportAsMesh = exportAsMesh || warpFace.Loops.Any( loop => loop.Curves.Any( curve => !supportedCurveTypes.Contains( curve.Type ) ) );

					// Using Edge data
					if( !exportAsMesh )
					{
						// Write Face Type
						writer.WriteLine( (int)warpFace.Type );

						// Check normal based on Planar Face
						if( warpFace is WarpPlanarFace planarFace )
						{
							writer.WriteLine( "[Planar Face]" );
							WriteXYZ( writer, planarFace.Normal );
						}
						else
						{
							writer.WriteLine( "[Cylindrical Face]" );
						}

						// Write Face Loops
						writer.WriteLine( warpFace.Loops.Count );
						foreach( WarpEdgeLoop warpEdgeLoop in warpFace.Loops )
						{
							// Write Edge Loop Curves
							writer.WriteLine( warpEdgeLoop.Curves.Count );
							foreach( IWarpCurve warpCurve in warpEdgeLoop.Curves )
							{
								// Write Curve Type
								int curveTypeInt = (int)warpCurve.Type;
								writer.WriteLine( curveTypeInt );

								// Write Boundness
								if( warpCurve.IsBound )
								{
									writer.WriteLine( 1 );
								}
								else
								{
									writer.WriteLine( 2 );
								}

								// Line
								if( warpCurve is WarpLine warpLine )
								{
									writer.WriteLine( "[Line]" );
									if( warpLine.IsBound )
									{
										WriteXYZ( writer, warpLine.StartPoint );
										WriteXYZ( writer, warpLine.EndPoint );
									}
								}
								// Arc
								else if( warpCurve is WarpArc warpArc )
								{
									writer.WriteLine( "[Arc]" );
									WriteXYZ( writer, warpArc.Center );
									writer.WriteLine( (float)warpArc.Radius );
									WriteXYZ( writer, warpArc.Normal );
									if( warpArc.IsBound )
									{
										WriteXYZ( writer, warpArc.StartPoint );
										WriteXYZ( writer, warpArc.EndPoint );
									}
								}
								// Ellipse
								else if( warpCurve is WarpEllipse warpEllipse )
								{
									writer.WriteLine( "[Ellipse]" );
									WriteXYZ( writer, warpEllipse.Center );
									WriteXYZ( writer, warpEllipse.Normal );
									WriteXYZ( writer, warpEllipse.XDirection );
									WriteXYZ( writer, warpEllipse.YDirection );
									writer.WriteLine( (float)warpEllipse.RadiusX );
									writer.WriteLine( (float)warpEllipse.RadiusY );
									if( warpEllipse.IsBound )
									{
										WriteXYZ( writer, warpEllipse.StartPoint );
										WriteXYZ( writer, warpEllipse.EndPoint );
									}
								}
							}
						}
					}
					// Using Mesh data
					else
					{
						// Force type to be a mesh
						writer.WriteLine( 7 );

						// Indicate as part of mesh
						writer.WriteLine( "[Mesh Face]" );

						// A face with no mesh still writes two zero counts, which keeps the record
						// shape the same as a mesh with no vertices or triangles.
						if(warpFace.Mesh == null)
                        {
							// Print no Vertices
							writer.WriteLine( 0 );
							// Print no Triangles
							writer.WriteLine( 0 );
						}
						else
						{
							int index;

							// Print vertices
							index = 0;
							writer.WriteLine( "[Verts]" );
							writer.WriteLine( warpFace.Mesh.Vertices.Count );
							foreach( WarpXYZ xyz in warpFace.Mesh.Vertices )
							{
								// Vertex ids restart at 0 for each mesh, and the triangle indices
								// below refer to these ids.
								WriteXYZWithID( writer, xyz, index++ );
							}
							// Print Triangles
							index = 0;
							writer.WriteLine( "[Triangles]" );
							writer.WriteLine( warpFace.Mesh.Triangles.Count );
							foreach( WarpTriangle triangle in warpFace.Mesh.Triangles )
							{
								string indices = string.Join( ",", triangle.Indices );
								// Triangle lines carry their own 0-based position, followed by the
								// vertex indices joined with commas.
								writer.WriteLine( $"[{index++}] {indices}" );
							}
						}
					}
				}
			}

			// Write instances
			writer.WriteLine( "[Instances]" );
			writer.WriteLine( warpElement.Geometries.Instances.Count );
			foreach( WarpInstance warpInstance in warpElement.Geometries.Instances )
			{
				writer.WriteLine( warpInstance.SymbolId );
				WriteTransformMatrix( writer, warpInstance.Transform );
			}

			// Write meshes
			writer.WriteLine( "[Mesh]" );
			writer.WriteLine( warpElement.Geometries.Meshes.Count );
			foreach( WarpMesh warpMesh in warpElement.Geometries.Meshes )
			{
				// Ids restart for each mesh, as with face meshes.
				int index = 0;

				// First, material id
				writer.WriteLine( warpMesh.RevitMaterialId );

				// Then, number of verticies, followed by each vertex, separated by newline
				writer.WriteLine( warpMesh.Vertices.Count );
				foreach( WarpXYZ warpXYZ in warpMesh.Vertices )
				{
					WriteXYZWithID( writer, warpXYZ, index++ );
				}

				// Then, number of triangles, followed by each set of 3 indicies, comma separated, separated by newline
				index = 0;
				writer.WriteLine( warpMesh.Triangles.Count );
				foreach( WarpTriangle warpTriangle in warpMesh.Triangles )
				{
					string indices = string.Join( ",", warpTriangle.Indices );
					writer.WriteLine( $"[{index++}] {indices}" );
				}
			}
		}

		private static void WriteMaterial( StreamWriter writer, WarpMaterial material )
		{
			// Value is read directly, so a material without a Revit id throws here.
			writer.WriteLine( (int)material.RevitId.Value );
			if( material.Reflectance.HasValue )
			{
				writer.WriteLine( "1 [Reflectance]" );
			}
			else { writer.WriteLine( "2 [RGB]" ); }

			// The 1 or 2 line above tells the reader which of these two forms follows.
			if( material.Reflectance.HasValue )
			{
				writer.WriteLine( (float)material.Reflectance.Value);
			}
			else
			{
				writer.WriteLine( $"{(int)material.Color.Red}R, {(int)material.Color.Green}G, {(int)material.Color.Blue}B" );
			}

			// Transmittance is written as a whole percent in one of two slots, chosen by image
			// preservation. For example, 0.355 becomes "35" after truncation. Without
			// transmittance, transparency is written as is.
			if( material.Transmittance.HasValue )
			{
				// This material was transmittive
				if( material.IsImagePreserving )
				{
					writer.WriteLine( $"0,{(int)( material.Transmittance.Value * 100 )}" );
				}
				else
				{
					writer.WriteLine( $"{(int)( material.Transmittance.Value * 100 )},0" );
				}
			}
			else
			{
				// There was no transmittance, so let's just use the transparency value
				writer.WriteLine( $"0,{material.Transparency}" );
			}
		}

		private static void WriteSpatialElement( StreamWriter writer, WarpSpatialElement warpSpatialElement )
		{
			// Write basic element data
			writer.WriteLine( warpSpatialElement.Id );
			writer.WriteLine( warpSpatialElement.Name );
			writer.WriteLine( warpSpatialElement.Number );
			writer.WriteLine( warpSpatialElement.RevitLevelId );
			writer.WriteLine( warpSpatialElement.Type );

			// Write Bounding Box
			WriteXYZ( writer, warpSpatialElement.BoundingBox.Min );
			WriteXYZ( writer, warpSpatialElement.BoundingBox.Max );

			// If faces are present (only for rooms and areas), write faces count
			if( warpSpatialElement.Faces.Count > 0 )
			{
				// WriteFaces writes its own count line, so only the empty case writes the zero
				// here.
				WriteFaces( writer, warpSpatialElement.Faces );
			}
			else
			{
				// Else, 0 faces.
				writer.WriteLine( 0 );
			}
		}

		private static void WriteFaces( StreamWriter writer, List<IWarpFace> faces )
		{
			// Determine if we can export an edge-based face, or AREAS with multiple loops, or if we need to fall back to a mesh-based face
			var supportedCurveTypes = new List<WarpCurveType>( ) { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
			// Unlike element solids, faces written here accept only planar faces. A cylindrical
			// face is therefore always exported as a mesh, and the cylindrical branch below is
			// never taken.
			var supportedFaceTypes = new List<WarpFaceType>( ) { WarpFaceType.PLANAR, };	// Cylindrical not supported for Areas or Spaces

			writer.WriteLine( faces.Count );
			foreach( IWarpFace warpFace in faces )
			{
				bool exportAsMesh = !supportedFaceTypes.Contains( warpFace.Type );    // Cylindrical not supported for Areas or Spaces
				exportAsMesh = exportAsMesh || warpFace.Loops.Any( loop => loop.Curves.Any( curve => !supportedCurveTypes.Contains( curve.Type ) ) );

				// Using Edge data
				if( !exportAsMesh )
				{
					// Write Face Type
					writer.WriteLine( (int)warpFace.Type );

					// Check normal based on Planar Face
					if( warpFace is WarpPlanarFace warpPlanarFace )
					{
						writer.WriteLine( "[Planar Face]" );
						WriteXYZ( writer, warpPlanarFace.Normal );
					}
					else
					{
						writer.WriteLine( "[Cylindrical Face]" );
					}

					// Write Face Loops
					writer.WriteLine( warpFace.Loops.Count );
					foreach( WarpEdgeLoop warpEdgeLoop in warpFace.Loops )
					{
						// Write Edge Loop Curves
						writer.WriteLine( warpEdgeLoop.Curves.Count );
						foreach( IWarpCurve warpCurve in warpEdgeLoop.Curves )
						{
							// Write Curve Type
							int curveTypeInt = (int)warpCurve.Type;
							writer.WriteLine( curveTypeInt );

							// Write Boundness
							if( warpCurve.IsBound )
							{
								writer.WriteLine( 1 );
							}
							else
							{
								writer.WriteLine( 2 );
							}

							// Line
							if( warpCurve is WarpLine warpLine )
							{
								writer.WriteLine( "[Line]" );
								if( warpLine.IsBound )
								{
									WriteXYZ( writer, warpLine.StartPoint );
									WriteXYZ( writer, warpLine.EndPoint );
								}
							}
							// Arc
							else if( warpCurve is WarpArc warpArc )
							{
								writer.WriteLine( "[Arc]" );
								WriteXYZ( writer, warpArc.Center );
								writer.WriteLine( (float)warpArc.Radius );
								WriteXYZ( writer, warpArc.Normal );
								if( warpArc.IsBound )
								{
									WriteXYZ( writer, warpArc.StartPoint );
									WriteXYZ( writer, warpArc.EndPoint );
								}
							}
							// Ellipse
							else if( warpCurve is WarpEllipse warpEllipse )
							{
								writer.WriteLine( "[Ellipse]" );
								WriteXYZ( writer, warpEllipse.Center );
								WriteXYZ( writer, warpEllipse.Normal );
								WriteXYZ( writer, warpEllipse.XDirection );
								WriteXYZ( writer, warpEllipse.YDirection );
								writer.WriteLine( (float)warpEllipse.RadiusX );
								writer.WriteLine( (float)warpEllipse.RadiusY );
								if( warpEllipse.IsBound )
								{
									WriteXYZ( writer, warpEllipse.StartPoint );
									WriteXYZ( writer, warpEllipse.EndPoint );
								}
							}
						}
					}
				}
				// Using Mesh data
				else
				{
					// Force type to be a mesh
					writer.WriteLine( 7 );

					// Indicate as part of mesh
					writer.WriteLine( "[Mesh Face]" );

					if( warpFace.Mesh == null )
					{
						// Print no Vertices
						writer.WriteLine( 0 );
						// Print no Triangles
						writer.WriteLine( 0 );
					}
					else
					{
						int index;

						// Print vertices
						index = 0;
						writer.WriteLine( "[Verts]" );
						writer.WriteLine( warpFace.Mesh.Vertices.Count );
						foreach( WarpXYZ xyz in warpFace.Mesh.Vertices )
						{
							WriteXYZWithID( writer, xyz, index++ );
						}
						// Print Triangles
						index = 0;
						writer.WriteLine( "[Triangles]" );
						writer.WriteLine( warpFace.Mesh.Triangles.Count );
						foreach( WarpTriangle triangle in warpFace.Mesh.Triangles )
						{
							string indices = string.Join( ",", triangle.Indices );
							writer.WriteLine( $"[{index++}] {indices}" );
						}
					}
				}
			}
		}

		/// <summary>
		/// The Guid-to-index map filled here is used by WritePhotometricInstances, and the
		/// definitions must be written first.
		/// </summary>
		private static void WritePhotometricDefinitions( List<WarpPhotometricData> photometricData, Dictionary<Guid, int> indexDict, StreamWriter writer )
		{
			writer.WriteLine( photometricData.Count );

			// Index (starting at 1) of photometric data diffentiated by guid
			int photometricDataIndex = 1;

			foreach( WarpPhotometricData photometryDefinition in photometricData )
			{
				// Write Guid
				writer.WriteLine( $"[{photometryDefinition.Guid}]" );

				// Write faces
				writer.WriteLine( photometryDefinition.Faces.Length );
				// The count line above is still written when there are no faces. The marker line
				// only follows a zero count.
				if (photometryDefinition.Faces.Length == 0)
                {
					writer.WriteLine( "[Empty Faces]" );
                }
				foreach( WarpLuminaireFace face in photometryDefinition.Faces )
				{
					WriteLuminaireFace( writer, face );
				}

				// Write IES path
				writer.WriteLine( photometryDefinition.IESFilepath );

				// Write photometric type
				writer.WriteLine( photometryDefinition.PhotometricType );

				// Write theta angles
				writer.WriteLine( photometryDefinition.ThetaAngles.Length );
				if(photometryDefinition.ThetaAngles.Length == 0)
                {
					writer.WriteLine( "[Empty Theta Angles]" );
				}
				foreach ( float angle in photometryDefinition.ThetaAngles )
				{
					writer.WriteLine( angle );
				}

				// Write psi angles
				writer.WriteLine( photometryDefinition.PsiAngles.Length );
				if( photometryDefinition.PsiAngles.Length == 0 )
				{
					writer.WriteLine( "[Empty Psi Angles]" );
				}
				foreach( float angle in photometryDefinition.PsiAngles )
				{
					writer.WriteLine( angle );
				}

				// Write luminous intensity data
				if( photometryDefinition.LuminousIntensityData.Length != photometryDefinition.PsiAngles.Length * photometryDefinition.ThetaAngles.Length )
                {
					throw new Exceptions.InvalidIntensityValuesException(
						$"Intensity Array length of " +
						$"{photometryDefinition.LuminousIntensityData.Length} should be " +
						$"{photometryDefinition.PsiAngles.Length * photometryDefinition.ThetaAngles.Length}." );
				}
				if( photometryDefinition.LuminousIntensityData.Length == 0 )
				{
					writer.WriteLine( "[Empty Luminous Intensity Data]" );
				}
				foreach( float intensity in photometryDefinition.LuminousIntensityData )
				{
					writer.WriteLine( intensity );
				}

				// The indices are 1-based and follow the order of the definitions in the file. If
				// a Guid is repeated, the later index overwrites the earlier one, while both
				// definitions are still written.
				indexDict[ photometryDefinition.Guid ] = photometricDataIndex;
				photometricDataIndex++;
			}
		}

		private static void WritePhotometricInstances( List<WarpLuminaireInstance> luminaireInstances, List<WarpLuminaireDefinition> luminaireDefinitions, Dictionary<Guid, int> indexDict, StreamWriter writer )
		{
			// ToDictionary throws on a duplicate definition Guid, and the lookups below throw if
			// an instance names a Guid that is not in this list.
			var photometricDefinitionsByGUID = luminaireDefinitions.ToDictionary( x => x.Guid );

			// For layered luminaires, we export the instance for each individual layer's IES data
			if( luminaireDefinitions.All( x => x.PhotometryInstances.Count == 1 ) )
			{
				writer.WriteLine( luminaireInstances.Count );
			}
			else
			{
				int totalOverallocationCount = 0;
				foreach( WarpLuminaireInstance luminaireInstance in luminaireInstances )
				{
					// Each instance adds one record per photometry layer of its definition, so
					// this total must equal the number of records the loop below writes. For
					// example, 3 instances of a 2-layer definition give a count of 6. A definition
					// Guid that is missing from the dictionary throws KeyNotFoundException here.
					totalOverallocationCount += photometricDefinitionsByGUID[ luminaireInstance.LuminaireDefinitionGuid ].PhotometryInstances.Count;
				}
				writer.WriteLine( totalOverallocationCount );
			}

			foreach( WarpLuminaireInstance luminaireInstance in luminaireInstances )
			{
				// Capture this before so we can use alot less code on the foreach lines
				WarpLuminaireDefinition luminaireDefinition = photometricDefinitionsByGUID[ luminaireInstance.LuminaireDefinitionGuid ];

				// For layered luminaires, we export the instance for each individual layer's IES data
				foreach( WarpPhotometryInstance photometryInstance in luminaireDefinition.PhotometryInstances )
				{
					// Write PhotometricDef Int
					writer.WriteLine( $"{indexDict[ photometryInstance.PhotometryGuid ]}     [{photometryInstance.PhotometryGuid} in {luminaireDefinition.Guid}]" );

					// Write transform matrix
					WriteTransformMatrix( writer, luminaireInstance.Transform.Multiply( photometryInstance.Transform ) );

					// Write individual luminaire factor (LLF) for each luminaire instance
					writer.WriteLine( luminaireInstance.LLF );
				}
			}
		}

		private static void WriteLuminaireFace( StreamWriter writer, WarpLuminaireFace face )
		{
			// Luminaire faces are quadrilaterals. Any other vertex count throws, so the output
			// file stops partway through.
			if( face.Verts.Length == 4 )
			{
				WriteXYZ( writer, face.Verts[ 0 ] );
				WriteXYZ( writer, face.Verts[ 1 ] );
				WriteXYZ( writer, face.Verts[ 2 ] );
				WriteXYZ( writer, face.Verts[ 3 ] );
			}
			else throw new Exceptions.InvalidLuminaireFaceException( $"Luminaire face has {face.Verts.Length} vertices." );
		}

		private static void WriteTransformMatrix( StreamWriter writer, WarpTransform transform )
		{
			WriteXYZ( writer, transform.BasisX );
			WriteXYZ( writer, transform.BasisY );
			WriteXYZ( writer, transform.BasisZ );
			WriteXYZ( writer, transform.Origin );
		}

		// Finally, a method for bulk functions that want to create (and write)
		// into a new text file in the given directory.
		private static StreamWriter CreateStreamWriter( string directory, string filename )
		{
			// The file always gets a .txt extension, and any existing file is replaced rather than
			// appended to.
			string filePath = Path.Combine( directory, $"{filename}.txt" );

			// Clear target file
			if( File.Exists( filePath ) )
			{
				File.Delete( filePath );
			}

			// The caller owns the writer and must dispose it, which the using blocks above do.
			StreamWriter writer = File.CreateText( filePath );
			return writer;
		}
	}
}
