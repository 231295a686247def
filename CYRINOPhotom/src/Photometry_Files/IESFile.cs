/*
 * Parses IES LM-63 photometric text from a file path, a string or a byte array into the
 * GenericPhotoData object held by the base class. Each entry point sets the filename, wraps the
 * input in a StreamReader and calls ReadFromStreamReader. That method runs the sections in a fixed
 * order: header and tilt, the ten-value and three-value parameter records, vertical angles,
 * horizontal angles, then the intensity grid. The version found on the first line decides how the
 * header is parsed, what the second value of the ballast record means and whether luminous
 * dimensions are converted. Numeric sections go through FileReadInValues, which gathers values
 * across lines and passes surplus values to the next read through the holdovers field. Any
 * exception during parsing is caught and turned into a false result.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace CYRINO.Photom.Photometry_Files;

public class IESFile : PhotometryFile
{
    /// <summary>
    /// Values that FileReadInValues read beyond the count it was asked for. They are placed in
    /// front of the next FileReadInValues result unless ReadFromStreamReader clears them between
    /// sections.
    /// </summary>
    List<string> holdovers = [];
    /// <summary>
    /// When true, the first line must start with "IES". FileRead sets it for any extension other
    /// than .ies, and ReadFromSerialString always sets it.
    /// </summary>
    bool requireHeader;

    /// <summary>
    /// Raw units code from the first parameter record, rounded to an int. Only 1 (feet) and 2
    /// (meters) pass validation.
    /// </summary>
    int unitsType;

    /// <summary>
    /// Scale applied to every stored intensity. It is the third value of the first parameter
    /// record, and a negative value is rejected.
    /// </summary>
    float candelaMultiplier;

    /// <summary>
    /// Luminous dimensions as read from the file. The 1995 conversion may rewrite them before they
    /// are handed to photoData.
    /// </summary>
    float luminousLength;

    float luminousWidth;
    float luminousHeight;

    /// <summary>
    /// Format version taken from the first line. It picks the header parser, the meaning of the
    /// second ballast-record value and whether the 1995 dimension conversion runs.
    /// </summary>
    Version lm63Version;

    /// <summary>
    /// Band around zero used by the 1995 conversion: a value within ±1e-6 counts as zero, and
    /// anything below -1e-6 counts as negative.
    /// </summary>
    const float TOLERANCE = 1e-6f;

    /// <summary>
    /// Uses the given data object, or otherwise a new one in feet. Either way it replaces the
    /// instance the base class created.
    /// </summary>
    public IESFile(GenericPhotoData? genericPhotoData)
    {
        if (genericPhotoData != null)
            this.photoData = genericPhotoData;
        else
            this.photoData = new GenericPhotoData(Units.Feet, 0.1f);
    }

    /// <summary>
    /// Reads a serialized photometry file from a string
    /// </summary>
    /// <param name="serializedFileData">Serialized file of a photometry file</param>
    public bool ReadFromSerialString(string serializedFileData)
    {
        // Fixed name for string input. A tilt file named in the data falls back to this name's
        // directory, which resolves to the current working directory.
        filename = "SerializedFile";

        // Serialized input must carry the IES header line, so without an "IES" prefix the read
        // returns false.
        requireHeader = true;

        using StreamReader sr = new(new MemoryStream(Encoding.ASCII.GetBytes(serializedFileData)));

        // Encoding.ASCII above turned any non-ASCII character into '?', so header text keeps only
        // ASCII.
        return ReadFromStreamReader(sr);
    }

    public override bool FileRead(string path)
    {
        // A missing file returns false before filename or any parsed state changes.
        FileInfo fileInfo = new(path);
        if (!fileInfo.Exists)
            return false;

        filename = fileInfo.FullName;

        // The extension is compared in lower case. For example, "lamp.IES" may omit the "IES"
        // first-line prefix, while "lamp.txt" must have it.
        requireHeader = fileInfo.Extension.ToLower() != ".ies";

        using StreamReader sr = URLFileOps.FileOpen(path);

        return ReadFromStreamReader(sr);
    }

    /// <summary>
    /// Reads a file from an array of bytes
    /// </summary>
    public bool ByteArrayRead(byte[] byteArray)
    {
        // Null or empty arrays are rejected before filename is touched.
        if (byteArray == null || byteArray.Length == 0)
            return false;

        // requireHeader is not set on this path, so it keeps its current value, which is false on
        // a new instance.
        filename = "ByteArrayFile";

        using StreamReader sr = new(new MemoryStream(byteArray));

        // StreamReader decodes as UTF-8 unless a byte-order mark selects another encoding.
        return ReadFromStreamReader(sr);
    }

    private bool ReadFromStreamReader(StreamReader sr)
    {
        try
        {
            // The sections must run in this order. Each one consumes lines from the same reader,
            // and later reads are sized from counts set earlier, such as the angle counts from the
            // parameter record.
            FileReadHeaderAndTilt(sr);
            // Clearing here drops surplus values left on the last tilt line, so they never become
            // parameter values.
            holdovers.Clear();
            FileReadPhotometryParams(sr);
            holdovers.Clear();
            // Nothing is cleared between the two angle reads, so extra values on the last
            // vertical-angle line feed the horizontal angles. Example: with 3 vertical angles, the
            // line "0 45 90 0 90" gives vertical 0, 45, 90 and leaves 0, 90 for the horizontal
            // read.
            FileReadVerticalAngles(sr);
            FileReadHorizontalAngles(sr);
            holdovers.Clear();
            FileReadIntensityData(sr);

            // These steps on photoData run only after the whole grid is loaded. Exceptions they
            // throw are caught below like parse errors.
            photoData.MirrorHorizontalAnglesAndIntensities();
            photoData.FillVerticalAngles();
        }
        catch (Exception)
        {
            // Every parse error, missing section or out-of-range index ends here. Callers get
            // false without the message, and photoData may already hold partly read values.
            return false;
        }

        return true;
    }

    /// <summary>
    /// In Internal use --- Reads the first line of the header and tilt data
    /// </summary>
    /// <param name="sr">StreamReader of the file</param>
    void FileReadHeaderAndTilt(StreamReader sr)
    {
        // The first line is upper-cased, so the version tests and the "IES" prefix check ignore
        // case.
        string? tiltLine = sr.ReadLine()?.ToUpper();
        if (tiltLine == null)
        {
            throw new InvalidPhotometryDataException("The IES file is empty or could not be read");
        }

        if (requireHeader && !tiltLine.StartsWith("IES"))
        {
            throw new InvalidPhotometryDataException("The IES file does not start with the required IESNA header");
        }

        // The substring tests run in this order and the first match wins; a line matching none of
        // them is treated as 1986. For example, "IESNA:LM-63-2002" contains "02" and selects 2002.
        if (tiltLine.Contains("02"))
        {
            lm63Version = Version.mcl_2002;
        }
        else if (tiltLine.Contains("95"))
        {
            lm63Version = Version.mcl_1995;
        }
        else if (tiltLine.Contains("91"))
        {
            lm63Version = Version.mcl_1991;
        }
        else if (tiltLine.Contains("2019"))
        {
            lm63Version = Version.mcl_2019;
        }
        else
        {
            lm63Version = Version.mcl_1986;
        }

        // A 1986 first line is already header text, so it is passed to the parser instead of being
        // dropped.
        if (lm63Version == Version.mcl_1986)
        {
            // A first line beginning with '[' uses the bracketed-keyword parser even for 1986.
            if (tiltLine.Trim().FirstOrDefault() == '[')
            {
                tiltLine = ReadInHeaders(sr, tiltLine);
            }
            else
            {
                tiltLine = ReadInHeaders1986(sr, tiltLine);
            }
        }
        else
        {
            // For tagged versions, the first line holds only the format tag, so parsing starts on
            // the next line and the tag line is not stored.
            tiltLine = ReadInHeaders(sr);
        }

        // tiltLine is the line that stopped the header loop: normally the TILT= line, or null if
        // the stream ended.
        FileReadTilt(sr, tiltLine);
    }

    /// <summary>
    /// Reads in headers for the lm-63-2002 spec
    /// </summary>
    private string? ReadInHeaders(StreamReader sr, string? currentLine = null)
    {
        // Without a starting line, the next line of the stream is read first.
        if (string.IsNullOrEmpty(currentLine))
        {
            currentLine = sr.ReadLine();
        }
        string builtLabel = "";
        // The loop stops at a line starting with TILT in any case, or when the stream is
        // exhausted. The line held at that point is returned unprocessed, so in a stream with no
        // TILT line the last line is not stored.
        while (currentLine != null && !currentLine.ToUpper().StartsWith("TILT") && !sr.EndOfStream)
        {
            // The label is everything up to and including the first ']', upper-cased. For example,
            // "[Test] ABC 123" gives key "[TEST]" and value "ABC 123".
            int index = currentLine.IndexOf(']');
            if (index != -1)
            {
                string label = currentLine[0..(index + 1)].Trim().ToUpper();
                string value = currentLine[(index + 1)..].Trim();
                // A [MORE] line adds its text after a space to the previous keyword's value
                // instead of creating a key, so several [MORE] lines build one value.
                if (label != "[MORE]")
                {
                    // A repeated keyword replaces the earlier value. builtLabel then remembers it
                    // for later [MORE] and unlabeled lines.
                    photoData.HeaderData[label] = value;
                    builtLabel = label;
                }
                else
                {
                    photoData.HeaderData[builtLabel] += " " + value;
                }
            }
            else
            {
                // A line without ']' is treated as continuation text for the last keyword.
                photoData.HeaderData[builtLabel] += " " + currentLine.Trim();
            }
            currentLine = sr.ReadLine();
        }

        return currentLine;
    }

    /// <summary>
    /// Reades in the header lines and break out the header data
    /// </summary>
    private string? ReadInHeaders1986(StreamReader sr, string? currentLine)
    {
        // lineNum counts processed lines from 1, including the first. It names lines that cannot
        // be split into label/value pairs.
        int lineNum = 0;
        string? lastLabel = "";

        // The first line's indentation sets the base; later lines lose at most that many leading
        // spaces. Only lines indented deeper than the first still start with a space and count as
        // continuations. Example: with a base of 2, a line with 5 leading spaces keeps 3 and is a
        // continuation, while a line with 1 keeps none.
        int startIndex = currentLine != null ? currentLine.TakeWhile(c => c == ' ').Count() : 0;
        while (currentLine != null && !currentLine.ToUpper().StartsWith("TILT") && !sr.EndOfStream)
        {
            lineNum++;
            currentLine = currentLine[Math.Min(startIndex, currentLine.TakeWhile(c => c == ' ').Count())..];
            // Six spaces, a tab, ':' and '=' all separate label from value. For example, "LAMP:
            // 100W" splits into "LAMP" and " 100W".
            string[] splitLine = currentLine.Split(["      ", "\t", ":", "="], StringSplitOptions.RemoveEmptyEntries);
            if (currentLine.Length > 0 && currentLine[0] == ' ')
            {
                // Continuation text goes to the last label, or to a "Line N" key if no label has
                // been seen yet.
                if (lastLabel != "")
                {
                    if (photoData.HeaderData.ContainsKey(lastLabel))
                    {
                        photoData.HeaderData[lastLabel] += " " + currentLine.Trim();
                    }
                    else
                    {
                        photoData.HeaderData[lastLabel] = currentLine.Trim();
                    }
                }
                else
                {
                    photoData.HeaderData[$"Line {lineNum}"] = currentLine.Trim();
                }
            }
            else
            {
                // An even number of pieces is read as label/value pairs, so "LAMP: 100W" gives
                // "[LAMP]" = "100W". An odd count, such as plain text with no separator, is kept
                // whole under "Line N". A blank line gives zero pieces and stores nothing.
                if (splitLine.Count() % 2 == 0)
                {
                    for (int index = 0; index < splitLine.Count(); index += 2)
                    {
                        // The last label on a line becomes the target for the continuation lines
                        // that follow.
                        lastLabel = $"[{splitLine[index].Trim().ToUpper()}]";
                        photoData.HeaderData[lastLabel] = splitLine[index + 1].Trim();
                    }
                }
                else
                {
                    photoData.HeaderData[$"Line {lineNum}"] = currentLine.Trim();
                }
            }

            currentLine = sr.ReadLine();
        }
        return currentLine;
    }

    /// <summary>
    /// Reads tilt data from a second file or from exising data in the file
    /// </summary>
    /// <param name="sr">Stream Reader of the IES File being processed</param>
    /// <param name="tiltLine">Tilt line itself to determine what type of tilt we are looking for</param>
    /// <exception cref="InvalidPhotometryDataException">Returns an invalid file exception if the tilt line value is null</exception>
    void FileReadTilt(StreamReader sr, string? tiltLine)
    {
        // Null means the header loop reached the end of the stream without a tilt line.
        if (tiltLine == null)
        {
            throw new InvalidPhotometryDataException("Tilt data not found in IES file");
        }
        // After SuperTrim, the comparisons below are exact and case-sensitive.
        tiltLine = PhotomCommon.SuperTrim(tiltLine);
        if (tiltLine == "TILT=NONE")
        {
            photoData.TiltExists = false; // no tilt data in the file
            return;
        }
        // INCLUDE means the tilt block follows in this same stream. FileReadTiltData consumes it
        // from sr before the parameter record is read.
        if (tiltLine == "TILT=INCLUDE")
        {
            photoData.TiltExists = true;
            photoData.TiltFileName = "INCLUDE";
            FileReadTiltData(sr);
            return;
        }
        // Any other TILT= value is a file name taken from after the five-character prefix. A line
        // matching none of the three forms leaves the tilt fields untouched, and the read
        // continues.
        if (tiltLine.StartsWith("TILT="))
        {
            string tiltFileName = PhotomCommon.SuperTrim(tiltLine[5..]);
            photoData.TiltFileName = tiltFileName;

            StreamReader tsr;
            // The name is tried first as given (absolute, or relative to the working directory),
            // then against the directory of the main file.
            if (File.Exists(photoData.TiltFileName))
            {
                tsr = URLFileOps.FileOpen(photoData.TiltFileName);
                FileReadTiltData(tsr);
            }
            else
            {
                FileInfo fileInfo = new(Filename);

                //lets try appending the directory of the main file
                photoData.TiltFileName = Path.Combine(fileInfo.DirectoryName ?? "", tiltFileName);
                if (File.Exists(photoData.TiltFileName))
                {
                    tsr = URLFileOps.FileOpen(photoData.TiltFileName);
                    FileReadTiltData(tsr);
                }
                else
                {
                    throw new InvalidPhotometryDataException("Tilt data file not found");
                }
            }
        }
    }

    /// <summary>
    /// Reads in the photometry parameters of the file
    /// </summary>
    /// <param name="sr">Stream Reader of the file to read</param>
    /// <exception cref="InvalidPhotometryDataException">Some of the values are not correct</exception>
    void FileReadPhotometryParams(StreamReader sr)
    {
        // The first record has ten values, which may span lines. If fewer are available, indexing
        // past the end throws and the whole read returns false.
        string[] recordData = FileReadInValues(sr, 10);

        // Count and code fields are parsed as float and then rounded, so "1.0" is accepted.
        // Math.Round rounds halves to even, so 2.5 gives 2.
        if (float.TryParse(recordData[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float fltValue))
        {
            int intValue = (int)Math.Round(fltValue, 0);
            // Zero lamps passes this check; only negative counts are rejected.
            if (intValue < 0)
            {
                throw new InvalidPhotometryDataException("The Number of Lamps must be greater than zero");
            }
            photoData.NumberLamps = intValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Number of Lamps needs to be an integer");
        }

        if (float.TryParse(recordData[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            // -1 marks absolute photometry; any other negative value is rejected.
            if ((fltValue < 0) && (fltValue != -1))
            {
                throw new InvalidPhotometryDataException("The Lamp Lumens field must be positive for relative photometry or a -1 for absolute photometry");
            }
            // Per-lamp lumens are the total divided by the lamp count, so 3000 with 2 lamps gives
            // 1500. The undivided value goes to RatedLumens.
            photoData.LampLumens = fltValue / (float)photoData.NumberLamps;
            photoData.RatedLumens = fltValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Lamp Lumens field must be a number");
        }

        // The value is parsed straight into the field that FileReadIntensityData later multiplies
        // by.
        if (float.TryParse(recordData[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out candelaMultiplier))
        {
            if (candelaMultiplier < 0)
            {
                throw new InvalidPhotometryDataException("The Candela Multiplier field must be a positive number");
            }
        }
        else
        {
            throw new InvalidPhotometryDataException("The Candela Multiplier field must be a positive number");
        }

        if (float.TryParse(recordData[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            // The vertical and horizontal counts size the angle reads and the intensity grid, so
            // they must be set before those sections run.
            int intValue = (int)Math.Round(fltValue, 0);
            if (intValue < 0)
            {
                throw new InvalidPhotometryDataException("The Number of Vertical Angles must be a positive integer");
            }
            photoData.NumVertAngles = intValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Number of Vertical Angles must be a positive integer");
        }

        if (float.TryParse(recordData[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            int intValue = (int)Math.Round(fltValue, 0);
            if (intValue < 0)
            {
                throw new InvalidPhotometryDataException("The Number of Horizontal Angles must be a positive integer");
            }
            photoData.NumHorizAngles = intValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Number of Horizontal Angles must be a positive integer");
        }

        if (float.TryParse(recordData[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            int intValue = (int)Math.Round(fltValue, 0);
            // Only codes 1–3 pass after rounding; for example, 3.4 rounds to 3.
            if ((intValue < 1) || (intValue > 3))
            {
                throw new InvalidPhotometryDataException("The Photometric Type must be a 1 (Type C), 2 (Type B) or 3 (Type A)");
            }
            photoData.PhotoType = intValue; //1 = Type C, 2 = Type B, 3 = Type A
        }
        else
        {
            throw new InvalidPhotometryDataException("The Photometric Type must be a 1 (Type C), 2 (Type B) or 3 (Type A)");
        }

        if (float.TryParse(recordData[6], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            unitsType = (int)Math.Round(fltValue, 0);
            if (unitsType == 1)
            {
                photoData.OriginalFileUnits = Units.Feet;   //imperial;
            }
            else if (unitsType == 2)
            {
                photoData.OriginalFileUnits = Units.Meters;   //metric;
            }
            else
            {
                throw new InvalidPhotometryDataException("The Units Type must be a 1 (Imperial) or 2 (Metric)");
            }
        }
        else
        {
            throw new InvalidPhotometryDataException("The Units Type must be a 1 (Imperial) or 2 (Metric)");
        }

        // Width is the eighth value and length the ninth. Both are read into fields and then
        // converted together by ProcessDimensions.
        if (!float.TryParse(recordData[7], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out luminousWidth))
        {
            throw new InvalidPhotometryDataException("The Luminous Width must be a number");
        }

        if (!float.TryParse(recordData[8], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out luminousLength))
        {
            throw new InvalidPhotometryDataException("The Luminous Length must be a number");
        }
        if (!float.TryParse(recordData[9], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out luminousHeight))
        {
            throw new InvalidPhotometryDataException("The Luminous Height must be a number");
        }

        // This must run after all three dimensions and lm63Version are known.
        ProcessDimensions();            //convert those to proper dimensions

        // The second record holds the ballast factor, a version-specific value, then input watts.
        recordData = FileReadInValues(sr, 3);
        if (float.TryParse(recordData[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            if (fltValue < 0)
            {
                throw new InvalidPhotometryDataException("The Ballast Factor must be positive");
            }
            photoData.BallastFactor = fltValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Ballast Factor must be a number");
        }

        // For 1995 and 2002 files, the second value is neither parsed nor stored.
        if (lm63Version == Version.mcl_1986 || lm63Version == Version.mcl_1991)
        {
            if (float.TryParse(recordData[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
            {
                if (fltValue < 0)
                {
                    throw new InvalidPhotometryDataException("The Ballast Lamp Photometric Factor must be positive");
                }
                photoData.BallastLampPhotometricFactor = fltValue;
            }
            else
            {
                throw new InvalidPhotometryDataException("The Ballast Lamp Photometric Factor must be a number");
            }
        }
        else if (lm63Version == Version.mcl_2019)
        {
            if (float.TryParse(recordData[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
            {
                // Matching is exact on float values. Text such as "1.10" parses to the same float
                // as 1.1f, while anything not equal to one of these floats is labelled Invalid.
                // The number is shown to five decimals, for example "1.10000 - Accredited Lab".
                switch (fltValue)
                {
                    case 1.00001f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Undefined";
                        break;

                    case 1.0001f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Computer Simulation";
                        break;

                    case 1.0f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Unaccredited Lab";
                        break;

                    case 1.001f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Unaccredited Lab - Lumen Scaled";
                        break;

                    case 1.01f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Unaccredited Lab - Interpolated Angles";
                        break;

                    case 1.011f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Unaccredited Lab - Lumen Scaled & Interpoled Angles";
                        break;

                    case 1.1f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Accredited Lab";
                        break;

                    case 1.101f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Accredited Lab - Lumen Scaled";
                        break;

                    case 1.11f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Accredited Lab - Interpolated Angles";
                        break;

                    case 1.111f:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Accredited Lab - Lumen Scaled & Interpoled Angles";
                        break;

                    default:
                        photoData.HeaderData["[FILEGENERATIONTYPE]"] = $"{fltValue:0.00000} - Invalid";
                        break;
                }
            }
            else
            {
                throw new InvalidPhotometryDataException("The File Generation Type must be a number");
            }
        }

        //sometimes the wattage value has a letter attached to the end
        if (recordData[2][^1..].ToString().ToUpper() == "W")
        {
            recordData[2] = recordData[2][..^1];
        }

        if (float.TryParse(recordData[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
        {
            if (fltValue < 0)
            {
                throw new InvalidPhotometryDataException("The Input Watts must be positive");
            }
            photoData.InputWatts = fltValue;
        }
        else
        {
            throw new InvalidPhotometryDataException("The Input Watt must be a number");
        }
    }

    /// <summary>
    /// Calculates the luminous dimensions based on the parameters
    /// </summary>
    void ProcessDimensions()
    {
        // Keeps the file's raw values, ordered length, width, height, before any version
        // conversion.
        photoData.OriginalFileDimensions = new Vector3(luminousLength, luminousWidth, luminousHeight);

        if (lm63Version == Version.mcl_1995)
            ConvertLuminousDimensions1995to2000();

        photoData.SetLuminousDimensions(luminousLength, luminousWidth, luminousHeight);
    }

    /// <summary>
    /// Converts dimension from the 1995 or pre-2002 to what the 2002 spec needs
    /// </summary>
    void ConvertLuminousDimensions1995to2000()
    {
        // A negative width with zero length is copied into length, and width stays as it is. For
        // example, width -0.5 and length 0 leave both at -0.5.
        if ((luminousWidth < -TOLERANCE) && (Math.Abs(luminousLength) < TOLERANCE))
        {
            luminousLength = luminousWidth;            //1995 stored this in negative width when Length is zero
        }
        else
        if (luminousHeight < -TOLERANCE)
        {
            // A negative height is copied into whichever of width or length is zero, checking
            // width first. For example, height -0.3 with width 0 gives width -0.3.
            if (Math.Abs(luminousWidth) < TOLERANCE)
            {
                luminousWidth = luminousHeight;        //1995 stored this in negative (?) width if there are no other reductions
            }
            else
            {
                if (Math.Abs(luminousLength) < TOLERANCE)
                {
                    luminousLength = luminousHeight;   //1995 stored this in negative (?) Length if there are no other reductions
                }
                else
                {
                    // When neither is zero, opposite signs are settled by negating the positive
                    // one. Width -1 with length 2 gives length -2, and length -1 with width 2
                    // gives width -2.
                    if ((luminousWidth < -TOLERANCE) && (luminousLength > TOLERANCE))
                    {
                        luminousLength *= -1;           //this is indicating radial orientation
                    }
                    else
                    {
                        if ((luminousLength < -TOLERANCE) && (luminousWidth > TOLERANCE))
                        {
                            luminousWidth *= -1;        //this is indicating radial orientation
                        }
                    }
                }
            }
        }
        else
        {
            // A positive height gets the same sign handling. A height within tolerance of zero
            // changes nothing.
            if (luminousHeight > TOLERANCE)
            {
                if ((luminousWidth < -TOLERANCE) && (luminousLength > TOLERANCE))
                {
                    luminousLength *= -1;        //this is indicating radial orientation
                }
                else
                {
                    if ((luminousLength < -TOLERANCE) && (luminousWidth > TOLERANCE))
                    {
                        luminousWidth *= -1;     //this is indicating radial orientation
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads in the vertical angles
    /// </summary>
    /// <param name="sr">Stream Reader of the IES File being read in</param>
    /// <exception cref="InvalidPhotometryDataException">If the angles can't be read in</exception>
    void FileReadVerticalAngles(StreamReader sr)
    {
        // If the stream ends early, fewer values come back and only those angles are set.
        string[] recordData = FileReadInValues(sr, photoData.NumVertAngles);

        for (int index = 0; index < recordData.Length; index++)
        {
            if (float.TryParse(recordData[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float value))
            {
                // The index is the angle's position in file order.
                photoData.VertAngle(index, value);
            }
            else
            {
                throw new InvalidPhotometryDataException("Unable to read vertical angles");
            }
        }
    }

    /// <summary>
    /// Reads in the horizontal angles
    /// </summary>
    /// <param name="sr">Stream Reader of the IES File being processed</param>
    void FileReadHorizontalAngles(StreamReader sr)
    {
        // This read begins with any values left over from the vertical-angle read.
        string[] recordData = FileReadInValues(sr, photoData.NumHorizAngles);

        for (int index = 0; index < recordData.Length; index++)
        {
            if (float.TryParse(recordData[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float value))
            {
                photoData.HorizAngle(index, value);
            }
            else
            {
                throw new InvalidPhotometryDataException("Unable to read horizontal angles");
            }
        }
    }

    /// <summary>
    /// Reads in the intensity dats from the stream
    /// </summary>
    /// <param name="sr">Stream reader of the IES Data</param>
    void FileReadIntensityData(StreamReader sr)
    {
        // Values come in horizontal-major order: all vertical values for one horizontal angle,
        // then the next. With 2 horizontal and 3 vertical angles, values 0–2 go to horizontal 0
        // and 3–5 to horizontal 1. Fewer values than the grid needs throws, and the read returns
        // false.
        string[] recordData = FileReadInValues(sr, photoData.NumHorizAngles * photoData.NumVertAngles);

        int index = 0;
        for (int horzIndex = 0; horzIndex < photoData.NumHorizAngles; horzIndex++)
        {
            for (int vertIndex = 0; vertIndex < photoData.NumVertAngles; vertIndex++)
            {
                // Unparseable, zero and negative values are not stored. index still advances, so
                // later values stay aligned.
                if (double.TryParse(recordData[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
                {
                    if (value > 0)
                    {
                        // Each value is scaled by the candela multiplier, so 200 with a multiplier
                        // of 0.5 stores 100.
                        photoData.Intensity(horzIndex, vertIndex, value * candelaMultiplier);
                    }
                }
                index++;
            }
        }
    }

    /// <summary>
    /// Reads in tilt data from the current location in the IES File Stream Reader
    /// </summary>
    /// <param name="sr">Stream Reader</param>
    void FileReadTiltData(StreamReader sr)
    {
        //this is a best attempt approach in that real IES files have bad data in some fields that is
        // not great, but are readable

        string[] recordData;
        float fltValue = 0f;

        // The first two values are the lamp-to-luminaire geometry and the number of tilt angles.
        recordData = FileReadInValues(sr, 2);
        // byte.TryParse uses the current culture and integer style, so unlike the float-based
        // fields, "1.0" fails here. Any value from 1 to 255 is accepted; only 0 is rejected.
        if (byte.TryParse(recordData[0], out byte byteValue))
        {
            photoData.LampToLuminaire = byteValue;
            if (photoData.LampToLuminaire == 0)
            {
                throw new InvalidPhotometryDataException("The Tilt lamp to luminaire geometry must be a 1,2 or 3");
            }
        }
        else
        {
            throw new InvalidPhotometryDataException("The Tilt lamp to luminaire geometry is not an integer");
        }

        // The count must be positive, because it sizes both the angle list and the factor list.
        if (int.TryParse(recordData[1], out int intValue))
        {
            if (intValue > 0)
            {
                photoData.NumTiltAngles = intValue;
            }
            else
            {
                throw new InvalidPhotometryDataException("The number of Tilt factors must be greater than zero");
            }
        }
        else
        {
            throw new InvalidPhotometryDataException("The number of Tilt factors is not an integer");
        }

        //there should be that number of angles and multiplication factors --- these may be broken
        // up on multiple lines
        recordData = FileReadInValues(sr, photoData.NumTiltAngles);
        // Angles come first, followed by the same number of multiplication factors. Surplus values
        // on the last angle line become the first factors through holdovers.
        for (int index = 0; index < recordData.Length; index++)
        {
            if (float.TryParse(recordData[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
            {
                photoData.TiltAngle(index, fltValue);
            }
            else
            {
                throw new InvalidPhotometryDataException("All Tilt Angles must be numbers");
            }

        }

        // A factor of zero is allowed; only negative factors are rejected.
        recordData = FileReadInValues(sr, photoData.NumTiltAngles);
        for (int index = 0; index < recordData.Length; index++)
        {
            if (float.TryParse(recordData[index], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fltValue))
            {
                if (fltValue < 0)
                {
                    throw new InvalidPhotometryDataException("All Tilt Multipliers must be positive");
                }
                photoData.TiltFactor(index, fltValue);
            }
            else
            {
                throw new InvalidPhotometryDataException("All Tilt Multipliers must be numbers");
            }
        }
    }

    /// <summary>
    /// Internal -- Useful because values are not always on just one line, between here and there
    /// </summary>
    private string[] FileReadInValues(StreamReader sr, int numValues)
    {
        // Reads whole lines until at least numValues tokens are collected. If the stream ends
        // first, it returns fewer.
        List<string> values = [];

        string[] readValues;
        // Leftovers from the previous call come first, keeping file order.
        if (holdovers.Count > 0)
        {
            values.AddRange(holdovers);
            holdovers.Clear();
        }
        while (values.Count < numValues && !sr.EndOfStream)
        {
            string? line = sr.ReadLine();
            // Blank lines are skipped and add nothing.
            if (!string.IsNullOrEmpty(line))
            {
                line = PhotomCommon.SuperTrim(line);
                // Each line gets one delimiter: a comma anywhere wins, then a tab, otherwise a
                // space. A line with both commas and spaces splits only at the commas, and each
                // piece is then trimmed.
                char delimitor = ' ';    //assume spaces

                if (line.Contains(','))
                {
                    delimitor = ',';
                }
                else if (line.Contains('\t'))
                {
                    delimitor = '\t';
                }

                readValues = line.Split(delimitor);
                // Empty pieces from repeated delimiters are dropped. A line with no delimiter is
                // added whole as one value.
                if (readValues.Length > 1)
                {
                    foreach (string item in readValues)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            values.Add(PhotomCommon.SuperTrim(item));
                        }
                    }
                }
                else
                {
                    values.Add(line);
                }
            }
        }

        // Surplus beyond numValues is kept for the next call. For example, numValues 3 with the
        // line "10 20 30 40 50" returns 10, 20, 30 and keeps 40, 50 in holdovers.
        if (values.Count > numValues)
        {
            //we are not going to use these in this read, but they may have been part of the last read
            readValues = new string[numValues];
            for (int i = 0; i < values.Count; i++)
            {
                if (i < readValues.Length)
                {
                    readValues[i] = values[i];
                }
                else
                {
                    //these dont have a home just yet
                    holdovers.Add(values[i]);
                }
            }
        }
        else
        {
            readValues = [.. values];
        }

        return readValues;
    }

    /// <summary>
    /// Only equality tests are made on these values, so their order carries no meaning. They
    /// correspond to the year tags matched on the first line.
    /// </summary>
    enum Version
    {
        mcl_1991,
        mcl_1986,
        mcl_1995,
        mcl_2002,
        mcl_2019
    }

    /// <summary>
    /// These codes match the photometric type numbers validated in FileReadPhotometryParams: 1 =
    /// Type C, 2 = Type B, 3 = Type A.
    /// </summary>
    enum WebType
    {
        TypeC = 1,
        TypeB = 2,
        TypeA = 3,
        unknown = 0
    }

    enum MirrorType
    {
        None = 0,
        MirrorRegular = 1,
        MirrorAsymetric = 2,
        Mirror270_90 = 3
    }
}
