/*
 * Holds one luminaire's photometric web: header text, lamp and ballast values, signed luminous
 * dimensions, an optional tilt table and a candela grid indexed by horizontal and vertical angle.
 * File readers are built with this object, and an XML path writes and reads a Photometry element
 * whose Header and Photometrics children mirror the fields. The angle arrays and the grid are kept
 * the same size by their setters, so resizing either side resizes the other. Negative dimensions
 * mark rounded shapes, which GetLuminousBoxDimensions turns into a positive box no smaller than
 * the minimums given at construction. Zonal lumens, spacing criteria and CIE class are computed on
 * first read and cached.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using CYRINO.Photom.Photometry_Files;
using VelsaZo.CalcPrimitives;
using File = System.IO.File;

namespace CYRINO.Photom
{
    //========================================================================
    /// <summary>
    /// Class that describes generic photoemtric data
    /// </summary>
    public class GenericPhotoData
    {
        #region Private Members
        
        //header information
        Dictionary<string, string> headerData = new Dictionary<string, string>();

        /// <summary>
        /// May hold -1, which PhotometricsFromNode accepts as relative photometry; any other value
        /// at or below zero is rejected there.
        /// </summary>
        float lampLumens;
        int numLamps = 1;
        float ratedLumens;

        //dimensional information
        Vector3 originalFileDimensions;
        /// <summary>
        /// Setting this through OriginalFileUnits also recomputes _conversionFactor; writing the
        /// field alone would leave the factor stale.
        /// </summary>
        Units originalUnits;
        /// <summary>
        /// Stored in output units with a sign per axis: a negative component marks a rounded
        /// dimension, which GetRoundedCount counts and GetLuminousBoxDimensions resolves.
        /// </summary>
        Vector3 standardizedDimensions;
        /// <summary>
        /// X is the minimum length, Y the width and Z the height, each made non-negative by the
        /// constructor; they act as the floor in both SetLuminousDimensions and
        /// GetLuminousBoxDimensions.
        /// </summary>
        Vector3 minDimensions;
        /// <summary>
        /// Physical fixture size, kept apart from the luminous box and not written by the XML
        /// methods.
        /// </summary>
        Vector3 fixtureDimensions;

        //photometric information
        WebTypes photoType = WebTypes.TypeC;
        float inputWatts;
        /// <summary>
        /// Multiplier from original file units to output units; it stays 1 until OriginalFileUnits
        /// is set, so dimensions set before then are stored unconverted.
        /// </summary>
        float _conversionFactor = 1;
        float ballastFactor = 1;
        /// <summary>
        /// A value of -1 means unset; none of the XML methods here read or write this factor.
        /// </summary>
        float ballastLampPhotometricFactor = -1;
        float[] vertAngles = new float[0];
        float[] horAngles = new float[0];
        /// <summary>
        /// Indexed [horizontal, vertical], so the property setters keep GetLength(0) equal to
        /// horAngles.Length and GetLength(1) equal to vertAngles.Length.
        /// </summary>
        double[,] intensities = new double[0, 0];

        /// <summary>
        /// When false, ValidateAngles skips the tilt arrays and PhotometricsToNode writes no Tilt
        /// element.
        /// </summary>
        bool tiltExists;
        LampToLumTypes lampToLuminaire = LampToLumTypes.Vertical;
        /// <summary>
        /// Tilt angles and factors are parallel arrays; each setter resizes the other so index i
        /// always pairs an angle with its factor.
        /// </summary>
        float[] tiltAngles = [];
        float[] tiltFactors = [];
        string tiltFilename = "";

        /// <summary>
        /// Written as the version attribute; AllFromNode overwrites it with the version it reads
        /// and rejects anything newer than currentFileVersion.
        /// </summary>
        float formatVersion;
        /// <summary>
        /// AllFromNode accepts a node only when its format attribute equals this exact string, and
        /// it stores what it read back into this field.
        /// </summary>
        string format = "CYRINO-GenericPhotoData";
        float currentFileVersion = 1.2f;

        Units outputUnits;

        /// <summary>
        /// An empty array, or -1 in the scalar fields below, marks a value not yet computed; the
        /// getters use that to trigger the PhotomCommon calculations.
        /// </summary>
        double[] _zonalLumens = [];
        double _zonalLumensTotal = -1;
        double _zonalLumensUp = -1;
        double _zonalLumensDown = -1;

        double _spacingCriteria0 = -1;
        double _spacingCriteria90 = -1;
        /// <summary>
        /// An empty string plays the same not-computed role for the CIE class.
        /// </summary>
        string _cieClass = "";
        #endregion
        #region Enumerations
        /// <summary>
        /// These numbers are what the PhotometricType value attribute holds; PhotoType maps any
        /// other number to Unknown.
        /// </summary>
        public enum WebTypes : int
        {
            TypeC = 1,
            TypeB = 2,
            TypeA = 3,
            Unknown = 0
        }

        /// <summary>
        /// These numbers are what the LampToLuminaire value attribute holds; any other byte maps to
        /// Unknown.
        /// </summary>
        enum LampToLumTypes : int
        {
            Vertical = 1,
            HorizontalAlong90 = 2,
            HorizontalAlong0 = 3,
            Unknown = 0
        }
        #endregion

        #region Constructors

        //---------------------------------------------------------------------
        //Constructors - There is no copy constructor and there are no null value constructors
        //---------------------------------------------------------------------
        public GenericPhotoData(Units outputUnits, float minWidth, float minLength, float minHeight)
        {
            // New objects carry the current format version, so a save writes currentFileVersion
            // unless a load has replaced it.
            formatVersion = currentFileVersion;
            this.outputUnits = outputUnits;

            // Absolute values make a negative minimum still act as a floor; the X slot takes
            // minLength and Y takes minWidth, whatever the parameter order.
            minDimensions = new(
                Math.Abs(minLength),
                Math.Abs(minWidth),
                Math.Abs(minHeight));
        }

        /// <summary>
        /// One value serves as the floor for all three axes.
        /// </summary>
        public GenericPhotoData(Units outputUnits, float minDimension)
            : this(outputUnits,
                   minDimension,
                   minDimension,
                   minDimension) { }

        public GenericPhotoData(string iesFilepath, Units outputUnits, float minWidth, float minLength, float minHeight)
            : this(outputUnits, minWidth, minLength, minHeight)
        {
            // A missing file leaves the object at its defaults rather than throwing, and the
            // FileRead result is not kept, so the constructor gives no sign of whether anything
            // loaded.
            if (File.Exists(iesFilepath))
            {
                FileRead(iesFilepath);
            }
        }

        public GenericPhotoData(string iesFilepath, Units outputUnits, float minDimension)
            : this(iesFilepath, outputUnits, minDimension, minDimension, minDimension) { }

        // The engine input parser names a photometric file by path alone. Its name field is padded
        // to a fixed width; Windows drops trailing spaces when it opens a path, and trimming them
        // here does the same on every platform.
        public GenericPhotoData(string iesFilepath)
            : this(iesFilepath.TrimEnd(' ', '\0'), Units.Feet, 0) { }

        public GenericPhotoData(byte[] byteArray, Units outputUnits, float minWidth, float minLength, float minHeight)
            : this(outputUnits, minWidth, minLength, minHeight)
        {
            // The boolean result is dropped, so a failed parse shows only through the data that
            // was or was not filled.
            ReadByteArray(byteArray);
        }

        public GenericPhotoData(byte[] byteArray, Units outputUnits, float minDimension)
            : this(byteArray, outputUnits, minDimension, minDimension, minDimension) { }

        //there are some classes (namely XMLPhotomFile and SerializationHelper) that need a "dummy" constructor.
        //so, I am making this internal so that they can "see" it, but that it won't clutter API users with something
        //that they don't "need" and won't likely use"
        internal GenericPhotoData() : this(Units.Feet, 0) { }
        #endregion
        #region Methods

        //initializes the radial grid for the radiometric calcs
        public void PopulateRadiometricPrimitive(RadiometricPrimitive primitive)
        {
            // Only the constructor runs; the engine instance is not stored, so whatever it does to
            // the primitive happens during construction with this object as its source.
            new HermiteInterpolationEngine(this, primitive);
        }
        
        //initializes a luminous geometry primitive for the radiometric calcs
        public LuminousGeometryPrimitive GetGeometryPrimitive()
        {
            // Uses the resolved box, so rounding, absolute values and minimums all apply before
            // the primitive is built.
            Vector3 dimensions = GetLuminousBoxDimensions();
            return new LuminousGeometryPrimitive(dimensions.X, dimensions.Y, dimensions.Z);
        }

        public Vector3[][] GetLuminousBoxVerts()
        {
            // Returns six faces of four corners each, centred on the origin: face 0 is the bottom,
            // 1 the -y side, 2 the +x side, 3 the +y side, 4 the -x side and 5 the top. Each face
            // is wound so its right-hand normal points out of the box; for face 0 the edges
            // (2L,0,0) and (0,-2W,0), with L and W the half-sizes, give a normal along -z.
            Vector3[][] returnValue = new Vector3[6][];
            // The dimensions arrive already resolved and positive, so every half-size below is
            // non-negative.
            Vector3 dimens = GetLuminousBoxDimensions();
            float lPrime = dimens.X / 2;		//   8---------7 s 
            float wPrime = dimens.Y / 2;		//  /|        /|  in
            float hPrime = dimens.Z / 2;		// 5---------6 |  l=.5x
            //   | |       | |  low      
            returnValue[0] = new Vector3[4];    // | 4-------|-3  h=.5z
            returnValue[0][0] = new(-lPrime, wPrime, -hPrime);
            returnValue[0][1] = new(lPrime, wPrime, -hPrime);
            returnValue[0][2] = new(lPrime, -wPrime, -hPrime);
            returnValue[0][3] = new(-lPrime, -wPrime, -hPrime);
            returnValue[1] = new Vector3[4];    // |/        |/   w=.5y
            returnValue[1][0] = new(-lPrime, -wPrime, -hPrime); // 1---------2	
            returnValue[1][1] = new(lPrime, -wPrime, -hPrime);
            returnValue[1][2] = new(lPrime, -wPrime, hPrime);
            returnValue[1][3] = new(-lPrime, -wPrime, hPrime);
            returnValue[2] = new Vector3[4];
            returnValue[2][0] = new(lPrime, -wPrime, -hPrime);
            returnValue[2][1] = new(lPrime, wPrime, -hPrime);
            returnValue[2][2] = new(lPrime, wPrime, hPrime);
            returnValue[2][3] = new(lPrime, -wPrime, hPrime);
            returnValue[3] = new Vector3[4];
            returnValue[3][0] = new(lPrime, wPrime, -hPrime);
            returnValue[3][1] = new(-lPrime, wPrime, -hPrime);
            returnValue[3][2] = new(-lPrime, wPrime, hPrime);
            returnValue[3][3] = new(lPrime, wPrime, hPrime);
            returnValue[4] = new Vector3[4];
            returnValue[4][0] = new(-lPrime, wPrime, -hPrime);
            returnValue[4][1] = new(-lPrime, -wPrime, -hPrime);
            returnValue[4][2] = new(-lPrime, -wPrime, hPrime);
            returnValue[4][3] = new(-lPrime, wPrime, hPrime);
            returnValue[5] = new Vector3[4];
            returnValue[5][0] = new(-lPrime, -wPrime, hPrime);
            returnValue[5][1] = new(lPrime, -wPrime, hPrime);
            returnValue[5][2] = new(lPrime, wPrime, hPrime);
            returnValue[5][3] = new(-lPrime, wPrime, hPrime);
            return returnValue;
        }

        public Vector3 GetLuminousBoxDimensions()
        {
            var l = standardizedDimensions.X;
            var w = standardizedDimensions.Y;
            var h = standardizedDimensions.Z;
            // The count of negative components picks the rounding rule: two negatives are treated
            // as rounded in two axes, three as rounded in all three, and zero or one negative only
            // has its sign removed.
            int negatives = GetRoundedCount();

            if (negatives == 2)
            {
                // Only the negative components go through RoundedDimension2D; the positive third
                // one is kept as is.
                if (l < 0) l = PhotomCommon.RoundedDimension2D(l);
                if (w < 0) w = PhotomCommon.RoundedDimension2D(w);
                if (h < 0) h = PhotomCommon.RoundedDimension2D(h);
            }
            else if (negatives == 3)
            {
                l = PhotomCommon.RoundedDimension3D(l);
                w = PhotomCommon.RoundedDimension3D(w);
                h = PhotomCommon.RoundedDimension3D(h);
            }
            // Abs comes after rounding so a lone negative or any rounding result becomes a size,
            // then each axis is raised to its minimum. With minimums of 0.1 and stored (-0.05, 2,
            // 3), the single negative skips rounding and gives length 0.1, width 2, height 3.
            l = Math.Abs(l);
            w = Math.Abs(w);
            h = Math.Abs(h);
            l = Math.Max(l, minDimensions.X);
            w = Math.Max(w, minDimensions.Y);
            h = Math.Max(h, minDimensions.Z);

            return new(l, w, h);
        }

        /// <summary>
        /// Returns the stored signed values unchanged, without rounding or flooring.
        /// </summary>
        public Vector3 GetLM63StandardizedLuminousDimensions() => standardizedDimensions;

        /// <summary>
        /// Sets the luminous dimensions of the fixture
        ///   WARNING!!!
        ///   The values are positive for unrounded dimensions and negative for
        ///   rounded dimensions! If length is negative, LengthR is the value of
        ///   the dimension rounded in 1, 2, or 3-Dimensions!
        /// </summary>
        /// <param name="length"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void SetLuminousDimensions(float length, float width, float height)
        {
            // Converting first means the minimums below are compared in output units.
            length *= _conversionFactor;
            width *= _conversionFactor;
            height *= _conversionFactor;

            // Small values are pushed out to the minimum while keeping their sign, so a rounded
            // flag survives: with minimum 0.5, -0.2 becomes -0.5 and 0.1 becomes 0.5; zero counts
            // as positive and becomes 0.5.
            if ( Math.Abs(length) < minDimensions.X )
            {
                 length =  (length >= 0) ?  minDimensions.X : - minDimensions.X;
            }
            if (Math.Abs(width) < minDimensions.Y)
            {
                width = (width >= 0) ? minDimensions.Y : -minDimensions.Y;
            }
            if (Math.Abs(height) < minDimensions.Z)
            {
                height = (height >= 0) ? minDimensions.Z : -minDimensions.Z;
            }
            standardizedDimensions = new(length, width, height);
        }

        //sets the fixture dimensions, but do not alter the photometric file dimensions
        public void SetFixtureDimensions(float length, float width, float height)
        {
            // Same unit conversion as SetLuminousDimensions, but with no minimum and no sign
            // handling.
            length *= _conversionFactor;
            width *= _conversionFactor;
            height *= _conversionFactor;

            fixtureDimensions = new(length, width, height);
        }
        #endregion

        #region Properties

        /// <summary>
        /// This value (preferably) is read and written to/from a Header tag
        /// </summary>
        public float LampLumens
        {
            get { return lampLumens; }
            set { lampLumens = value; }
        }

        /// <summary>
        /// This value (preferably) is read and written to/from a Header tag
        /// </summary>
        public float RatedLumens
        {
            get { return ratedLumens; }
            set { ratedLumens = value; }
        }

        /// <summary>
        /// This value is read and written to/from a Photometrics tag
        /// </summary>
        public float BallastFactor
        {
            get { return ballastFactor; }
            set { ballastFactor = value; }
        }
        public float BallastLampPhotometricFactor
        {
            get { return ballastLampPhotometricFactor; }
            set { ballastLampPhotometricFactor = value; }
        }

        /// <summary>
        /// This value is read and written to/from a Photometrics tag
        /// </summary>
        public float InputWatts
        {
            get { return inputWatts; }
            set { inputWatts = value; }
        }

        /// <summary>
        /// This value is read and written to/from a Photometrics tag
        /// </summary>
        public int NumberLamps
        {
            get { return numLamps; }
            set { numLamps = value; }
        }

        /// <summary>
        /// Exposed as a number; the setter maps 1, 2 and 3 and turns anything else into Unknown
        /// rather than throwing, leaving PhotometricsFromNode to reject it.
        /// </summary>
        public long PhotoType
        {
            get { return (int)photoType; }
            set
            {
                photoType = value switch
                {
                    1 => WebTypes.TypeC,
                    2 => WebTypes.TypeB,
                    3 => WebTypes.TypeA,
                    _ => WebTypes.Unknown,
                };
            }
        }

        /// <summary>
        /// This value is read and written to/from a Tilt tag
        /// </summary>
        public byte LampToLuminaire
        {
            get { return (byte)lampToLuminaire; }
            set
            {
                // Any byte outside 1 to 3 becomes Unknown, which TiltDataFromNode rejects when
                // reading XML.
                lampToLuminaire = value switch
                {
                    1 => LampToLumTypes.Vertical,
                    2 => LampToLumTypes.HorizontalAlong90,
                    3 => LampToLumTypes.HorizontalAlong0,
                    _ => LampToLumTypes.Unknown,
                };
            }
        }

        //only alters the length coordinate
        public float FixtureLength
        {
            get { return fixtureDimensions.X; }
            // fixtureDimensions is a struct field, so assigning X changes the stored field in
            // place and leaves the other two axes alone.
            set { fixtureDimensions.X = value; }
        }

        //only alters the width coordinate
        public float FixtureWidth
        {
            get { return fixtureDimensions.Y; }
            set { fixtureDimensions.Y = value; }
        }

        //only alters the height coordinate
        public float FixtureHeight
        {
            get { return fixtureDimensions.Z; }
            set { fixtureDimensions.Z = value; }
        }

        public Vector3 OriginalFileDimensions
        {
            get => originalFileDimensions;
            set => originalFileDimensions = value;
        }

        public Units OriginalFileUnits
        {
            get => originalUnits;
            set
            {
                // The factor is output over original, so lengths passed in original units to
                // SetLuminousDimensions and SetFixtureDimensions are scaled into output units.
                originalUnits = value;
                _conversionFactor = PhotomCommon.GetUnitConversionFactor(outputUnits) / PhotomCommon.GetUnitConversionFactor(originalUnits);
            }
        }

        public float[] HorizAngles
        {
            get => horAngles;
            set
            {
                // The array is stored by reference, not copied, so later edits by the caller show
                // up here; the grid is resized only when its row count differs, keeping the
                // overlapping values.
                horAngles = value;
                if (intensities.GetLength(0) != horAngles.Length)
                {
                    intensities = ResizeIntensityArray(intensities, horAngles.Length, vertAngles.Length);
                }
            }
        }

        public int NumHorizAngles
        {
            get => horAngles.Length;
            set
            {
                // Array.Resize keeps the leading angles and pads with zeros; the grid is rebuilt
                // on every set, even when the size did not change.
                Array.Resize(ref horAngles, value);
                intensities = ResizeIntensityArray(intensities, horAngles.Length, vertAngles.Length);
            }
        }

        public float HorizAngle(int index)
        {
            // Out-of-range indexes return 0, which looks the same as a real 0 degree angle, so
            // callers that must tell them apart check NumHorizAngles first.
            if (index >= 0 && index < NumHorizAngles)
            {
                return horAngles[index];
            }
            return 0;
        }

        public bool HorizAngle(int index, float value)
        {
            // Returns false instead of throwing, and never grows the array, so a write past the
            // end is ignored.
            if (index >= 0 && index < horAngles.Length)
            {
                horAngles[index] = value;
                return true;
            }
            return false;
        }

        public float[] VertAngles
        {
            get => vertAngles;
            set
            {
                vertAngles = value;
                // Columns follow vertAngles the same way rows follow horAngles.
                if (intensities.GetLength(1) != vertAngles.Length)
                {
                    intensities = ResizeIntensityArray(intensities, horAngles.Length, vertAngles.Length);
                }
            }
        }

        public int NumVertAngles
        {
            get => vertAngles.Length;
            set
            {
                // Growing adds zero angles and zero intensity columns at the end; shrinking drops
                // the last columns.
                Array.Resize(ref vertAngles, value);
                intensities = ResizeIntensityArray(intensities, horAngles.Length, vertAngles.Length);
            }
        }

        public float VertAngle(int index)
        {
            if (index >= 0 && index < NumVertAngles)
            {
                return vertAngles[index];
            }
            return 0;
        }

        public bool VertAngle(int index, float value)
        {
            if (index >= 0 && index < vertAngles.Length)
            {
                vertAngles[index] = value;
                return true;
            }
            return false;
        }

        public double[,] Intensities
        {
            get => intensities;
            set
            {
                // Here the grid is the source: the angle arrays are resized to match it, and any
                // added angles read 0.
                intensities = value;
                if (intensities.GetLength(0) != horAngles.Length)
                {
                    Array.Resize(ref horAngles, intensities.GetLength(0));
                }
                if (intensities.GetLength(1) != vertAngles.Length)
                {
                    Array.Resize(ref vertAngles, intensities.GetLength(1));
                }
            }
        }

        public double[] FlattenedIntensityArray
        {
            get
            {
                // Flattened vertical-major: all horizontal values for the first vertical angle,
                // then the next. With 2 horizontal and 3 vertical angles, intensities[1,2] lands
                // at 2 * 2 + 1 = 5.
                double[] rtnVal = new double[intensities.GetLength(0) * intensities.GetLength(1)];
                for (int h_index = 0; h_index < intensities.GetLength(0); h_index++)
                {
                    for (int v_index = 0; v_index < intensities.GetLength(1); v_index++)
                    {
                        // NumHorizAngles serves as the stride; it equals GetLength(0) as long as
                        // the setters keep the grid and angles in step.
                        rtnVal[v_index * NumHorizAngles + h_index] = intensities[h_index, v_index];
                    }
                }
                return rtnVal;
            }
        }

        public double Intensity(int horIndex, int vertIndex)
        {
            // Bounds are checked against the grid itself, not the angle arrays.
            if (horIndex >= 0 && vertIndex >= 0 && horIndex < intensities.GetLength(0) && vertIndex < intensities.GetLength(1))
            {
                return intensities[horIndex, vertIndex];
            }
            return 0;
        }

        public bool Intensity(int horIndex, int vertIndex, double value)
        {
            if (horIndex >= 0 && vertIndex >= 0 && horIndex < intensities.GetLength(0) && vertIndex < intensities.GetLength(1))
            {
                intensities[horIndex, vertIndex] = value;
                return true;
            }
            return false;
        }

        public bool TiltExists
        {
            get => tiltExists;
            set => tiltExists = value;
        }

        public float[] TiltAngles
        {
            // Write-only; values are read back one at a time through TiltAngle(index).
            set
            {
                tiltAngles = value;
                if (tiltAngles.Length != tiltFactors.Length)
                {
                    // Growing the factors pads with zeros; shrinking drops trailing factors.
                    Array.Resize(ref tiltFactors, tiltAngles.Length);
                }
            }
        }

        public int NumTiltAngles
        {
            get => tiltAngles.Length;
            set
            {
                Array.Resize(ref tiltAngles, value);
                if (tiltFactors.Length != tiltAngles.Length)
                {
                    Array.Resize(ref tiltFactors, tiltAngles.Length);
                }
            }
        }

        public float TiltAngle(int index)
        {
            if (index >= 0 && index < tiltAngles.Length)
            {
                return tiltAngles[index];
            }
            return 0;
        }

        public bool TiltAngle(int index, float value)
        {
            if (index >= 0 && index < tiltAngles.Length)
            {
                tiltAngles[index] = value;
                return true;
            }
            return false;
        }

        public float[] TiltFactors
        {
            set
            {
                // Mirrors TiltAngles: the angle array is resized to match, any added angles
                // reading 0.
                tiltFactors = value;
                if (tiltAngles.Length != tiltFactors.Length)
                {
                    Array.Resize(ref tiltAngles, tiltFactors.Length);
                }
            }
        }

        public float TiltFactor(int index)
        {
            if (index >= 0 && index < tiltFactors.Length)
            {
                return tiltFactors[index];
            }
            return 0;
        }

        public bool TiltFactor(int index, float value)
        {
            if (index >= 0 && index < tiltFactors.Length)
            {
                tiltFactors[index] = value;
                return true;
            }
            return false;
        }

        public string TiltFileName
        {
            get => tiltFilename;
            set => tiltFilename = value;
        }

        public string PhotoTypeName
        {
            get
            {
                // The letter is written as element text in XML; only the numeric value attribute
                // is read back.
                return photoType switch
                {
                    WebTypes.TypeA => "A",
                    WebTypes.TypeB => "B",
                    WebTypes.TypeC => "C",
                    _ => "Unknown",
                };
            }
        }

        public string LampToLuminaireName
        {
            get
            {
                // Display text only; TiltDataToNode writes it beside the numeric value, which is
                // what gets read back.
                return lampToLuminaire switch
                {
                    LampToLumTypes.Vertical => "Vertical",
                    LampToLumTypes.HorizontalAlong90 => "Horizontal-Along 90",
                    LampToLumTypes.HorizontalAlong0 => "Horizontal-Along 0",
                    _ => "Unknown",
                };
            }
        }

        public string GetHeaderData(string key)
        {
            // Missing keys give an empty string, and HeaderToNode skips empty values, so setting a
            // field to empty drops it from XML output.
            if (headerData.ContainsKey(key))
            {
                return headerData[key];
            }
            return string.Empty;
        }

        public string Filename
        {
            // Stored under "Filename" without brackets, unlike the other header keys.
            get => GetHeaderData("Filename");
            set => SetHeaderData("Filename", value);
        }

        public string ReportNumber
        {
            get => GetHeaderData("[TEST]");
            set => SetHeaderData("[TEST]", value);
        }

        public string TestLab
        {
            get => GetHeaderData("[TESTLAB]");
            set => SetHeaderData("[TESTLAB]", value);
        }

        public string TestDate
        {
            get => GetHeaderData("[DATE]");
            set => SetHeaderData("[DATE]", value);
        }

        public string FileDate
        {
            get => GetHeaderData("[ISSUEDATE]");
            set => SetHeaderData("[ISSUEDATE]", value);
        }

        public string NearField
        {
            get => GetHeaderData("[NEARFIELD]");
            set => SetHeaderData("[NEARFIELD]", value);
        }

        public string Manufacturer
        {
            get => GetHeaderData("[MANUFAC]");
            set => SetHeaderData("[MANUFAC]", value);
        }

        public string LumCatNumber
        {
            get => GetHeaderData("[LUMCAT]");
            set => SetHeaderData("[LUMCAT]", value);
        }

        public string LumDescription
        {
            get => GetHeaderData("[LUMINAIRE]");
            set => SetHeaderData("[LUMINAIRE]", value);
        }

        public string LampCatNumber
        {
            get => GetHeaderData("[LAMPCAT]");
            set => SetHeaderData("[LAMPCAT]", value);
        }

        public string LampDescription
        {
            get => GetHeaderData("[LAMP]");
            set => SetHeaderData("[LAMP]", value);
        }

        public string BallastCatNumber
        {
            get => GetHeaderData("[BALLASTCAT]");
            set => SetHeaderData("[BALLASTCAT]", value);
        }

        public string BallastDescription
        {
            get => GetHeaderData("[BALLAST]");
            set => SetHeaderData("[BALLAST]", value);
        }

        public string MaintenanceCat
        {
            get => GetHeaderData("[MAINTCAT]");
            set => SetHeaderData("[MAINTCAT]", value);
        }

        public string Distribution
        {
            get => GetHeaderData("[DISTRIBUTION]");
            set => SetHeaderData("[DISTRIBUTION]", value);
        }

        public string FlashArea
        {
            get => GetHeaderData("[FLASHAREA]");
            set => SetHeaderData("[FLASHAREA]", value);
        }

        public string LampPosition
        {
            get => GetHeaderData("[LAMPPOSITION]");
            set => SetHeaderData("[LAMPPOSITION]", value);
        }

        public string Search
        {
            get => GetHeaderData("[SEARCH]");
            set => SetHeaderData("[SEARCH]", value);
        }

        public string InfoLink
        {
            get => GetHeaderData("[_INFOLINK]");
            set => SetHeaderData("[_INFOLINK]", value);
        }

        public string Other
        {
            get => GetHeaderData("[OTHER]");
            set => SetHeaderData("[OTHER]", value);
        }

        public string ColorConstant
        {
            get => GetHeaderData("[COLORCONSTANT]");
            set => SetHeaderData("[COLORCONSTANT]", value);
        }

        public string LampColorTemp
        {
            get => GetHeaderData("[LAMPCOLORTEMP]");
            set => SetHeaderData("[LAMPCOLORTEMP]", value);
        }

        public string LampCRI
        {
            get => GetHeaderData("[LAMPCRI]");
            set => SetHeaderData("[LAMPCRI]", value);
        }

        public string FileGenerationType
        {
            get => GetHeaderData("[FILEGENERATIONTYPE]");
            set => SetHeaderData("[FILEGENERATIONTYPE]", value);
        }

        public string UserDefined(string key)
        {
            // Any key can be used, bracketed or not; HeaderToNode writes unknown keys under their
            // bracket-trimmed name.
            return GetHeaderData(key);
        }

        public void UserDefined(string key, string value)
        {
            SetHeaderData(key, value);
        }

        public Dictionary<string, string> HeaderData
        {
            // Returns and replaces the live dictionary, so edits through it bypass SetHeaderData.
            get => headerData;
            set => headerData = value;
        }

        public double[] ZonalLumens
        {
            get
            {
                // An empty array means not computed yet; PhotomCommon.CalculateZonalLumens runs
                // with this object and the field is returned as it stands afterward.
                if (_zonalLumens.Length == 0)
                {
                    PhotomCommon.CalculateZonalLumens(this);
                }
                return _zonalLumens;
            }
            set
            {
                // Exactly 19 values are required; any other length throws and leaves the cache
                // unchanged.
                if (value.Length != 19)
                {
                    throw new InvalidPhotometryDataException($"Zonal Lumens must have 19 values, but received {value.Length}.");
                }
                _zonalLumens = value;
            }
        }

        public double ZonalLumensDown
        {
            get
            {
                // A negative value is the not-computed sentinel; the setters reject negatives, so
                // once a value is set it cannot be put back to unknown through them, and a later
                // change to the intensities does not reset it.
                if (_zonalLumensDown < 0)
                {
                    PhotomCommon.CalculateZonalLumens(this);
                }
                return _zonalLumensDown;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidPhotometryDataException("Zonal Lumens Down must be non-negative.");
                }
                _zonalLumensDown = value;
            }
        }

        public double ZonalLumensUp
        {
            get
            {
                if (_zonalLumensUp < 0)
                {
                    PhotomCommon.CalculateZonalLumens(this);
                }
                return _zonalLumensUp;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidPhotometryDataException("Zonal Lumens Up must be non-negative.");
                }
                _zonalLumensUp = value;
            }
        }

        public double TotalLumens
        {
            get
            {
                if (_zonalLumensTotal < 0)
                {
                    PhotomCommon.CalculateZonalLumens(this);
                }
                return _zonalLumensTotal;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidPhotometryDataException("Zonal Lumens Total must be non-negative.");
                }
                _zonalLumensTotal = value;
            }
        }

        public double SpacingCriteria0
        {
            get
            {
                // Spacing criteria use the same -1 sentinel and are filled by
                // PhotomCommon.CalculateSpacingCriterion, which CIEClass also calls.
                if (_spacingCriteria0 < 0)
                {
                    PhotomCommon.CalculateSpacingCriterion(this);
                }
                return _spacingCriteria0;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidPhotometryDataException("Spacing Criteria 0 degrees must be non-negative.");
                }
                _spacingCriteria0 = value;
            }
        }

        public double SpacingCriteria90
        {
            get
            {
                if (_spacingCriteria90 < 0)
                {
                    PhotomCommon.CalculateSpacingCriterion(this);
                }
                return _spacingCriteria90;
            }
            set
            {
                if (value < 0)
                {
                    throw new InvalidPhotometryDataException("Spacing Criteria 90 degrees must be non-negative.");
                }
                _spacingCriteria90 = value;
            }
        }

        public string CIEClass
        {
            get
            {
                // Null or empty means not computed; the setter accepts any string, and setting it
                // empty makes the next read recalculate.
                if (string.IsNullOrEmpty(_cieClass))
                {
                    PhotomCommon.CalculateSpacingCriterion(this);
                }
                return _cieClass;
            }
            set => _cieClass = value;
        }
        #endregion
        #region Methods
        public bool ReadByteArray(byte[] byteArray)
        {
            // The IES reader is tried first, and only if it returns false are the same bytes tried
            // as an EU file; an exception from either reader makes the result false.
            var retVal = false;
            try
            {
                // The readers are built with this object, and the returned flag is the only result
                // taken from them here.
                var photFile = new IESFile(this);
                retVal = photFile.ByteArrayRead(byteArray);
                if (retVal)
                {
                    return retVal;
                }
                var euFile = new EUFile(this);
                retVal = euFile.ByteArrayRead(byteArray);
            }
            catch (Exception _)
            {
                return false;
            }
            return retVal;
        }

        //---------------------------------------------------------------------
        //Member Functions (public)
        //---------------------------------------------------------------------
        public bool FileRead(string fileName)
        {
            PhotometryFile reader = default;
            var retVal = false;
            // The existence check comes before the try, so a missing file returns false without
            // building a reader.
            if (!File.Exists(fileName)) return false;

            try
            {
                FileInfo fileInfo = new(fileName);
                // The reader is chosen by extension alone, compared in lower case so ".IES" and
                // ".ies" match; any other extension leaves reader null and the method returns
                // false.
                switch (fileInfo.Extension.ToLower())
                {
                    case ".ies":
                        reader = new IESFile(this);
                        break;
                    case ".ldt":
                        reader = new EUFile(this);
                        break;
                    case ".cib":
                    case ".tms":
                    case ".cb1":
                        reader = new TM14File();
                        break;
                    case ".pho":
                        reader = new XMLPhotomFile();
                        break;
                }
                if (reader != null) retVal = reader.FileRead(fileName);
            }
            catch (Exception _)
            {
                return false;
            }

            return retVal;
        }

        //---------------------------------------------------------------------
        //XML I/O Functions
        //---------------------------------------------------------------------
        public bool LoadFromFile(string filename)
        {
            // Unlike AllFromNode, errors thrown by XmlDocument.Load are not caught here, so a
            // malformed file throws to the caller.
            if (File.Exists(filename))
            {
                XmlDocument doc = new();
                doc.Load(filename);
                XmlElement headerNode = doc.DocumentElement!;      //if null, AllFromNode will return false;
                if (headerNode != null) return AllFromNode(headerNode);
            }
            return false;
        }

        public bool LoadFromString(string xmlString)
        {
            //if there is data, read from the string
            if (!String.IsNullOrEmpty(xmlString))
            {
                XmlDocument doc = new();
                // LoadXml throws on malformed text outside any try; the catch in AllFromNode
                // covers only the reading of a well-formed document.
                doc.LoadXml(xmlString);
                if (doc.DocumentElement != null) return AllFromNode(doc.DocumentElement!);
            }
            return false;
        }

        public bool LoadFromNode(XmlElement node)
        {
            if (node != null) return AllFromNode(node);
            return false;
        }

        /// <summary>
        /// This returns false when nothing was written, including when the name is empty
        /// or building the XML fails.
        /// </summary>
        public bool SaveToFile(string fileName)
        {
            if (fileName.Length > 0)
            {
                XmlDocument doc = new();
                // A null parent makes the Photometry element the document root.
                if (AllToNode(doc, null))
                {
                    doc.Save(fileName);
                    return true;
                }
            }
            return false;
        }

        public string SaveToString()
        {
            XmlDocument doc = new();
            // An empty string signals failure, since a successful build always produces at least
            // the Photometry element.
            if (AllToNode(doc, null)) return doc.OuterXml;
            return "";
        }

        public bool SaveToNode(XmlNode parentNode)
        {
            // The element is built in the parent's owning document so it can be appended there; an
            // XmlDocument passed as parent has a null OwnerDocument and returns false.
            if (parentNode != null && parentNode.OwnerDocument != null) return AllToNode(parentNode.OwnerDocument, parentNode);
            return false;
        }
        #endregion
        #region Protected Member Functions
        //----------------------------------------------------------------------
        // XML I/O functions (protected)
        //----------------------------------------------------------------------
        internal bool AllToNode(XmlDocument xmlDoc, XmlNode parentNode)
        {
            // Children are built first and the Photometry element is appended last, so a failure
            // while building leaves the target document or parent untouched.
            try
            {
                //check for no input
                if (xmlDoc == null)
                {
                    throw new XMLMissingDataException("XML file is empty");
                }
                var element = xmlDoc.CreateElement("Photometry");
                element.SetAttribute("format", format);
                // Invariant culture keeps the decimal point as '.', so the attribute does not
                // depend on the machine's locale.
                element.SetAttribute("version", formatVersion.ToString(CultureInfo.InvariantCulture));
                HeaderToNode(xmlDoc, element);
                PhotometricsToNode(xmlDoc, element);

                //append the Photometry tag
                if (parentNode == null)
                {
                    xmlDoc.AppendChild(element);
                }
                else
                {
                    parentNode.AppendChild(element);
                }
                return true;
            }
            catch (Exception _)
            {
                return false;
            }
        }
        //------------------------------------------------------------------------
        private void HeaderToNode(XmlDocument xmlDoc, XmlElement parentNode)
        {
            // Entries are written in the dictionary's enumeration order, one element per non-empty
            // value.
            var headerNode = xmlDoc.CreateElement("Header");
            foreach (var pair in headerData)
            {
                if (!string.IsNullOrEmpty(pair.Value) && pair.Value != "Filename")
                {
                    switch (pair.Key)
                    {
                        case "[TEST]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Test", pair.Value);
                            break;
                        case "[TESTLAB]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "TestLab", pair.Value);
                            break;
                        case "[DATE]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "TestDate", pair.Value);
                            break;
                        case "[ISSUEDATE]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "IssueDate", pair.Value);
                            break;
                        case "[NEARFIELD]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "NearField", pair.Value);
                            break;
                        case "[MANUFAC]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Manufacturer", pair.Value);
                            break;
                        case "[LUMCAT]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LuminaireCatalog", pair.Value);
                            break;
                        case "[LUMINAIRE]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LuminaireDescription", pair.Value);
                            break;
                        case "[LAMPCAT]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LampCatalog", pair.Value);
                            break;
                        case "[LAMP]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LampDescription", pair.Value);
                            break;
                        case "[BALLAST]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "BallastDescription", pair.Value);
                            break;
                        case "[BALLASTCAT]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "BallastCatalog", pair.Value);
                            break;
                        case "[MAINTCAT]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "MaintenanceCat", pair.Value);
                            break;
                        case "[DISTRIBUTION]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Distribution", pair.Value);
                            break;
                        case "[FLASHAREA]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "FlashArea", pair.Value);
                            break;
                        case "[LAMPPOSITION]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LampPosition", pair.Value);
                            break;
                        case "[SEARCH]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Search", pair.Value);
                            break;
                        case "[_INFOLINK]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "InfoLink", pair.Value);
                            break;
                        case "[OTHER]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Other", pair.Value);
                            break;
                        case "[COLORCONSTANT]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "ColorConstant", pair.Value);
                            break;
                        case "[LAMPCOLORTEMP]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LampColorTemp", pair.Value);
                            break;
                        case "[LAMPCRI]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "LampCRI", pair.Value);
                            break;
                        // [Line1], [Line8] and [OTHER] all write an Other element, so one header
                        // can hold several; HeaderFromNode assigns each in turn to Other, and the
                        // last one read is the one kept.
                        case "[Line1]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Other", pair.Value);
                            break;
                        case "[Line8]":
                            XMLHelper.ToNode(headerNode, xmlDoc, "Other", pair.Value);
                            break;
                        default:
                            // Unknown keys are written under their key with the brackets trimmed.
                            // HeaderFromNode stores them back under that trimmed name as
                            // user-defined data, except FILEGENERATIONTYPE, which goes back to
                            // FileGenerationType.
                            XMLHelper.ToNode(headerNode, xmlDoc, PhotomCommon.TrimBrackets(pair.Key), pair.Value);
                            break;

                    }
                }
            }
            parentNode.AppendChild(headerNode);
        }

        private void PhotometricsToNode(XmlDocument xmlDoc, XmlElement parentNode)
        {
            //append the Photometrics tag
            var photometricNode = xmlDoc.CreateElement("Photometrics");

            // Tilt is written first inside Photometrics only when TiltExists; the reader finds it
            // by name, so its position is layout, not parsing.
            if (TiltExists)
                TiltDataToNode(xmlDoc, photometricNode);

            XMLHelper.ToNode(photometricNode, xmlDoc, "NumberLamps", NumberLamps);
            XMLHelper.ToNode(photometricNode, xmlDoc, "LampLumens", LampLumens);
            XMLHelper.ToNode(photometricNode, xmlDoc, "NumberHorizontalAngles", NumHorizAngles);
            XMLHelper.ToNode(photometricNode, xmlDoc, "NumberVerticalAngles", NumVertAngles);
            // The element text is the type letter and the value attribute holds 1, 2 or 3, or 0
            // for Unknown; only the attribute is read back.
            XMLHelper.ToNode(photometricNode, xmlDoc, "PhotometricType", PhotoTypeName).SetAttribute("value", PhotoType.ToString(CultureInfo.InvariantCulture));

            //append the LuminousDimensions tag
            var luminousDimsNode = xmlDoc.CreateElement("LuminousDimensions");
            // Dimensions are written signed and in output units, so rounded flags survive a save
            // and load; LuminousDimensionsFromNode stores them back without conversion or
            // minimums.
            XMLHelper.ToNode(luminousDimsNode, xmlDoc, "Length", standardizedDimensions.X);
            XMLHelper.ToNode(luminousDimsNode, xmlDoc, "Width", standardizedDimensions.Y);
            XMLHelper.ToNode(luminousDimsNode, xmlDoc, "Height", standardizedDimensions.Z);
            photometricNode.AppendChild(luminousDimsNode);

            // Rated lumens, the ballast-lamp factor and the fixture and original file dimensions
            // have no element here, so they do not survive an XML round trip.
            XMLHelper.ToNode(photometricNode, xmlDoc, "BallastFactor", BallastFactor);
            XMLHelper.ToNode(photometricNode, xmlDoc, "InputWatts", InputWatts);

            IntensitiesToNode(xmlDoc, photometricNode);
            parentNode.AppendChild(photometricNode);
        }

        private void TiltDataToNode(XmlDocument xmlDoc, XmlElement parentNode)
        {
            //append the tag parent tag
            var tiltNode = xmlDoc.CreateElement("Tilt");

            // The value attribute carries the 1 to 3 code that TiltDataFromNode reads; the text is
            // the display name.
            XMLHelper.ToNode(tiltNode, xmlDoc, "LampToLuminaire", LampToLuminaireName).SetAttribute("value", LampToLuminaire.ToString(CultureInfo.InvariantCulture));

            XMLHelper.ToNode(tiltNode, xmlDoc, "NumberTiltFactors", NumTiltAngles);
            TiltFactorsToNode(xmlDoc, tiltNode);

            parentNode.AppendChild(tiltNode);
        }

        private void TiltFactorsToNode(XmlDocument xmlDoc, XmlElement parentNode)
        {
            var tiltFactorsNode = xmlDoc.CreateElement("TiltFactors");

            for (var tiltIndex = 0; tiltIndex < NumTiltAngles; tiltIndex++)
            {                
                // Each Factor element carries its factor as text and its angle as an attribute,
                // the layout TiltFactorsFromNode expects.
                XMLHelper.ToNode(tiltFactorsNode, xmlDoc, "Factor", TiltFactor(tiltIndex)).SetAttribute("angle", TiltAngle(tiltIndex).ToString(CultureInfo.InvariantCulture));
            }
            parentNode.AppendChild(tiltFactorsNode);
        }

        private void IntensitiesToNode(XmlDocument xmlDoc, XmlElement parentNode)
        {
            var intensitiesNode = xmlDoc.CreateElement("Intensities");
            {
                XmlElement horizNode;
                // One Horizontal element per row, each holding every vertical angle again, so the
                // vertical angles are repeated NumHorizAngles times in the output.
                for (int hIndex = 0; hIndex < NumHorizAngles; hIndex++)
                {
                    horizNode = xmlDoc.CreateElement("Horizontal");
                    horizNode.SetAttribute("angle", HorizAngle(hIndex).ToString(CultureInfo.InvariantCulture));
                    for (var vIndex = 0; vIndex < NumVertAngles; vIndex++)
                    {                        
                        XMLHelper.ToNode(horizNode, xmlDoc, "Vertical", Intensity(hIndex, vIndex)).SetAttribute("angle", VertAngle(vIndex).ToString(CultureInfo.InvariantCulture));
                    }
                    intensitiesNode.AppendChild(horizNode);
                }
            }
            parentNode.AppendChild(intensitiesNode);
        }

        //--------------------------------------------------------------------------
        internal bool AllFromNode(XmlElement parentNode)
        {
            var saveSearchLang = "";
            if (parentNode == null) return false;
            try
            {
                //Setup the parser...
                var selectionLanguageAttribute = parentNode.Attributes["SelectionLanguage"];
                // When the element has a SelectionLanguage attribute, it is set to XPath while the
                // children are read and given back its old value after a successful read.
                if (selectionLanguageAttribute != null)
                {
                    saveSearchLang = selectionLanguageAttribute.Value;
                    selectionLanguageAttribute.Value = "XPath";
                }

                format = XMLHelper.GetStringFromAttribute(parentNode, "format", "");
                // The format must match exactly; any other value, including an empty one from a
                // missing attribute, throws and the method returns false.
                if (format == "CYRINO-GenericPhotoData")
                {
                    formatVersion = XMLHelper.GetNumberFromAttribute<float>(parentNode, "version");
                    Console.WriteLine(formatVersion);
                    {
                        // Versions up to currentFileVersion are accepted: with 1.2 current, a file
                        // at 1.0 loads and one at 1.3 is rejected.
                        if (formatVersion > currentFileVersion)
                            throw new XMLInvalidDataException("Format not recognized");
                        // The Header is read before Photometrics; both are found as direct
                        // children, and a missing one throws inside its reader.
                        HeaderFromNode(parentNode.SelectSingleNode("./Header"));
                        PhotometricsFromNode(parentNode.SelectSingleNode("./Photometrics"));
                    }
                }
                else
                {
                    throw new XMLInvalidDataException("Format not recognized");
                }
                if (selectionLanguageAttribute != null)
                    selectionLanguageAttribute.Value = saveSearchLang;
                return true;
            }
            catch (Exception _)
            {
                // Every parse error, missing element and validation exception ends here as false;
                // fields set before the failure keep their new values.
                return false;
            }
        }
        //---------------------------------------------------------------------
        private void HeaderFromNode(XmlNode parentNode)
        {
            if (parentNode == null)
                throw new XMLMissingDataException("The required <Header> element is missing from the file");

            // Existing header entries are not cleared first, so keys absent from the XML keep what
            // this object held, and each element found overwrites its key.
            foreach (XmlNode headerNode in parentNode.ChildNodes)
            {
                if (headerNode != null)
                {
                    switch (headerNode.Name)
                    {
                        case "Test":
                            ReportNumber = headerNode.InnerText;
                            break;
                        case "TestLab":
                            TestLab = headerNode.InnerText;
                            break;
                        case "TestDate":
                            TestDate = headerNode.InnerText;
                            break;
                        case "IssueDate":
                            FileDate = headerNode.InnerText;
                            break;
                        case "NearField":
                            NearField = headerNode.InnerText;
                            break;
                        case "Manufacturer":
                            Manufacturer = headerNode.InnerText;
                            break;
                        case "LuminaireCatalog":
                            LumCatNumber = headerNode.InnerText;
                            break;
                        case "LuminaireDescription":
                            LumDescription = headerNode.InnerText;
                            break;
                        case "LampCatalog":
                            LampCatNumber = headerNode.InnerText;
                            break;
                        case "LampDescription":
                            LampDescription = headerNode.InnerText;
                            break;
                        case "BallastCatalog":
                            BallastCatNumber = headerNode.InnerText;
                            break;
                        case "BallastDescription":
                            BallastDescription = headerNode.InnerText;
                            break;
                        case "MaintenanceCat":
                            MaintenanceCat = headerNode.InnerText;
                            break;
                        case "Distribution":
                            Distribution = headerNode.InnerText;
                            break;
                        case "FlashArea":
                            FlashArea = headerNode.InnerText;
                            break;
                        case "LampPosition":
                            LampPosition = headerNode.InnerText;
                            break;
                        case "Search":
                            Search = headerNode.InnerText;
                            break;
                        case "InfoLink":
                            InfoLink = headerNode.InnerText;
                            break;
                        case "Other":
                            Other = headerNode.InnerText;
                            break;
                        case "ColorConstant":
                            ColorConstant = headerNode.InnerText;
                            break;
                        case "LampColorTemp":
                            LampColorTemp = headerNode.InnerText;
                            break;
                        case "LampCRI":
                            LampCRI = headerNode.InnerText;
                            break;
                        case "FILEGENERATIONTYPE":
                            FileGenerationType = headerNode.InnerText;
                            break;
                        default:
                            // Element names that match no case are stored under the element name
                            // itself, without brackets.
                            if (!String.IsNullOrEmpty(headerNode.Name))
                                UserDefined(headerNode.Name, headerNode.InnerText);
                            break;
                    }
                }
            }
        }

        //---------------------------------
        private void PhotometricsFromNode(XmlNode parentNode)
        {
            if (parentNode == null)
                throw new XMLMissingDataException("The required <Photometrics> element is missing from the file.");

            //read the tilt data, if any
            TiltDataFromNode(parentNode.SelectSingleNode("./Tilt"));

            NumberLamps = XMLHelper.GetNumberFromChildNode<int>(parentNode, "NumberLamps");
            // Values are checked as they are read, so the first bad one stops the load with the
            // earlier ones already stored.
            if (NumberLamps <= 0)
                throw new InvalidPhotometryDataException("The number of Lamps must be greater than zero");
            LampLumens = XMLHelper.GetNumberFromChildNode<float>(parentNode, "LampLumens");
            // -1 is the one non-positive value allowed, kept for relative photometry.
            if ((LampLumens <= 0) && (LampLumens != -1))
                throw new InvalidPhotometryDataException("The Lamp Lumens must be greater than zero or a -1 for relative photometry");

            var numHz = XMLHelper.GetNumberFromChildNode<int>(parentNode, "NumberHorizontalAngles");
            if (numHz < 1)
                throw new InvalidPhotometryDataException("The number of Horizontal Angles must be greater than zero");

            var numV = XMLHelper.GetNumberFromChildNode<int>(parentNode, "NumberVerticalAngles");
            if (numV < 1)
                throw new InvalidPhotometryDataException("The number of Vertical Angles must be greater than zero.");

            // Counts in the Intensities element are checked before the resize, so a mismatch
            // throws before the angle arrays and grid change size.
            ValidateIntensityCounts(parentNode.SelectSingleNode("./Intensities"), numHz, numV);
            // Setting both counts rebuilds the grid at numHz by numV; IntensitiesFromNode then
            // overwrites every cell, since the counts already match.
            NumHorizAngles = numHz;
            NumVertAngles = numV;

            XmlNode typeNode = parentNode.SelectSingleNode("./PhotometricType");
            if (typeNode == null)
                throw new XMLMissingDataException("The required <PhotometricType> tag is missing from <Photometrics> tag");

            // The type must be stored before IntensitiesFromNode, because ValidateAngles at its
            // end checks angle ranges for the stored type.
            PhotoType = XMLHelper.GetNumberFromAttribute<int>(typeNode, "value");
            if (photoType == WebTypes.Unknown)
                throw new InvalidPhotometryDataException("The Photometric Type must be a 1(Type C), 2(Type B) or 3(Type A)");

            //Obtain the luminous Dimensions
            LuminousDimensionsFromNode(parentNode.SelectSingleNode("./LuminousDimensions"));


            //read the ballast factor ---------------------
            BallastFactor = XMLHelper.GetNumberFromChildNode<float>(parentNode, "BallastFactor");
            // Zero passes this check; only a negative ballast factor is rejected.
            if (BallastFactor < 0)
                throw new InvalidPhotometryDataException("The Ballast Factor must be positive");

            //read the input watts -----------
            InputWatts = XMLHelper.GetNumberFromChildNode<float>(parentNode, "InputWatts");
            if (InputWatts < 0)
                new InvalidPhotometryDataException("The Input Watts must be positive");

            // Intensities come last so the counts, type and tilt state they are checked against
            // are already in place.
            IntensitiesFromNode(parentNode.SelectSingleNode("./Intensities"));
        }

        //---------------------------------------------------------------------
        private void TiltDataFromNode(XmlNode parentNode)
        {
            if (parentNode == null)
            {
                // Clearing the flag on a missing element drops any tilt state from an earlier
                // load.
                TiltExists = false;
                return;
            }
            tiltExists = true;
            var lampLumNode = parentNode.SelectSingleNode("./LampToLuminaire");
            if (lampLumNode == null)
                throw new XMLMissingDataException("The required <LampToLuminaire> element is missing from the file");

            // Only the value attribute is read; the element text is ignored.
            LampToLuminaire = XMLHelper.GetNumberFromAttribute<byte>(lampLumNode, "value");
            if (lampToLuminaire == LampToLumTypes.Unknown)
                throw new InvalidPhotometryDataException("The Tilt lamp to luminaire geometry must be a 1, 2, or 3");

            var numTiltFactors = XMLHelper.GetNumberFromChildNode<int>(parentNode, "NumberTiltFactors");
            if (numTiltFactors < 1)
                throw new InvalidPhotometryDataException("The number of Tilt Factors must be greater than zero.");

            var tiltFactorsNode = parentNode.SelectSingleNode("./TiltFactors");
            if (tiltFactorsNode == null)
                throw new XMLMissingDataException("The required <TiltFactors> element is missing from the file");
            var factorNodes = tiltFactorsNode.SelectNodes("./Factor");
            // The number of Factor children must equal NumberTiltFactors before NumTiltAngles
            // resizes the tilt arrays.
            if (factorNodes == null || factorNodes.Count != numTiltFactors)
                throw new XMLInvalidDataException("Incorrect number of <Factor> tags under the <TiltFactors> tag");
            // Resizing the angles also resizes the factors to the same count.
            NumTiltAngles = numTiltFactors;

            TiltFactorsFromNode(parentNode.SelectSingleNode("./TiltFactors"));
        }

        private void TiltFactorsFromNode(XmlNode parentNode)
        {
            //find parent Tilt node
            if (parentNode == null)
                throw new XMLMissingDataException("The required <TiltFactors> element is missing from the file");

            //find child elements
            var factorNodeList = parentNode.SelectNodes("./Factor");
            if (factorNodeList == null || factorNodeList.Count == 0)
                throw new XMLMissingDataException("There are not any <Factor> tags under the <TiltFactors> tag");
            if (factorNodeList.Count != NumTiltAngles)
                throw new XMLInvalidDataException("Incorrect number of <Factor> tags under the <TiltFactors> tag");
            //read in the factors
            for (var factor = 0; factor < NumTiltAngles; factor++)
            {
                // Each angle and factor is stored first and checked after, so on failure the
                // offending value is already in the arrays.
                this.TiltAngle(factor, XMLHelper.GetNumberFromAttribute<float>(factorNodeList[factor], "angle"));
                this.TiltFactor(factor, XMLHelper.GetNumberFromNode<float>(factorNodeList[factor]));
                // Equal neighbouring angles pass; only a decrease, such as 30 after 45, throws.
                if (factor > 0 && this.TiltAngle(factor) < this.TiltAngle(factor - 1))
                    throw new XMLInvalidDataException("The Tilt Factor Angles must be in ascending order");
                // A factor of zero passes; only a negative one throws.
                if (this.TiltFactor(factor) < 0)
                    throw new InvalidPhotometryDataException("The Tilt Factors must be positive");
            }
        }
        //-----------------------------------------

        private void LuminousDimensionsFromNode(XmlNode parentNode)
        {
            if (parentNode == null)
                throw new XMLMissingDataException("The required <LuminousDimensions> element is missing from the file");

            float l = XMLHelper.GetNumberFromChildNode<float>(parentNode, "Length");
            float w = XMLHelper.GetNumberFromChildNode<float>(parentNode, "Width");
            float h = XMLHelper.GetNumberFromChildNode<float>(parentNode, "Height");
            // Values are stored as read, signed, with no unit conversion and no minimum, unlike
            // SetLuminousDimensions.
            standardizedDimensions = new(l, w, h);
        }

        //-----------------------------------------
        private void IntensitiesFromNode(XmlNode parentNode)
        {
            if (parentNode == null)
                throw new XMLMissingDataException("The required <Intensities> element is missing from the file.");

            //find child elements
            var horNodeList = parentNode.SelectNodes("./Horizontal");
            if (horNodeList == null)
                throw new XMLMissingDataException("There are not any <Horizontal> tags under the <Intesities> tag");
            // NumHorizAngles was set from NumberHorizontalAngles after ValidateIntensityCounts
            // matched it, so this check repeats that guard.
            if (horNodeList.Count != NumHorizAngles)
                throw new XMLInvalidDataException("Incorrect number of <Horizontal> tags under the <Intesities> tag");
            //read in intensities
            for (var horIndex = 0; horIndex < horNodeList.Count; horIndex++)
            {
                // Each horizontal angle comes from the angle attribute of its Horizontal element,
                // in document order.
                HorizAngle(horIndex, XMLHelper.GetNumberFromAttribute<float>(horNodeList[horIndex], "angle"));
                if (horIndex > 0 && HorizAngle(horIndex) < HorizAngle(horIndex - 1))
                    throw new XMLInvalidDataException("The Horizontal Angles must be in ascending order");

                var vertNodeList = horNodeList[horIndex].SelectNodes("./Vertical");
                if (vertNodeList == null)
                    throw new XMLMissingDataException("There are not any <Vertical> tags under the " +
                                                        $"<HorizontalAngel={HorizAngle(horIndex)}> tag");
                if (vertNodeList.Count != NumVertAngles)
                    throw new XMLInvalidDataException("Incorrect number of <Vertical> tags under the " +
                                                        $"<HorizontalAngel={HorizAngle(horIndex)}> tag");
                for (var vertIndex = 0; vertIndex < vertNodeList.Count; vertIndex++)
                {
                    // Every row rewrites the shared vertical angle array, so the angles from the
                    // last Horizontal element are the ones kept; the ascending check runs within
                    // each row.
                    VertAngle(vertIndex, XMLHelper.GetNumberFromAttribute<float>(vertNodeList[vertIndex], "angle"));
                    if (vertIndex > 0 && VertAngle(vertIndex) < VertAngle(vertIndex - 1))
                        throw new XMLInvalidDataException("The Vertical Angles must be in ascending order");

                    // Candela values of zero are allowed; only negatives throw.
                    Intensity(horIndex, vertIndex, XMLHelper.GetNumberFromNode<double>(vertNodeList[vertIndex]));
                    if (Intensity(horIndex, vertIndex) < 0)
                        throw new InvalidPhotometryDataException("All Candela values must be greater than or equal to 0");
                }
            }
            // Angle ranges are checked only after the whole grid is read, using the type and tilt
            // state already stored.
            ValidateAngles();
        }
        #endregion
        #region Private Helper Functions    
        //----------------------------------------------------------------------
        private static void ValidateIntensityCounts(XmlNode intensitiesNode, int numHz, int numV)
        {
            // Walks the whole Intensities element once, before any array is resized, checking for
            // numHz Horizontal children that each hold numV Vertical children.
            if (intensitiesNode == null)
                throw new XMLMissingDataException("The required <Intensities> element is missing from the file.");
            var horNodeList = intensitiesNode.SelectNodes("./Horizontal");
            if (horNodeList == null || horNodeList.Count != numHz)
                throw new XMLInvalidDataException("Incorrect number of <Horizontal> tags under the <Intesities> tag");
            foreach (XmlNode horNode in horNodeList)
            {
                var vertNodeList = horNode.SelectNodes("./Vertical");
                if (vertNodeList == null || vertNodeList.Count != numV)
                    throw new XMLInvalidDataException("Incorrect number of <Vertical> tags under the <Horizontal> tag");
            }
        }

        private static double[,] ResizeIntensityArray(double[,] original, int length0, int length1)
        {
            // Copies the overlapping block of the old grid into a new one, leaving new cells at 0;
            // going from 3 by 4 to 2 by 5, rows 0 to 1 and columns 0 to 3 are copied and column 4
            // is zero.
            double[,] tmp = new double[length0, length1];
            // length0 and length1 are reused as the copy limits, the smaller of the old and new
            // size in each dimension.
            length0 = ((original.GetLength(0) <= tmp.GetLength(0)) ? original.GetLength(0) : tmp.GetLength(0));
            length1 = ((original.GetLength(1) <= tmp.GetLength(1)) ? original.GetLength(1) : tmp.GetLength(1));
            for (var i = 0; i < length0; i++)
                for (var j = 0; j < length1; j++)
                    tmp[i, j] = original[i, j];
            return tmp;
        }

        private void SetHeaderData(string key, string value, bool overwrite = true)
        {
            if (headerData.ContainsKey(key) && !overwrite)
            {
                //This actually won't ever happen, available data is always overwritten with 
                //the data read from the IES (since it is always read (last) on creation of the PhotometricData).
                headerData[key] = headerData[key] + " " + value;
                return;
            }
            // With the default overwrite, the value replaces any earlier one for the key.
            headerData[key] = value;
        }

        private int GetRoundedCount()
        {
            // Counts the negative components, which mark rounded dimensions; the result runs from
            // 0 to 3.
            var numRound = 0;
            if (standardizedDimensions.X < 0) numRound++;
            if (standardizedDimensions.Y < 0) numRound++;
            if (standardizedDimensions.Z < 0) numRound++;
            return numRound;
        }

        /// <summary>
        /// This batch of tests validates the angles based upon the photometry type.
        /// </summary>
        private void ValidateAngles()
        {
            // The array index 0 always exists here, because PhotometricsFromNode requires at least
            // one horizontal and one vertical angle.
            if (photoType == WebTypes.TypeC)
            {
                if (horAngles[0] == 0)
                {
                    // A Type C web starting at 0 may end at 0, at 90, or at 180 or more; an end of
                    // 45 or 120 throws.
                    if (horAngles.Last() != 0 && horAngles.Last() != 90 && horAngles.Last() < 180)
                        throw new InvalidPhotometryDataException("For Type C photometry, the last horizontal angle must by 90 or greater than or equal to 180 degrees");
                }
                else if (horAngles[0] == 90)
                {
                    // A Type C web starting at 90 must end at exactly 270.
                    if (horAngles.Last() != 270)
                        throw new InvalidPhotometryDataException("For Type C photometry, the last horizontal angle must be equal to 270 degrees if the first equals 90");
                }
                else
                    throw new InvalidPhotometryDataException("For Type C photometry, the first horizontal angle must be 0 or 90 degrees.");
            }
            else
            {
                // Type A and B are checked only on their first horizontal angle; Unknown never
                // reaches here because PhotometricsFromNode rejects it before reading intensities.
                if (horAngles[0] != 0 && horAngles[0] != -90)
                    throw new InvalidPhotometryDataException("For Type A and Type B photometry, the first horizontal angle must be 0 or -90 degrees");
            }
            if (photoType == WebTypes.TypeC)
            {
                // Type C vertical angles must start at 0 or 90 and end at 90 or 180, so 0 to 90, 0
                // to 180 and 90 to 180 all pass.
                if (vertAngles[0] != 0 && vertAngles[0] != 90)
                    throw new InvalidPhotometryDataException("For Type C photometry, the first vertical angle must be 0 or 90 degrees");
                if (vertAngles.Last() != 90 && vertAngles.Last() != 180)
                {
                    throw new InvalidPhotometryDataException("For Type C photometry, the last vertical angle must be 90 or 180 degrees");
                }
            }
            else
            {
                // Type A and B vertical angles may start at -180, -90 or 0 and must end at 90 or
                // 180.
                if (vertAngles[0] != 0 && vertAngles[0] != -90 && vertAngles[0] != -180)
                    throw new InvalidPhotometryDataException("For Type A and Type B photometry, the first vertical angle must be -180, -90, or 0 degrees");
                if (vertAngles.Last() != 90 && vertAngles.Last() != 180)
                {
                    throw new InvalidPhotometryDataException("For Type A and Type B photometry, the last vertical angle must be 90 or 180 degrees");
                }
            }

            if (tiltExists)
            {
                // The tilt arrays hold at least one entry here, since TiltDataFromNode requires
                // one or more factors.
                if (tiltAngles[0] != 0)
                    throw new InvalidPhotometryDataException("The Tilt Factor Angles must begin with 0");

                if (tiltAngles.Last() != 90 && tiltAngles.Last() != 180)
                    throw new InvalidPhotometryDataException("The Tilt Factor Angles must end with 90 or 180");
            }
        }

        /// <summary>
        /// This widens the vertical angles. For a web starting at 90, the intensities are moved to
        /// follow their angles. The added columns start at zero.
        /// </summary>
        public void FillVerticalAngles()
        {
            //for type C files
            if ((vertAngles.First() == 0) && (vertAngles.Last() == 90))
            {
                // Reached only for a vertical array running 0 to 90; an empty array makes First
                // throw before either branch.
                var originalNumber = NumVertAngles;
                float vAngle180 = 180;
                // Growing NumVertAngles keeps the existing angles and intensity columns and
                // appends zeroed ones, so only the added angles need filling.
                NumVertAngles = originalNumber * 2 - 1;
                var lastIndex = NumVertAngles - 1;
                // Angles past the original count are reflected about 180 using lastIndex -
                // i, which indexes back into the original half. For example, 0, 45 and 90 with
                // originalNumber 3 give a new size of 5, so index 3 gets 180 - 45 = 135 and index
                // 4 gets 180 - 0 = 180.
                for (var i = originalNumber; i < NumVertAngles; i++) VertAngle(i, vAngle180 - VertAngle(lastIndex - i));
                return;
            }

            //for Type B & A files
            if ((vertAngles.First() == 90) && (vertAngles.Last() == 180))
            {
                // ToArray copies the angles because the loops below overwrite vertAngles in place
                // while still reading the old values.
                var originalAngles = vertAngles.ToArray();
                var originalLength = originalAngles.Length;
                var originalLastIndex = originalLength - 1;
                // Holds the old grid: the NumVertAngles setter swaps in a new array, so the
                // original values stay readable through this reference.
                var originalIntensities = intensities;
                NumVertAngles = originalLength * 2 - 1;

                for (var i = 0; i < originalLength; i++)
                {
                    // The first half reflects the old angles about their end: for 90, 135, 180 the
                    // new indexes 0 to 2 get 180 - 180 = 0, 180 - 135 = 45 and 180 - 90 = 90.
                    VertAngle(i, originalAngles.Last() - originalAngles[originalLastIndex - i]);
                }

                for (var i = 1; i < originalLength; i++)
                {
                    // The second half copies the old angles after the first, so indexes 3 and 4
                    // get 135 and 180, giving 0, 45, 90, 135, 180.
                    VertAngle(originalLength + i - 1, originalAngles[i]);
                }

                // Columns before originalLastIndex, the added angles below 90, are zeroed; from
                // there column i takes old column i - originalLastIndex, so with 3 old angles
                // column 2 at 90 takes old column 0.
                for (var h = 0; h < NumHorizAngles; h++)
                    for (var i = 0; i < NumVertAngles; i++)
                        Intensity(h, i, i < originalLastIndex ? 0 : originalIntensities[h, i - originalLastIndex]);
            }
        }

        public void MirrorHorizontalAnglesAndIntensities()
        {
            // Type B webs are left as they are; Type A and C go on to the checks below.
            if (photoType == WebTypes.TypeB)
                return;

            //Type C move from 0 - 90 to 180
            if ((horAngles.First() == 0) && (horAngles.Last() == 90))
            {
                // This branch runs only for a web running 0 to 90; growing NumHorizAngles keeps
                // the old rows and appends zeroed ones for the loop to fill.
                int originalNumber = NumHorizAngles;
                float hAngle180 = 180;
                NumHorizAngles = originalNumber * 2 - 1;
                int lastIndex = NumHorizAngles - 1;
                // Each new row mirrors an earlier one about 180: for 0, 45, 90 the size becomes 5,
                // index 3 gets 135 and the intensities of row 1, and index 4 gets 180 and row 0.
                for (int i = originalNumber; i < NumHorizAngles; i++)
                {
                    HorizAngle(i, hAngle180 - HorizAngle(lastIndex - i));
                    for (int j = 0; j < NumVertAngles; j++)
                        Intensity(i, j, Intensity(lastIndex - i, j));
                }
            }
            // This also runs right after the block above, because a web just mirrored to 0 to 180
            // now matches; a 0 to 90 web therefore ends up 0 to 360 with 9 rows in one call.
            if ((horAngles.First() == 0) && (horAngles.Last() == 180))
            {
                int originalNumber = NumHorizAngles;
                float hAngle360 = 360;
                NumHorizAngles = originalNumber * 2 - 1;
                int lastIndex = NumHorizAngles - 1;
                for (int i = originalNumber; i < NumHorizAngles; i++)
                {
                    // Angles past 180 are 360 minus the mirrored angle: with 0 to 180 in steps of
                    // 45, index 5 gets 360 - 135 = 225 and copies row 3, and index 8 gets 360 and
                    // copies row 0.
                    HorizAngle(i, hAngle360 - HorizAngle(lastIndex - i));
                    for (int j = 0; j < NumVertAngles; j++)
                        Intensity(i, j, Intensity(lastIndex - i, j));
                }
            }
        }
        #endregion

    }
    //========================================================================
}
