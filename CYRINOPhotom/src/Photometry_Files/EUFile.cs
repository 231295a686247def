using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace CYRINO.Photom.Photometry_Files
{
    /// <summary>
    /// Represents a photometry file in EULUMDAT format.
    /// </summary>
    /// <remarks>The EUFile class is used for reading and processing photometry data from files that conform
    /// to the EULUMDAT format, which is commonly used for lighting design and analysis. It implements methods for
    /// reading photometry files and converting their contents. Currently provides minimal functionality focused on
    /// reading and extracting photometry data.</remarks>
    internal class EUFile : PhotometryFile
    {
        /// <summary>
        /// Type of luminaire symmetry as 0..3
        /// </summary>
        private enum IType { point_asymmetrical = 0, symmetry_about_vertical_axis = 1, linear = 2, point_symmetrical = 3 }

        /// <summary>
        /// Symmetry as 0..4 
        /// </summary>
        private enum ISymmetry { none = 0, about_vertical = 1, bi_0_180_plane = 2, bi_90_270_plane = 3, quad = 4 }


        private EUFile.IType iType;

        private EUFile.ISymmetry iSymmetry;

        private const float TOLERANCE = 0.000001f;

        // Distances and sizes in mm
        private float luminousLength;
        private float luminousWidth;
        private float luminousHeight0;
        private float luminousHeight90;
        private float luminousHeight180;
        private float luminousHeight270;

        // Downward luminaire tilt during measurement, in degrees
        private float tilt;

        private int numStandardLamps;

        private float conversionFactor = 1.0f; // Conversion factor applied to the intensity values

        /// <summary>
        /// Initializes a new instance of the EUFile class with the specified photometric data.
        /// </summary>
        /// <param name="genericPhotoData">The generic photometric data to be associated with the EU photometry file. If null, default data is created.</param>
        public EUFile(GenericPhotoData genericPhotoData)
        {
            // The supplied data object is used as it is, so parsing writes straight into the
            // caller's instance.
            if (genericPhotoData != null)
            {
                PhotoData = genericPhotoData;
            }
            else
            {
                // Default data is created only when the caller passes null.
                PhotoData = new GenericPhotoData(Units.Feet, 0.1f);
            }
        }

        /// <summary>
        /// Reads a file from the specified path.
        /// </summary>
        /// <remarks>The file must exist on disk; otherwise the method returns false.</remarks>
        /// <param name="path">The full path to the file to open.</param>
        /// <returns>True if the file was successfully parsed; otherwise, false.</returns>
        public override bool FileRead(string path)
        {
            // Validate the input path
            FileInfo fInfo = new FileInfo(path);
            if (!fInfo.Exists)
            {
                return false; // File does not exist, cannot read
            }
            else
            {
                // The full path is stored before parsing, so it stays set even when parsing then
                // fails.
                this.filename = fInfo.FullName;
                // open the file for reading
                using var fileStream = URLFileOps.FileOpen(path);
                return ReadFromStreamReader(fileStream);
            }
        }

        /// <summary>
        /// Reads photometry data from a byte array and populates the associated photometry properties.
        /// </summary>
        /// <remarks>The data should be formatted according to the expected photometry file structure. If the byte array
        /// is null, empty or invalid, the method returns false.</remarks>
        /// <param name="byteArray">The byte array containing photometry data to be read.</param>
        /// <returns>true if the photometry data was successfully read from the byte array; otherwise, false.</returns>
        public bool ByteArrayRead(byte[] byteArray)
        {
            // Empty input is rejected here without building a reader, so filename keeps its
            // earlier value.
            if (byteArray == null || byteArray.Length == 0)
            {
                return false; // No data to read, return false
            }
            else
            {
                // The name here only marks the in-memory origin; it is not a path on disk.
                this.filename = "ByteArrayFile"; // Placeholder filename for byte array
                // open the file for reading
                var memoryStream = new MemoryStream(byteArray);
                // Disposing the reader also disposes the memory stream under it.
                using var fileStream = new StreamReader(memoryStream);
                return ReadFromStreamReader(fileStream);
            }
        }

        /// <summary>
        /// Reads an EU-formatted photometry file from the specified file path and parses its components, including
        /// metadata, photometric data, and intensity angles.
        /// </summary>
        /// <param name="sr">Stream reader for the file input</param>
        /// <returns>True if the file was successfully parsed; otherwise, false.</returns>
        private bool ReadFromStreamReader(StreamReader sr)
        {
            // Any exception from the steps below, including index errors on short files and parse
            // failures, leads to false. photoData may still hold partly written values by then.
            try
            {
                //Line 1
                //Using Generic File Create optional file information to start the file
                //Information Only
                string? header = sr.ReadLine()?.ToUpper();
                if (header == null)
                {
                    throw new InvalidPhotometryDataException("The EULUMDAT file is empty or could not be read");
                }
                else
                {
                    // This replaces any earlier header dictionary, so the metadata keys added
                    // later start from a fresh set.
                    photoData.HeaderData = new Dictionary<string, string> { { "Header", header } };
                }

                //Lines 2-7
                FileReadAngleParams(sr);

                //Lines 8-15
                FileReadMetadata(sr);

                //Lines 16-24
                FileReadLuminaireDimensions(sr);

                //Lines 25-35
                FileReadPhotometricData(sr);

                //Lines 36-45
                FileReadInLines(sr, 10);

                //Lines 46-LineSymADnGoAndH
                FileReadHorizontalAngles(sr);

                //Lines LineSymADnGoAndH to LineSymADnGoAndAndAt
                FileReadVerticalAngles(sr);

                //Lines LineSymADnGoAndAndAt to EOF
                FileReadIntensityData(sr);
            }
            catch (Exception) //Expected exceptions from false files
            {
                return false;
            }

            // Return true if the file was successfully read
            return true;
        }

        /// <summary>
        /// Reads the angular parameters and symmetry data from the specified EU photometry file and assigns them to the
        /// corresponding properties.
        /// </summary>
        /// <remarks>This method expects the input file to follow the EULUMDAT format for photometry data.
        /// All required parameters must be present and correctly formatted; otherwise, the method throws an exception.
        /// The method assigns the parsed values directly to the internal photometry data structure, overwriting any
        /// existing values.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadAngleParams(StreamReader sr)
        {
            //Lines 2-7
            List<string> lines = FileReadInLines(sr, 6);

            //Line 2 - Type Indicator 0..3
            if (Enum.TryParse<IType>(lines[0], out IType intType))
            {
                iType = intType;
            }
            else
            {
                throw new InvalidPhotometryDataException("iType must be 0, 1, 2, or 3");
            }

            //Line 3 - Line Sym Ind - Symmetry Indicator 0..4
            if (Enum.TryParse<ISymmetry>(lines[1], out ISymmetry intSymt))
            {
                iSymmetry = intSymt;
            }
            else
            {
                throw new InvalidPhotometryDataException("iSymmetry must be 0, 1, 2, 3, or 4");
            }

            //Line 4 - Line Sym Ng - Number of Horizontal Angles
            if (int.TryParse(lines[2], out int Ng))
            {
                if (Ng < 0)
                {
                    throw new InvalidPhotometryDataException("The Number of Horizontal Angles must be positive");
                }
                else
                {
                    // Zero is accepted and leads to empty angle lists and an empty intensity
                    // table.
                    photoData.NumHorizAngles = Ng;
                }
            }
            else
            {
                throw new InvalidPhotometryDataException("The Number of Horizontal Angles must be an integer");
            }
            //Line 5 is ignored; line 6 is the Number of Vertical Angles

            if (int.TryParse(lines[4], out int Nat))
            {
                if (Nat < 0)
                {
                    throw new InvalidPhotometryDataException("The Number of Vertical Angles must be positive");
                }
                else
                {
                    photoData.NumVertAngles = Nat;
                }
            }
            else
            {
                // If the value cannot be parsed, it could indicate an invalid EULUMDAT file.
                throw new InvalidPhotometryDataException("The Number of Vertical Angles must be an integer");
            }
        }

        /// <summary>
        /// Reads metadata headers and test information from the specified EU photometry file.
        /// </summary>
        /// <remarks>This method expects the input file to follow the structure of a valid EU photometry
        /// data file, with specific lines containing header and test metadata. If the file is empty or malformed, the
        /// method will throw an exception. The parsed metadata is added to the current photometry data context for
        /// later use in photometric calculations or analysis.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadMetadata(StreamReader sr)
        {
            List<string> lines = FileReadInLines(sr, 5);

            // Line 8 is the Luminaire identification number OR Test lab description OR a custom string
            if (!string.IsNullOrEmpty(lines[0]))
            {
                // Dictionary.Add throws on a duplicate key. It is safe here only because
                // HeaderData was just replaced, holding only "Header".
                photoData.HeaderData.Add("[TEST]", lines[0]);
            }

            // Line 9 is the Luminaire model name - Luminaire Name
            if (!string.IsNullOrEmpty(lines[1]))
            {
                photoData.HeaderData.Add("[LUMINAIRE]", lines[1]);
            }

            // Line 10 is the luminaire catalogue number - LumCat
            if (!string.IsNullOrEmpty(lines[2]))
            {
                photoData.HeaderData.Add("[LUMCAT]", lines[2]);
            }

            // Line 11 is ignored

            // Line 12 is the Test Date and Lab Name
            ParseTestDateAndLab(lines[4]);
        }

        /// <summary>
        /// Parses a test date and lab information from a line of text.
        /// Handles different formats:
        /// - "08-Jun-2012 MF" (two tokens separated by space)
        /// - "01-04-2022 G SAMPLE TESTING LAB, CITY, COUNTRY" (date, single letter, then lab name which may contain spaces/commas)
        /// </summary>
        /// <param name="line">Line containing date and lab information</param>
        private void ParseTestDateAndLab(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            // Split by space and trim entries
            string[] parts = line.Split(' ', System.StringSplitOptions.TrimEntries);

            // Splitting on single spaces keeps empty entries when spaces repeat, which changes the
            // part count and so which format is chosen.
            if (parts.Length == 2)
            {
                // Format: "08-Jun-2012 MF"
                photoData.TestDate = parts[0];
                photoData.TestLab = parts[1];
            }
            else if (parts.Length > 2 && parts[1].Length == 1)
            {
                // Format: "01-04-2022 G SAMPLE TESTING LAB, CITY, COUNTRY"
                // First token is date, second is single letter, rest is lab name
                photoData.TestDate = parts[0];
                photoData.TestLab = parts[1];
                // This replaces the single-letter token stored on the line above, so only the text
                // after it is kept as the lab name.
                photoData.TestLab = string.Join(" ", parts.Skip(2));
            }
            else
            {
                // If no pattern matches, treat entire line as date
                photoData.TestDate = line;
            }
        }

        /// <summary>
        /// Reads luminaire and luminous area dimensions from the specified EU photometry file and assigns them to the
        /// appropriate properties.
        /// </summary>
        /// <remarks>This method expects the input file to follow the EULUMDAT format for photometry data,
        /// with luminaire and luminous dimension parameters in millimeters. The method assumes that the lines containing
        /// luminaire and luminous dimensions are located immediately after the fifteenth line of the file. If any
        /// dimension cannot be parsed as a float, an exception is thrown. The method sets luminaire and luminous
        /// dimension properties on the PhotoData object and also sets the OriginalFileDimensions to the luminous
        /// values.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadLuminaireDimensions(StreamReader sr)
        {
            // Set before any value is parsed, so the units are already in millimetres even when
            // parsing later fails.
            this.photoData.OriginalFileUnits = Units.Millimeters; // EULUMDAT files are always in millimeters

            List<string> lines = FileReadInLines(sr, 9);

            // Line 16: Luminaire length, width, and height (in mm)
            if (!float.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float luminaireLength))
            {
                throw new InvalidPhotometryDataException("Luminaire Length must be a float");
            }

            if (!float.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float luminaireWidth))
            {
                throw new InvalidPhotometryDataException("Luminaire Width must be a float");
            }

            if (!float.TryParse(lines[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float luminaireHeight))
            {
                throw new InvalidPhotometryDataException("Luminaire Height must be a float");
            }

            // Handle zero width: both length & width become the negated length
            if (luminaireWidth <= TOLERANCE)
            {
                luminaireLength *= -1.0f;
                luminaireWidth = luminaireLength;
            }

            photoData.SetFixtureDimensions(luminaireLength, luminaireWidth, luminaireHeight);

            // Line 17: Luminous area length (in mm)
            if (!float.TryParse(lines[3], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousLength))
            {
                throw new InvalidPhotometryDataException("Luminous Length must be a float");
            }

            if (!float.TryParse(lines[4], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousWidth))
            {
                throw new InvalidPhotometryDataException("Luminous Width must be a float");
            }
            else if (this.luminousWidth <= TOLERANCE)
            {
                // Same rule as the fixture size: a zero width turns into two equal negative
                // values, for example 150 and 0 become -150 and -150.
                this.luminousLength *= -1;  // Both length & width will be negative for ellipsoid area
                this.luminousWidth = this.luminousLength;
            }

            // Line 19: Luminous area heights at C0, C90, C180, C270 (in mm)
            if (!float.TryParse(lines[5], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousHeight0))
            {
                throw new InvalidPhotometryDataException("Luminous Height must be a float");
            }

            if (!float.TryParse(lines[6], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousHeight90))
            {
                throw new InvalidPhotometryDataException("Luminous Height must be a float");
            }

            if (!float.TryParse(lines[7], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousHeight180))
            {
                throw new InvalidPhotometryDataException("Luminous Height must be a float");
            }

            if (!float.TryParse(lines[8], NumberStyles.Float, CultureInfo.InvariantCulture, out this.luminousHeight270))
            {
                throw new InvalidPhotometryDataException("Luminous Height must be a float");
            }

            // Set luminous dimensions - use average of provided heights
            float avgLuminousHeight = (this.luminousHeight0 + this.luminousHeight90 + this.luminousHeight180 + this.luminousHeight270) / 4.0f;

            // The original dimensions record the luminous area, not the fixture size set above.
            photoData.OriginalFileDimensions = new Vector3(this.luminousLength, this.luminousWidth, avgLuminousHeight);
            photoData.SetLuminousDimensions(this.luminousLength, this.luminousWidth, avgLuminousHeight);
        }

        /// <summary>
        /// Reads photometric data from an EU photometry file and assigns it to the current object.
        /// </summary>
        /// <remarks>This method expects the input file to follow the EULUMDAT format for photometry
        /// data. The method assumes that the required values are present in the correct order and format. The parsed
        /// data is added to the photoData object for subsequent use.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadPhotometricData(StreamReader sr)
        {
            List<string> lines = FileReadInLines(sr, 11);

            // Line 22: Measurement Report Number (ignored)
            // Line 23: Conversion factor
            if (float.TryParse(lines[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float convFactor))
            {
                this.conversionFactor = convFactor;
            }
            else
            {
                throw new InvalidPhotometryDataException("Conversion Factor must be a float");
            }

            // Line 24: Tilt
            if (float.TryParse(lines[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float tilt))
            {
                this.tilt = tilt;
            }
            else
            {
                throw new InvalidPhotometryDataException("Tilt must be a float");
            }

            // Line 25: Standard number of lamps
            if (int.TryParse(lines[4], out int numStandardLamps))
            {
                this.numStandardLamps = numStandardLamps;
            }
            else
            {
                throw new InvalidPhotometryDataException("Standard Number of Lamps must be an integer");
            }

            // Line 26: Lamp count and description
            if (int.TryParse(lines[5], out int lampCount))
            {
                // Negative counts are stored as their magnitude, so -2 and 2 both give 2.
                photoData.NumberLamps = Math.Abs(lampCount); // Use absolute value to handle negative signs for linear arrays
            }
            else
            {
                throw new InvalidPhotometryDataException("Number of Lamps must be an integer");
            }

            // Capture lamp description
            photoData.LampDescription = lines[6];

            // Line 27: Total lumens
            if (float.TryParse(lines[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float lumens))
            {
                photoData.RatedLumens = lumens;
            }
            else
            {
                throw new InvalidPhotometryDataException("Total Lumens must be a float");
            }

            // Capture lamp color temperature
            photoData.LampColorTemp = lines[8];

            // Capture CRI
            photoData.LampCRI = lines[9];

            // Line 29: Luminaire wattage
            if (float.TryParse(lines[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float inputWatts))
            {
                photoData.InputWatts = inputWatts;
            }
            else
            {
                throw new InvalidPhotometryDataException("Luminaire Length must be a float");
            }

            // Further lamp sets, six lines each, are skipped
            FileReadInLines(sr, 6 * (this.numStandardLamps - 1));
        }

        /// <summary>
        /// Reads horizontal intensity angles from the specified EU photometry file and assigns them to the appropriate
        /// properties.
        /// </summary>
        /// <remarks>This method expects the input file to follow the EULUMDAT format for photometry data,
        /// with horizontal angles starting at line 36 immediately after luminaire and photometric data lines. The
        /// method assumes that the number of horizontal angles is already determined and that the file contains exactly
        /// that many angle entries. If any angle entry is not a valid float, an exception is thrown. This function
        /// modifies the state of the current photometry data object.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadHorizontalAngles(StreamReader sr)
        {
            // Lines 36-45: Ignored (additional luminaire/lamp dimensions and wattages)
            //  (Line 36: Luminaire length, 37: Width, 38: Height, 39: Below luminaire length, 
            //   40: Width, 41: Height, 42: Lamp diameter, 43: # Lamps, 44: Wattages/lamp, 45: Lamp spacing)

            // Line LineSymADnGoAndH to the LineSymADnGoAndH+LineSymADnGoAndAndAt-1: Horizontal angles (C-angles in degrees)
            // Read ALL numbers from the remaining lines until we have all horizontal angles
            List<string> lines = FileReadInLines(sr, photoData.NumHorizAngles);

            // A shortfall can only come from the stream ending early, because the helper never
            // returns more lines than asked for.
            if (lines.Count != photoData.NumHorizAngles)
            {
                throw new InvalidPhotometryDataException("The number of horizontal angles does not match the expected count");
            }

            // Parse each line as a float
            for (int i = 0; i < lines.Count; i++)
            {
                if (float.TryParse(lines[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float angle))
                {
                    // The loop writes into HorizAngles by index, so that array must already be at
                    // least NumHorizAngles long once the count is set.
                    photoData.HorizAngles[i] = angle;
                }
                else
                {
                    throw new InvalidPhotometryDataException("Horizontal Angle must be a float");
                }
            }
        }

        /// <summary>
        /// Reads a specified number of vertical angles from the input stream and assigns them to the corresponding
        /// elements of the vertical angles array.
        /// </summary>
        /// <remarks>This method expects the input stream to follow the format defined by the EULUMDAT
        /// file, where the vertical angles are specified sequentially. It reads the angles in the order they appear,
        /// directly after the horizontal angles. If the number of angles cannot be
        /// read successfully, the method throws an exception.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        /// <exception cref="InvalidPhotometryDataException">Thrown if an invalid value is found when reading an EUFile.</exception>
        private void FileReadVerticalAngles(StreamReader sr)
        {
            // Vertical angles (in degrees)
            // Read ALL numbers from the remaining lines until we have all vertical angles
            List<string> lines = FileReadInLines (sr, photoData.NumVertAngles);
            
            if (lines.Count != photoData.NumVertAngles)
            {
                throw new InvalidPhotometryDataException("The number of vertical angles does not match the expected count");
            }

            // Parse each line as a float
            for (int i = 0; i < lines.Count; i++)
            {
                if (float.TryParse(lines[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float angle))
                {
                    // Same rule as for horizontal angles: VertAngles must already be sized to
                    // NumVertAngles.
                    photoData.VertAngles[i] = angle;
                }
                else
                {
                    throw new InvalidPhotometryDataException("Vertical Angle must be a float");
                }
            }
        }

        /// <summary>
        /// Reads intensity data from the specified EU photometry file and assigns it to the appropriate data
        /// structure.
        /// </summary>
        /// <remarks>This method expects the input file to follow the EULUMDAT format, with intensity
        /// values beginning after the vertical angles section. The method reads the lines of the C-planes that the
        /// file's symmetry stores (all of them when it has none) times the vertical angle count, fills every C-plane
        /// from the stored plane it mirrors, and applies the conversion factor specified in the file to each
        /// intensity value. Intensity values that cannot be parsed as valid numbers, or are not positive, are ignored.
        /// After calling this method, the intensity data can be accessed via the object's photoData property if the
        /// file was parsed successfully.</remarks>
        /// <param name="sr">The stream reader to access the EULUMDAT file.</param>
        private void FileReadIntensityData(StreamReader sr)
        {
            // The table is read in C-plane-major order: all vertical angles of stored plane 0, then
            // all of stored plane 1, and so on. Only the planes the symmetry leaves distinct are
            // stored (Mc2 - Mc1 + 1 of them): with 24 planes, no symmetry and 37 vertical angles
            // that is 888 lines, and entry (s, g) sits at line s * 37 + g of this block.
            int nc = photoData.NumHorizAngles;
            int storedPlanes = iSymmetry switch
            {
                ISymmetry.about_vertical => 1,
                ISymmetry.bi_0_180_plane or ISymmetry.bi_90_270_plane => nc / 2 + 1,
                ISymmetry.quad => nc / 4 + 1,
                _ => nc
            };
            List<string> lines = FileReadInLines(sr, storedPlanes * photoData.NumVertAngles);

            // If the file ends early, lines is shorter than the stored block, and indexing past it
            // throws; the read then reports failure.
            for (int c = 0; c < nc; c++)
            {
                // Line of the first vertical angle of the stored plane that plane c mirrors; every
                // cell keeps its own line, stored or not, so a skipped value never shifts later
                // values into the wrong cell.
                int lineIndex = StoredPlaneIndex(c, nc) * photoData.NumVertAngles;
                for (int g = 0; g < photoData.NumVertAngles; g++)
                {
                    // Only positive values are stored
                    if (double.TryParse(lines[lineIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out double dbIntensity) && dbIntensity > 0)
                    {
                        // Apply conversion factor to all intensity values
                        dbIntensity = dbIntensity * this.conversionFactor;
                        photoData.Intensity(c, g, dbIntensity);
                    }
                    lineIndex++;
                }
            }
        }

        #region HELPER METHODS

        /// <summary>
        /// Index, in the stored block of the intensity table, of the plane that C-plane c (of nc
        /// planes from C0) takes its values from under the file's symmetry
        /// </summary>
        private int StoredPlaneIndex(int c, int nc)
        {
            switch (iSymmetry)
            {
                case ISymmetry.about_vertical:
                    return 0;
                case ISymmetry.bi_0_180_plane:
                    // C0 to C180 are stored; C(360 - x) = C(x)
                    return Math.Min(c, nc - c);
                case ISymmetry.bi_90_270_plane:
                    // C270 through C0 to C90 are stored (Mc1 = 3 * Nc / 4 + 1); C(180 - x) = C(x)
                    int s = (c + nc / 4) % nc;
                    return s <= nc / 2 ? s : (nc + 3 * nc / 4 - c) % nc;
                case ISymmetry.quad:
                    // C0 to C90 are stored; mirrored about both planes
                    int h = Math.Min(c, nc - c);
                    return Math.Min(h, nc / 2 - h);
                default:
                    return c;
            }
        }

        /// <summary>
        /// Reads up to the given number of lines from the file
        /// </summary>
        /// <param name="sr">Stream reader</param>
        /// <param name="numLines">Number of lines to be read in</param>
        /// <returns>List of lines</returns>
        private List<string> FileReadInLines(StreamReader sr, int numLines)
        {
            List<string> lines = new List<string>();
            // Stops early at end of stream, so the list can be shorter than numLines. Callers that
            // index into it fixed-position throw ArgumentOutOfRangeException on a truncated file,
            // which the catch in ReadFromStreamReader turns into a false result.
            while (lines.Count < numLines && !sr.EndOfStream)
            {
                // ReadLine returns null only at end of stream; null and blank lines are both
                // stored as empty strings, so a blank line still takes up one slot in the fixed
                // line layout and later fields stay in position.
                string? line = sr.ReadLine();
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(line);
                }
                else
                {
                    // If the line is empty, we can still add it to the list as an empty string
                    lines.Add(string.Empty);
                }
            }

            return lines;
        }

        #endregion
    }
}
