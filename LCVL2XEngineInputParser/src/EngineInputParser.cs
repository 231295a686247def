/*
 * Reads a working folder's inputs: the binary EngineInput.bin, the binary LuminaireDefinition2.bin
 * and an optional ASCII GeometricDiscretization.txt that holds one number. ProjectParser opens the
 * files and builds one parser per section. Five of the parsers share one BinaryReader over
 * EngineInput.bin, so every read moves the position that the next read starts from. Each parser's
 * InitializeReader reads its section's counts or fixed fields. Four of the six parsers also have
 * LoadNextEntity, which reads one record into properties, replacing the previous record, and
 * returns false once the count is used up.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Numerics;
using CYRINO.Photom;

using VelsaZo.CalcPrimitives;

namespace LC.VL2X.EngineInputParser
{
    /// <summary>
    /// Provides data access to working folder inputs from VLXE
    /// </summary>
    public class EngineInputParser
    {
        /// <summary>
        /// File names joined to the working folder by GetInputFilePath; the first two must exist,
        /// while the discretization file is optional and checked with File.Exists.
        /// </summary>
        private static readonly string _InputFileName = "EngineInput.bin";
        private static readonly string _LuminaireDefinition2FileName = "LuminaireDefinition2.bin";
        private static readonly string _GeometricDiscretizationFileName = "GeometricDiscretization.txt";

        /// <summary>
        /// Load the ProjectContainer from files inside working folder.
        /// </summary>
        /// <param name="workingFolderPath"></param> path to working folder.
        /// <returns></returns>
        public static ProjectContainer LoadFromWorkingFolder(string workingFolderPath)
        {
            // The container reads every section in its constructor, so the files can be closed
            // once it is built.
            using (var projectParser = new ProjectParser(workingFolderPath))
            {
                return new ProjectContainer(projectParser);
            }
        }

        /// <summary>
        /// Container class for all of the parsers.
        /// </summary>
        private class ProjectParser : IProjectReader, IDisposable
        {
            private string _workingFolderPath;

            /// <summary>
            /// These reader fields are kept so Dispose can close them; a field stays null when its
            /// file was never opened.
            /// </summary>
            private BinaryReader _engineInputReader;
            private BinaryReader _luminaireDefinition2Reader;
            private StreamReader _geometricDiscretizationReader;

            private SettingsParser _Settings;
            public IProjectSettingsReader Settings => _Settings;

            private SurfaceParser _Surfaces;
            public ISurfacesReader Surfaces => _Surfaces;

            private LuminaireDefinitionsParser _LuminaireDefinitions;
            public ILuminaireDefinitionsReader LuminaireDefinitions => _LuminaireDefinitions;

            private LuminaireLocationsParser _Luminaires;
            public ILuminaireLocationsReader Luminaires => _Luminaires;

            private DaylightingSettingsParser _Daylighting;
            public IDaylightingSettingsReader Daylighting => _Daylighting;

            private CalcGridsParser _CalcGrids;
            public ICalcGridsReader CalcGrids => _CalcGrids;

            /// <summary>
            /// Opens the files in a fixed order, then builds the parsers. Building a parser reads
            /// nothing, so every stream is still at position zero when the constructor returns.
            /// </summary>
            public ProjectParser(string workingFolderPath)
            {
                _workingFolderPath = workingFolderPath;

                var engineInputFileStream = new FileStream(EngineInputUtilities.GetInputFilePath(_workingFolderPath, _InputFileName), FileMode.Open, FileAccess.Read);
                // The chained assignment stores the reader in the field, so Dispose can close it,
                // and in a local that is handed to the five parsers reading this file.
                var engineInputReader = _engineInputReader = new BinaryReader(engineInputFileStream);


                FileStream luminaireDefinition2FileStream;
                try
                {
                    // If this open fails, EngineInput.bin is already open, so the catch closes it
                    // before rethrowing.
                    luminaireDefinition2FileStream = new FileStream(EngineInputUtilities.GetInputFilePath(_workingFolderPath, _LuminaireDefinition2FileName), FileMode.Open, FileAccess.Read);
                }
                catch
                {
                    // No parser is returned to close EngineInput.bin later.
                    Dispose();
                    throw;
                }
                var luminaireDefinition2Reader = _luminaireDefinition2Reader = new BinaryReader(luminaireDefinition2FileStream);

                StreamReader geometricDiscretizationReader = null;
                // When the file is absent the reader stays null, and SettingsParser then reports
                // that no discretization is needed.
                if (File.Exists(EngineInputUtilities.GetInputFilePath(workingFolderPath, _GeometricDiscretizationFileName)))
                {
                    var gdFileStream = new FileStream(EngineInputUtilities.GetInputFilePath(workingFolderPath, _GeometricDiscretizationFileName), FileMode.Open, FileAccess.Read);
                    // ASCII decoding, because the file is read only as one line of plain number
                    // text.
                    geometricDiscretizationReader = _geometricDiscretizationReader = new StreamReader(gdFileStream, Encoding.ASCII);
                }


                // Five parsers receive the same engineInputReader. Their InitializeReader and
                // LoadNextEntity calls must therefore follow the order in which the sections lie
                // in the file, and each section must be read to its end before the next one
                // starts. A call out of order, or a record left half read, shifts every later
                // field.
                _Settings = new SettingsParser(engineInputReader, geometricDiscretizationReader);
                _Surfaces = new SurfaceParser(engineInputReader);
                // Gets the working folder so it can resolve the IES file names stored in each
                // definition record.
                _LuminaireDefinitions = new LuminaireDefinitionsParser(luminaireDefinition2Reader, _workingFolderPath);
                _Luminaires = new LuminaireLocationsParser(engineInputReader);
                _Daylighting = new DaylightingSettingsParser(engineInputReader);
                _CalcGrids = new CalcGridsParser(engineInputReader);
            }

            /// <summary>
            /// Closes the input files (each reader closes the stream under it).
            /// </summary>
            public void Dispose()
            {
                // The null-conditional calls let Dispose run from the constructor's catch block,
                // when only the first reader exists.
                _engineInputReader?.Dispose();
                _luminaireDefinition2Reader?.Dispose();
                _geometricDiscretizationReader?.Dispose();
            }
        }

        /// <summary>
        /// Parse "EngineInput.bin" and "GeometricDiscretization.txt" for Settings Start.
        /// </summary>
        private class SettingsParser : IProjectSettingsReader
        {
            /// <summary>
            /// Shared with the other EngineInput.bin parsers; no reader is owned by this class.
            /// </summary>
            private BinaryReader _reader;
            /// <summary>
            /// Null when GeometricDiscretization.txt is absent.
            /// </summary>
            private StreamReader _geometricDiscretizationReader;

            /// <summary>
            /// String fields start empty, so the properties return a string rather than null before
            /// InitializeReader runs.
            /// </summary>
            private string _CalculationMode = string.Empty;
            public string CalculationMode => _CalculationMode;

            private string _InputUnits = string.Empty;
            public string InputUnits => _InputUnits;

            private string _ReleaseConfiguration = string.Empty;
            public string ReleaseConfiguration => _ReleaseConfiguration;

            private Vector3 _MinExtents;
            public Vector3 MinExtents => _MinExtents;

            private Vector3 _MaxExtents;
            public Vector3 MaxExtents => _MaxExtents;

            private int _ProgramMode;
            public int ProgramMode => _ProgramMode;

            private int _RenderMode;
            public int RenderMode => _RenderMode;

            private string _ClientAppName = string.Empty;
            public string ClientAppName => _ClientAppName;

            private string _ClientAppVersion = string.Empty;
            public string ClientAppVersion => _ClientAppVersion;

            private bool _GeometricDiscretizationNeeded = false;
            public bool GeometricDiscretizationNeeded => _GeometricDiscretizationNeeded;

            private float _MaxAllowableEdgeLength = 0;
            public float MaxAllowableEdgeLength => _MaxAllowableEdgeLength;

            public SettingsParser(BinaryReader engineInputReader, StreamReader geometricDiscretizationReader)
            {
                _reader = engineInputReader;
                _geometricDiscretizationReader = geometricDiscretizationReader;
            }

            /// <summary>
            /// Reads fixed-width character fields, two vectors, two ints and two quoted strings
            /// from the current position. Character fields are taken whole and not trimmed, so any
            /// padding in the file stays in the strings.
            /// </summary>
            public void InitializeReader()
            {
                //   EngineInput File (Data order)
                _CalculationMode = new string(_reader.ReadChars(6));
                _InputUnits = new string(_reader.ReadChars(2));
                _ReleaseConfiguration = new string(_reader.ReadChars(7));

                // Each extent is three 32-bit floats, 24 bytes for the pair.
                _MinExtents = ParsingHelpers.ReadVector3(_reader);
                _MaxExtents = ParsingHelpers.ReadVector3(_reader);

                _ProgramMode = _reader.ReadInt32();
                _RenderMode = _reader.ReadInt32();

                _ClientAppName = ParsingHelpers.ReadQuotedString(_reader);
                _ClientAppVersion = ParsingHelpers.ReadQuotedString(_reader);

                //   GeometricDiscretization.txt
                if (_geometricDiscretizationReader != null)
                {
                    // The file's presence alone sets the flag, whatever its content.
                    _GeometricDiscretizationNeeded = true;

                    var gdLine = _geometricDiscretizationReader.ReadLine();
                    // The invariant culture makes "0.25" parse as 0.25 on any machine locale. An
                    // empty file gives a null line, which Convert.ToSingle turns into 0 while the
                    // flag stays true; text that is not a number throws FormatException.
                    _MaxAllowableEdgeLength = System.Convert.ToSingle(gdLine, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Setting both values here means a repeated InitializeReader call never keeps
                    // earlier discretization values.
                    _GeometricDiscretizationNeeded = false;
                    _MaxAllowableEdgeLength = 0.0f;
                }
            }
        }


        /// <summary>
        /// Parse EngineInput.bin for Surfaces.
        /// </summary>
        private class SurfaceParser : ISurfacesReader
        {
            private BinaryReader _reader;

            private int _ID;
            public int ID => _ID;

            /// <summary>
            /// Stays 0 until InitializeReader runs, so LoadNextEntity returns false if it is called
            /// first.
            /// </summary>
            private int _NumberOfSurfaces = 0;
            public int NumberOfSurfaces => _NumberOfSurfaces;

            /// <summary>
            /// Replaced by a new list for each surface rather than cleared, so a list a caller got
            /// earlier keeps that surface's vertices.
            /// </summary>
            private List<Vector3> _Vertices = new List<Vector3>();
            public List<Vector3> Vertices => _Vertices;

            private float _ReflectanceFront;
            public float ReflectanceFront => _ReflectanceFront;

            private float _ReflectanceBack;
            public float ReflectanceBack => _ReflectanceBack;

            private float _TransmittanceDiffuse;
            public float TransmittanceDiffuse => _TransmittanceDiffuse;

            private float _TransmittanceIP;
            public float TransmittanceIP => _TransmittanceIP;

            private int _GlazingMultiple;
            public int GlazingMultiple => _GlazingMultiple;

            private float _GlazingThickness;
            public float GlazingThickness => _GlazingThickness;

            // Numbers the groups that hold surfaces from 1 in file order; SurfacesPrimitive starts
            // a new group entry whenever this changes.
            private int _GroupIndex = 0;
            public int GroupIndex => _GroupIndex;


            // Entity tracking (Loop counters)
            private int _SurfaceCounter = 0;
            /// <summary>
            /// A zero count in _NumberOfSurfacesInCurrentGroup means the next call must read a
            /// group header first; _GroupSurfaceCounter counts surfaces already read from the
            /// current group.
            /// </summary>
            private int _NumberOfSurfacesInCurrentGroup = 0;
            private int _GroupSurfaceCounter = 0;

            /// <summary>
            /// Reads one surface record, first reading group headers when needed. Example with
            /// headers of 2 and 1 surfaces and _NumberOfSurfaces 3: the first call reads header 2,
            /// sets GroupIndex to 1 and reads a surface; the second reads a surface and resets the
            /// group count to 0; the third reads header 1, sets GroupIndex to 2 and reads a
            /// surface; the fourth sees 3 of 3 and returns false.
            /// </summary>
            public bool LoadNextEntity()
            {
                if (_SurfaceCounter < _NumberOfSurfaces)
                {
                    // A header that declares zero surfaces keeps the loop going, so empty groups
                    // are read past and use no GroupIndex.
                    while (_NumberOfSurfacesInCurrentGroup == 0)
                    {
                        _NumberOfSurfacesInCurrentGroup = _reader.ReadInt32();
                        // Each header is three ints (12 bytes); only the surface count is kept.
                        _ = _reader.ReadInt32(); // groupId
                        var unknown = _reader.ReadInt32(); // unknown
                        _GroupSurfaceCounter = 0;
                    }

                    
                    if (_GroupSurfaceCounter < _NumberOfSurfacesInCurrentGroup)
                    {
                        // Incremented only on a group's first surface, so GroupIndex changes once
                        // per group that holds surfaces.
                        if (_GroupSurfaceCounter == 0) _GroupIndex += 1;
                        _ID = _reader.ReadInt32();
                        // vertexCount vertices follow, 12 bytes each.
                        var vertexCount = _reader.ReadInt32();

                        _Vertices = new List<Vector3>(vertexCount);

                        for (var i = 0; i < vertexCount; i++)
                        {
                            _Vertices.Add(ParsingHelpers.ReadVector3(_reader));
                        }

                        // Six material fields follow the vertices: four floats, one int and one
                        // float, 24 bytes in all.
                        _ReflectanceFront = _reader.ReadSingle(); //rho_f
                        _ReflectanceBack = _reader.ReadSingle(); //rho_b
                        _TransmittanceDiffuse = _reader.ReadSingle(); //tau
                        _TransmittanceIP = _reader.ReadSingle(); //tav
                        _GlazingMultiple = _reader.ReadInt32(); //Glaze_Type
                        _GlazingThickness = _reader.ReadSingle(); //Tinted_Glass_Thickness

                        _SurfaceCounter += 1;
                        _GroupSurfaceCounter += 1;

                        // Resetting the count to zero makes the next call read a new group header.
                        if (_GroupSurfaceCounter == _NumberOfSurfacesInCurrentGroup)
                        {
                            _NumberOfSurfacesInCurrentGroup = 0;
                        }
                    }


                    // A call that reads a record returns true; the end of the surfaces is reported
                    // by the following call through the else branch.
                    return _SurfaceCounter > _NumberOfSurfaces ? false : true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Must run before LoadNextEntity. It reads the surface count and a second int, which
            /// is discarded.
            /// </summary>
            public void InitializeReader()
            {
                _NumberOfSurfaces = _reader.ReadInt32();
                var surfaceTypes = _reader.ReadInt32();
            }

            public SurfaceParser(BinaryReader engineInputReader)
            {
                _reader = engineInputReader;
            }
        }

        /// <summary>
        /// Parse LuminaireDefinition2.bin file.
        /// </summary>
        private class LuminaireDefinitionsParser : ILuminaireDefinitionsReader
        {
            /// <summary>
            /// Reads LuminaireDefinition2.bin, a file of its own, so its position does not depend
            /// on the EngineInput.bin parsers.
            /// </summary>
            private BinaryReader _reader;
            private string _workingFolderPath;


            public int NumberOfLuminaireDefinitions => _NumberOfLuminaireDefinitions;

            private int _NumberOfLuminaireDefinitions = 0;

            public int NumberOfLuminousPolygons => _NumberOfLuminousPolygons;

            private int _LuminaireDefinitionCounter = 0;
            private int _NumberOfLuminousPolygons = 0;

            public List<int> LuminousPolygonVertexCount => _LuminousPolygonVertexCount;

            private List<int> _LuminousPolygonVertexCount = new List<int>();

            public List<Vector3> LuminousPolygonVertices => _LuminousPolygonVertices;

            private List<Vector3> _LuminousPolygonVertices = new List<Vector3>();

            public int CuttingPolygonVertexCount => _CuttingPolygonVertexCount;

            private int _CuttingPolygonVertexCount = 0;

            public List<Vector3> CuttingPolygonVertices => _CuttingPolygonVertices;

            private List<Vector3> _CuttingPolygonVertices = new List<Vector3>();

            public string IESFileName => _IESFileName;

            private string _IESFileName = string.Empty;

            /// <summary>
            /// One record holds: the luminous polygon count; for each polygon, its vertex count and
            /// vertices; the cutting polygon vertex count and vertices; a 256-character IES file
            /// name; 256 spare characters; and one int. Vertices of all luminous polygons go into
            /// one flat list, and LuminousPolygonVertexCount tells how to split it: counts [4, 3]
            /// mean vertices 0 to 3 form the first polygon and 4 to 6 the second.
            /// </summary>
            public bool LoadNextEntity(RadiometricPrimitive targetRadiometry)
            {
                //   @HACK: When only target the radiometric primitive, this will load everything
                //   then just discard luminaire definition info
                if (_LuminaireDefinitionCounter < _NumberOfLuminaireDefinitions)
                {
                    _NumberOfLuminousPolygons = _reader.ReadInt32();
                    // New lists for each record, so lists handed out for an earlier record are not
                    // changed.
                    _LuminousPolygonVertexCount = new List<int>(_NumberOfLuminousPolygons);
                    _LuminousPolygonVertices = new List<Vector3>();

                    for (var i = 0; i < _NumberOfLuminousPolygons; i++)
                    {
                        var polygonVertexCount = _reader.ReadInt32();
                        _LuminousPolygonVertexCount.Add(polygonVertexCount);

                        for (var j = 0; j < polygonVertexCount; j++)
                        {
                            _LuminousPolygonVertices.Add(ParsingHelpers.ReadVector3(_reader));
                        }
                    }

                    _CuttingPolygonVertexCount = _reader.ReadInt32();
                    _CuttingPolygonVertices = new List<Vector3>(_CuttingPolygonVertexCount);

                    for (var i = 0; i < _CuttingPolygonVertexCount; i++)
                    {
                        _CuttingPolygonVertices.Add(ParsingHelpers.ReadVector3(_reader));
                    }

                    // All 256 characters are kept, padding included, and passed to Path.Combine
                    // unchanged.
                    _IESFileName = new string(_reader.ReadChars(256));
                    var iesFilePath = Path.Combine(_workingFolderPath, _IESFileName);
                    
                    // The photometry is loaded from the IES file and written into targetRadiometry
                    // before the record's trailing fields are read. If this step throws, the
                    // stream is left inside the record.
                    var iesPhotometry = new GenericPhotoData(iesFilePath);
                    iesPhotometry.PopulateRadiometricPrimitive(targetRadiometry);

                    // The spare characters and the trailing int are read only to move the stream
                    // to the next record.
                    var spareOne = _reader.ReadChars(256);
                    var rawData = _reader.ReadInt32();

                    _LuminaireDefinitionCounter += 1;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void InitializeReader()
            {
                // Must run before LoadNextEntity, which returns false while this count is 0.
                _NumberOfLuminaireDefinitions = _reader.ReadInt32();
            }

            public LuminaireDefinitionsParser(BinaryReader luminaireDefinition2Reader, string workingFolderPath)
            {
                _reader = luminaireDefinition2Reader;
                _workingFolderPath = workingFolderPath;
            }
        }

        /// <summary>
        /// Parse EngineInput.bin file for Luminaire Locations.
        /// </summary>
        private class LuminaireLocationsParser : ILuminaireLocationsReader
        {
            private BinaryReader _reader;


            /// <summary>
            /// Holds the inverse of the file's flag; see InitializeReader.
            /// </summary>
            public int BlockingFlag => _BlockingFlag;
            private int _BlockingFlag;


            public int NumberOfLuminaires => _NumberOfLuminaires;

            private int _LuminaireCounter = 0;
            private int _NumberOfLuminaires = 0;


            public int DefinitionIndex => _DefinitionIndex;
            private int _DefinitionIndex;


            public Matrix4x4 TransformationMatrix => _TransformationMatrix;
            private Matrix4x4 _TransformationMatrix;


            public float LLF => _LLF;
            private float _LLF = 0.0f;


            public bool LoadNextEntity()
            {
                if (_LuminaireCounter < _NumberOfLuminaires)
                {
                    // The record starts with two ints; only the second is kept.
                    var definitionIndexBackup = _reader.ReadInt32();
                    _DefinitionIndex = _reader.ReadInt32();


                    // C# evaluates arguments left to right, so the 16 floats fill m11 to m44 in
                    // file order. The matrix is then transposed, so the file's m12 value ends up
                    // as M21.
                    _TransformationMatrix = ParsingHelpers.TransposeMatrix4x4(new Matrix4x4(
                        _reader.ReadSingle(),     //m11
                        _reader.ReadSingle(),     //m12
                        _reader.ReadSingle(),     //m13
                        _reader.ReadSingle(),     //m14

                        _reader.ReadSingle(),     //m21
                        _reader.ReadSingle(),     //m22
                        _reader.ReadSingle(),     //m23
                        _reader.ReadSingle(),     //m24

                        _reader.ReadSingle(),     //m31
                        _reader.ReadSingle(),     //m32
                        _reader.ReadSingle(),     //m33
                        _reader.ReadSingle(),     //m34

                        _reader.ReadSingle(),     //m41
                        _reader.ReadSingle(),     //m42
                        _reader.ReadSingle(),     //m43
                        _reader.ReadSingle()));   //m44

                    // Two trailing floats; only the first is kept. A full record is 2 ints plus 18
                    // floats, 80 bytes.
                    _LLF = _reader.ReadSingle();
                    var specifiedDirection = _reader.ReadSingle();

                    _LuminaireCounter += 1;

                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void InitializeReader()
            {
                var blockingFlag = _reader.ReadInt32();
                // A file value of 0 becomes 1, and any other value becomes 0; for example, 1 and 5
                // both give 0.
                _BlockingFlag = blockingFlag == 0 ? 1 : 0;

                _NumberOfLuminaires = _reader.ReadInt32();
            }

            public LuminaireLocationsParser(BinaryReader engineInputReader)
            {
                _reader = engineInputReader;
            }
        }

        /// <summary>
        /// Parse EngineInput.bin file for daylighting files.
        /// </summary>
        private class DaylightingSettingsParser : IDaylightingSettingsReader
        {
            private BinaryReader _reader;

            private bool _DoDayLightingCalcs;
            public bool DoDayLightingCalcs => _DoDayLightingCalcs;

            private string _DaylightDataPath = string.Empty;
            public string DaylightDataPath => _DaylightDataPath;

            private string _ProjectLocation = string.Empty;
            public string ProjectLocation => _ProjectLocation;

            private float _Longitude;
            public float Longitude => _Longitude;

            private float _Latitude;
            public float Latitude => _Latitude;

            private int _Month;
            public int Month => _Month;

            private int _Day;
            public int Day => _Day;

            private float _CivilTime;
            public float CivilTime => _CivilTime;

            private string _DaylightSavingTime = string.Empty;
            public string DaylightSavingTime => _DaylightSavingTime;

            private float _BuildingOrientation;
            public float BuildingOrientation => _BuildingOrientation;

            private float _GroundRho;
            public float GroundRho => _GroundRho;

            private int _CIESkyNumber;
            public int CIESkyNumber => _CIESkyNumber;

            private float _HorizontalSkyIlluminance;
            public float HorizontalSkyIlluminance => _HorizontalSkyIlluminance;

            private float _DirectSolarIlluminance;
            public float DirectSolarIlluminance => _DirectSolarIlluminance;



            /// <summary>
            /// Takes the shared engineInputReader and reads nothing until InitializeReader.
            /// </summary>
            internal DaylightingSettingsParser(BinaryReader engineInputReader)
            {
                _reader = engineInputReader;
            }

            public void InitializeReader()
            {
                // ReadChar decodes one character with the reader's encoding. Only an exact 'T'
                // turns calculations on; 't' or 'F' turns them off.
                var calculateDaylightFactor = _reader.ReadChar();
                _DoDayLightingCalcs = calculateDaylightFactor == 'T';

                if (_DoDayLightingCalcs)
                {
                    // The fields below are present only when the flag is 'T'; otherwise the
                    // section is that single character.
                    _DaylightDataPath = ParsingHelpers.ReadQuotedString(_reader);
                    _ProjectLocation = ParsingHelpers.ReadQuotedString(_reader);

                    _Longitude = _reader.ReadSingle();
                    _Latitude = _reader.ReadSingle();
                    _Month = _reader.ReadInt32();
                    _Day = _reader.ReadInt32();
                    _CivilTime = _reader.ReadSingle();
                    // One character is read and kept as a string.
                    _DaylightSavingTime = new string(_reader.ReadChars(1));
                    _BuildingOrientation = _reader.ReadSingle();

                    _GroundRho = _reader.ReadSingle();
                    _CIESkyNumber = _reader.ReadInt32();
                    _HorizontalSkyIlluminance = _reader.ReadSingle();
                    _DirectSolarIlluminance = _reader.ReadSingle();
                }
                else
                {
                    // Placeholder values fill every property when the section holds only the flag,
                    // so nothing from an earlier call remains.
                    _DaylightDataPath = "-N/A ";
                    _ProjectLocation = "-N/A ";
                    _Longitude = -1000.0f;
                    _Latitude = -1000.0f;
                    _Month = -13;
                    _Day = -1000;
                    _CivilTime = -1000.0f;
                    _DaylightSavingTime = "F";
                    _BuildingOrientation = -1000.0f;
                    _GroundRho = -1000.0f;
                    _CIESkyNumber = -1000;
                    _HorizontalSkyIlluminance = -1000.0f;
                    _DirectSolarIlluminance = -1000.0f;
                }
            }
        }

        /// <summary>
        /// Parse EngineInput.bin for Calc grids.
        /// </summary>
        private class CalcGridsParser : ICalcGridsReader
        {
            private BinaryReader _reader;

            private int _NumberOfCalcGrids;
            public int NumberOfCalcGrids => _NumberOfCalcGrids;

            private int _CalcGridCounter = 0;

            private int _ID;
            public int ID => _ID;

            private int _BoundaryType;
            public int BoundaryType => _BoundaryType;

            private int _BoundaryVertexCount;
            public int BoundaryVertexCount => _BoundaryVertexCount;

            private List<Vector3> _BoundaryPolygonVertices = new List<Vector3>();
            public List<Vector3> BoundaryPolygonVertices => _BoundaryPolygonVertices;

            private string _CalcType = string.Empty;
            public string CalcType => _CalcType;

            private Vector3 _CalcPointNormal;
            public Vector3 CalcPointNormal => _CalcPointNormal;

            private Vector3 _SupplementalCalcVector;
            public Vector3 SupplementalCalcVector => _SupplementalCalcVector;

            private float _ReflectanceOrDeclination;
            public float ReflectanceOrDeclination => _ReflectanceOrDeclination;

            private int _NumberOfPoints;
            public int NumberOfPoints => _NumberOfPoints;

            private List<Vector3> _PointLocation = new List<Vector3>();
            public List<Vector3> PointLocation => _PointLocation;

            /// <summary>
            /// One record: ID, boundary type and boundary vertex count (three ints), the vertices,
            /// a 14-character calc type, two vectors, one float, the point count, and then one
            /// vector plus one float per point. With 4 boundary vertices, 2 points and one-byte
            /// characters, that is 12+48+14+24+4+4+32 = 138 bytes.
            /// </summary>
            public bool LoadNextEntity()
            {
                if (_CalcGridCounter < _NumberOfCalcGrids)
                {
                    _ID = _reader.ReadInt32();

                    _BoundaryType = _reader.ReadInt32();
                    _BoundaryVertexCount = _reader.ReadInt32();

                    _BoundaryPolygonVertices = new List<Vector3>(_BoundaryVertexCount);

                    for (var i = 0; i < _BoundaryVertexCount; i++)
                    {
                        _BoundaryPolygonVertices.Add(ParsingHelpers.ReadVector3(_reader));
                    }

                    // All 14 characters are kept, without trimming.
                    _CalcType = new string(_reader.ReadChars(14));
                    _CalcPointNormal = ParsingHelpers.ReadVector3(_reader);
                    _SupplementalCalcVector = ParsingHelpers.ReadVector3(_reader);

                    _ReflectanceOrDeclination = _reader.ReadSingle();

                    _NumberOfPoints = _reader.ReadInt32();

                    _PointLocation = new List<Vector3>(_NumberOfPoints);

                    // Each point is 16 bytes: a 12-byte vector and then a float that is read only
                    // to move past it.
                    for (var i = 0; i < _NumberOfPoints; i++)
                    {
                        _PointLocation.Add(ParsingHelpers.ReadVector3(_reader));
                        //    may be used for allowance height, ignore
                        var heightAllowance = _reader.ReadSingle();
                    }

                    _CalcGridCounter += 1;

                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Three header ints; only the grid count is kept, and it must be read before
            /// LoadNextEntity.
            /// </summary>
            public void InitializeReader()
            {
                _NumberOfCalcGrids = _reader.ReadInt32();
                var cumulativeSurfaceOffset = _reader.ReadInt32();
                var cumulativeTotalVertices = _reader.ReadInt32();
            }

            public CalcGridsParser(BinaryReader engineInputReader)
            {
                _reader = engineInputReader;
            }
        }
    }

    internal static class ParsingHelpers
    {
        /// <summary>
        /// Arguments are evaluated left to right, so the three floats fill X, Y and Z in file order
        /// (12 bytes).
        /// </summary>
        internal static Vector3 ReadVector3(BinaryReader inputStream)
        {
            return new Vector3(inputStream.ReadSingle(), inputStream.ReadSingle(), inputStream.ReadSingle());
        }

        /// <summary>
        /// Swaps rows and columns: the input's Mij becomes the result's Mji, and the diagonal is
        /// unchanged.
        /// </summary>
        internal static Matrix4x4 TransposeMatrix4x4(Matrix4x4 m)
        {
            return new Matrix4x4(
                        m.M11,    m.M21,    m.M31,    m.M41, 
                        m.M12,    m.M22,    m.M32,    m.M42,
                        m.M13,    m.M23,    m.M33,    m.M43, 
                        m.M14,    m.M24,    m.M34,    m.M44);
        }

        /// <summary>
        /// Consumes one character. If it is a quote, reads up to the closing quote and returns the
        /// text between, so "abc" consumes five characters and returns abc, and "" returns an empty
        /// string. Any other first character is consumed and lost, and an empty string is returned.
        /// A missing closing quote reads on until ReadChar throws at the end of the stream.
        /// </summary>
        internal static string ReadQuotedString(BinaryReader inputStream)
        {
            var firstChar = inputStream.ReadChar();
            
            //
            // Convert quoted strings in engine input file to phase Illum strings
            //

            if (firstChar == '"')
            {
                char nextChar;

                var sb = new StringBuilder();

                do
                {
                    nextChar = inputStream.ReadChar();

                    // The closing quote ends the loop and is not added to the text.
                    if (nextChar != '"')
                        sb.Append(nextChar);

                } while (nextChar != '"');

                return sb.ToString();
            }

            return "";
        }
    }
}
