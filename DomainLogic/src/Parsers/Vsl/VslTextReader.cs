/*
 * Reads a line-based text format in which a label line is followed by comma-separated values, and
 * turns those values into numbers, vectors, flags, GUIDs and point lists. Values split from a line
 * are queued, so one line can feed several reads and one read can span several lines. The property
 * readers loop over labels until a terminator line. Numeric helpers use the invariant culture with
 * a numeric-prefix fallback, and the hex helpers rebuild floating-point values from their bit
 * patterns.
 */
using DomainData.DrawingEntity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DomainLogic.Parsers.Vsl;

internal sealed class VslTextReader
{
    private readonly StringReader reader;
    /// <summary>
    /// Values split from a line but not yet consumed; they carry over between ReadValues calls
    /// until ReadLabel, InputString or SkipUnknownValueLine clears them.
    /// </summary>
    private readonly Queue<string> bufferedValues = new();

    public VslTextReader(string text)
    {
        reader = new StringReader(text ?? string.Empty);
    }

    public string? ReadLabel()
    {
        // Clearing first drops leftovers from the previous value line, such as a fourth number
        // after Get3D, so they are never read as part of the next item.
        bufferedValues.Clear();
        while (true)
        {
            string? line = reader.ReadLine();
            if (line is null)
            {
                return null;
            }

            string trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }
    }

    public string[] ReadValues(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Lines are read only while the queue is short, so ReadValues(0) reads nothing. A blank
        // line still adds one empty value, because ParseInputValues always yields at least one
        // entry.
        while (bufferedValues.Count < count)
        {
            string? line = reader.ReadLine();
            if (line is null)
            {
                break;
            }

            foreach (string value in ParseInputValues(line))
            {
                bufferedValues.Enqueue(value);
            }
        }

        if (bufferedValues.Count < count)
        {
            throw new InvalidDataException($"Expected {count} values but found {bufferedValues.Count}.");
        }

        string[] result = new string[count];
        for (int index = 0; index < count; index++)
        {
            result[index] = bufferedValues.Dequeue();
        }

        return result;
    }

    public string InputString()
    {
        bufferedValues.Clear();
        string? line = reader.ReadLine();
        // Takes the whole next line, even a blank one, without splitting on commas, so the text
        // may contain commas; only one pair of outer quotes is removed.
        return line is null ? string.Empty : StripSurroundingQuotes(line.Trim());
    }

    public XYZ Get3D()
    {
        string[] values = ReadValues(3);
        return new XYZ(ParseDouble(values[0]), ParseDouble(values[1]), ParseDouble(values[2]));
    }

    public XYZ GetInt3D()
    {
        string[] values = ReadValues(3);
        return new XYZ(ParseInt(values[0]), ParseInt(values[1]), ParseInt(values[2]));
    }

    public bool GetBoolean()
    {
        string[] values = ReadValues(1);
        return ParseInt(values[0]) != 0;
    }

    public Guid GetGuid()
    {
        string[] values = ReadValues(1);
        return Guid.TryParse(values[0], out Guid result) ? result : Guid.Empty;
    }

    public XYZ Get3D_Hex()
    {
        string[] values = ReadValues(3);
        return new XYZ(Int32BitsToSingle(values[0]), Int32BitsToSingle(values[1]), Int32BitsToSingle(values[2]));
    }

    public double GetDouble_Hex()
    {
        string[] values = ReadValues(1);
        return DecodeLittleEndianDouble(values[0]);
    }

    public List<XYZ> GetPolygon()
    {
        // The count is the next value and the points follow it, possibly on the same line because
        // values are queued. A zero or negative count gives an empty list without reading further.
        int count = ParseInt(ReadValues(1)[0]);
        List<XYZ> output = new(Math.Max(0, count));
        for (int index = 0; index < count; index++)
        {
            output.Add(Get3D());
        }

        return output;
    }

    public List<XYZ> GetPolygon_Hex()
    {
        int count = ParseInt(ReadValues(1)[0]);
        List<XYZ> output = new(Math.Max(0, count));
        for (int index = 0; index < count; index++)
        {
            output.Add(Get3D_Hex());
        }

        return output;
    }

    public (XYZ I, XYZ J, XYZ K) GetCoordinateVectors()
    {
        XYZ i = Get3D();
        XYZ j = Get3D();
        XYZ k = Get3D();
        return (i, j, k);
    }

    /// <summary>
    /// Stops at the terminator, compared ignoring case, or at end of text. The label cases match
    /// exactly, so "visible" is treated as unknown, and each unknown label skips exactly one
    /// following line.
    /// </summary>
    public VslStatusProperties GetStatusProperties(string terminator = "End Status Properties")
    {
        VslStatusProperties properties = new();
        while (true)
        {
            string? label = ReadLabel();
            if (label is null || label.Equals(terminator, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            switch (label)
            {
                case "Visible":
                    properties.Visible = GetBoolean();
                    break;
                case "Locked":
                    properties.Locked = GetBoolean();
                    break;
                default:
                    SkipUnknownValueLine();
                    break;
            }
        }

        return properties;
    }

    public VslDrawProperties GetDrawProperties(string terminator = "End Draw Properties")
    {
        VslDrawProperties properties = new();
        while (true)
        {
            string? label = ReadLabel();
            if (label is null || label.Equals(terminator, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (label == "Display Fill")
            {
                properties.DisplayFill = GetBoolean();
            }
            else
            {
                SkipUnknownValueLine();
            }
        }

        return properties;
    }

    public void SkipUnknownValueLine()
    {
        bufferedValues.Clear();
        reader.ReadLine();
    }

    /// <summary>
    /// Splits on commas outside double quotes. Quote characters toggle the quoted state and are
    /// dropped, and a doubled quote inside quotes yields one literal quote. For example, 1, "a,b",
    /// "say ""hi""" gives 1, a,b and say "hi", each piece trimmed.
    /// </summary>
    internal static IEnumerable<string> ParseInputValues(string line)
    {
        List<string> values = new();
        StringBuilder current = new();
        bool inQuotes = false;

        for (int index = 0; index < line.Length; index++)
        {
            char ch = line[index];
            if (ch == '"')
            {
                if (inQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (!inQuotes && ch == ',')
            {
                values.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        values.Add(current.ToString().Trim());
        return values.Select(StripSurroundingQuotes);
    }

    internal static string StripSurroundingQuotes(string value)
    {
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1]
            : value;
    }

    internal static int ParseInt(string value)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
        {
            return result;
        }

        // Falls back to the leading numeric part, so "7 mm" gives 7. A prefix such as "12.5" still
        // fails as an integer and throws.
        string numericPrefix = ExtractNumericPrefix(trimmed);
        if (int.TryParse(numericPrefix, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        throw new FormatException("The input string '" + value + "' was not in a correct format.");
    }

    internal static double ParseDouble(string value)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        // AllowThousands means "1,250.5" parses as 1250.5.
        const NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
        if (double.TryParse(trimmed, styles, CultureInfo.InvariantCulture, out double result))
        {
            return result;
        }

        string numericPrefix = ExtractNumericPrefix(trimmed);
        if (double.TryParse(numericPrefix, styles, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        throw new FormatException("The input string '" + value + "' was not in a correct format.");
    }

    /// <summary>
    /// Accepts a sign only at the start, and a '.', ',' or exponent letter only after a digit; a
    /// sign right after the exponent letter is stepped over. For example, "2.5E-3units" gives
    /// "2.5E-3", which ParseDouble reads as 0.0025.
    /// </summary>
    private static string ExtractNumericPrefix(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        int index = 0;
        bool seenDigit = false;
        for (; index < input.Length; index++)
        {
            char ch = input[index];
            if (char.IsDigit(ch))
            {
                seenDigit = true;
                continue;
            }

            if ((ch == '+' || ch == '-') && index == 0)
            {
                continue;
            }

            if ((ch == '.' || ch == ',') && seenDigit)
            {
                continue;
            }

            if ((ch == 'e' || ch == 'E') && seenDigit)
            {
                int lookahead = index + 1;
                if (lookahead < input.Length && (input[lookahead] == '+' || input[lookahead] == '-'))
                {
                    index++;
                }

                continue;
            }

            break;
        }

        return index <= 0 ? string.Empty : input[..index];
    }

    /// <summary>
    /// The eight hex digits are the float's bits, most significant first, so "3F800000" gives 1.0.
    /// HexNumber parsing turns values above 7FFFFFFF into negative ints, which keeps the sign bit.
    /// </summary>
    internal static float Int32BitsToSingle(string hex)
    {
        if (hex.Length != 8)
        {
            throw new FormatException($"Expected 8 hex characters for single value, got '{hex}'.");
        }

        int bits = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return BitConverter.Int32BitsToSingle(bits);
    }

    /// <summary>
    /// Each digit pair is one byte in stored order, and BitConverter reads the bytes in machine
    /// order, so on a little-endian machine "000000000000F03F" gives 1.0.
    /// </summary>
    internal static double DecodeLittleEndianDouble(string hex)
    {
        if (hex.Length != 16)
        {
            throw new FormatException($"Expected 16 hex characters for double value, got '{hex}'.");
        }

        byte[] bytes = new byte[8];
        for (int index = 0; index < 8; index++)
        {
            int start = index * 2;
            bytes[index] = byte.Parse(hex.Substring(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        return BitConverter.ToDouble(bytes, 0);
    }
}
