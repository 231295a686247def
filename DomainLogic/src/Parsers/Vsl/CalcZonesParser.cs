/*
 * Reads a calculation-zones section line by line into VslCalcZone objects, stopping at its end
 * marker. Parse walks trimmed non-blank lines. On a known tag it passes the shared line array and
 * loop index by ref to a reader helper, which consumes the following value lines and leaves the
 * index on the last one used, so the loop resumes after them. A zone is opened by the first tag
 * that needs one and is kept only with at least three vertices. Draw, status, contour and
 * statistics blocks are skipped whole, and illuminance blocks contribute at most two locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;

namespace DomainLogic.Parsers.Vsl;

/// <summary>
/// Handles `[ CALCULATION ZONES ]` illuminance grid zones.
/// </summary>
internal sealed class CalcZonesParser
{
    public List<VslCalcZone> Parse(string text)
    {
        // Null text becomes an empty string and gives an empty result; both CRLF and LF endings
        // are split, so each entry is one physical line.
        var lines = (text ?? string.Empty).Split(["\r\n", "\n"], StringSplitOptions.None);
        var zones = new List<VslCalcZone>();
        // Null between zones; each tag below creates a zone if none is open, so values that come
        // before any Calc Zone header still land in a zone.
        VslCalcZone? current = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.Equals("[ END CALCULATION ZONES ]", StringComparison.OrdinalIgnoreCase))
                break;

            // A header while a zone is already open keeps that zone, so two headers without an End
            // Calc Zone between them merge into one zone.
            if (line.Equals("Calc Zone", StringComparison.OrdinalIgnoreCase))
            {
                current ??= new VslCalcZone();
                continue;
            }

            // These tags are matched with exact, case-sensitive comparison, unlike the header and
            // end-marker checks above; lines matching no tag are ignored.
            switch (line)
            {
                case "Vertices":
                    current ??= new VslCalcZone();
                    // Vertices is assigned only on full success, so a short or broken polygon
                    // leaves earlier vertices in place, while its consumed lines are still passed
                    // because index has already advanced.
                    if (TryReadPolygon(lines, ref index, false, out var vertices))
                        current.Vertices = vertices;
                    break;
                case "Vertices_Hex":
                    current ??= new VslCalcZone();
                    if (TryReadPolygon(lines, ref index, true, out var hexVertices))
                        current.Vertices = hexVertices;
                    break;
                case "Center":
                    current ??= new VslCalcZone();
                    if (TryReadPoint(lines, ref index, false, out var center))
                        current.Center = center;
                    break;
                case "Center_Hex":
                    current ??= new VslCalcZone();
                    if (TryReadPoint(lines, ref index, true, out var hexCenter))
                        current.Center = hexCenter;
                    break;
                case "Normal":
                    current ??= new VslCalcZone();
                    if (TryReadPoint(lines, ref index, false, out var normal))
                        current.Normal = normal;
                    break;
                case "Normal_Hex":
                    current ??= new VslCalcZone();
                    if (TryReadPoint(lines, ref index, true, out var hexNormal))
                        current.Normal = hexNormal;
                    break;
                case "Name":
                    current ??= new VslCalcZone();
                    if (TryReadNextValue(lines, ref index, out var name))
                        current.Name = name;
                    break;
                case "Column Spacing":
                    current ??= new VslCalcZone();
                    if (TryReadDouble(lines, ref index, out var columnSpacing))
                        current.ColumnSpacing = columnSpacing;
                    break;
                case "Row Spacing":
                    current ??= new VslCalcZone();
                    if (TryReadDouble(lines, ref index, out var rowSpacing))
                        current.RowSpacing = rowSpacing;
                    break;
                case "Columns":
                    current ??= new VslCalcZone();
                    if (TryReadInt(lines, ref index, out var columns))
                        current.Columns = columns;
                    break;
                case "Rows":
                    current ??= new VslCalcZone();
                    if (TryReadInt(lines, ref index, out var rows))
                        current.Rows = rows;
                    break;
                case "Decimal Places":
                    current ??= new VslCalcZone();
                    if (TryReadInt(lines, ref index, out var decimalPlaces))
                        current.DecimalPlaces = decimalPlaces;
                    break;
                // These blocks open no zone; if the terminator never appears, SkipUntil leaves
                // index on the last line and parsing ends.
                case "Draw Properties":
                    SkipUntil(lines, ref index, "End Draw Properties");
                    break;
                case "Status Properties":
                    SkipUntil(lines, ref index, "End Status Properties");
                    break;
                case "Contours":
                    SkipUntil(lines, ref index, "End Contours");
                    break;
                case "Illuminance":
                    current ??= new VslCalcZone();
                    ReadIlluminanceLocations(lines, ref index, current);
                    break;
                case "Statistics":
                    SkipUntil(lines, ref index, "End Statistics");
                    break;
                case "End Calc Zone":
                    // A zone with fewer than three vertices, including one that never got any, is
                    // dropped here, and the next tag starts a fresh zone.
                    if (current?.Vertices.Count >= 3)
                        zones.Add(current);
                    current = null;
                    break;
            }
        }

        // A zone still open when the end marker or the end of text is reached is kept under the
        // same three-vertex rule.
        if (current?.Vertices.Count >= 3)
            zones.Add(current);

        return zones;
    }

    /// <summary>
    /// A missing or negative count returns false, and a count of zero gives an empty list and true.
    /// A failed point returns false after its lines were consumed, and the caller discards the
    /// partial list.
    /// </summary>
    private static bool TryReadPolygon(string[] lines, ref int index, bool hexEncoded, out List<XYZ> vertices)
    {
        vertices = [];
        if (!TryReadInt(lines, ref index, out var count) || count < 0)
            return false;

        vertices = new List<XYZ>(count);
        for (var i = 0; i < count; i++)
        {
            if (!TryReadPoint(lines, ref index, hexEncoded, out var point))
                return false;
            vertices.Add(point);
        }

        return true;
    }

    /// <summary>
    /// Needs at least three parts from ParseInputValues and ignores extra parts; the hex form
    /// converts each part with Int32BitsToSingle instead of ParseDouble.
    /// </summary>
    private static bool TryReadPoint(string[] lines, ref int index, bool hexEncoded, out XYZ point)
    {
        point = new XYZ(0, 0, 0);
        if (!TryReadNextValue(lines, ref index, out var value))
            return false;

        var parts = VslTextReader.ParseInputValues(value).ToArray();
        if (parts.Length < 3)
            return false;

        point = hexEncoded
            ? new XYZ(
                VslTextReader.Int32BitsToSingle(parts[0]),
                VslTextReader.Int32BitsToSingle(parts[1]),
                VslTextReader.Int32BitsToSingle(parts[2]))
            : new XYZ(
                VslTextReader.ParseDouble(parts[0]),
                VslTextReader.ParseDouble(parts[1]),
                VslTextReader.ParseDouble(parts[2]));
        return true;
    }

    /// <summary>
    /// True means a value line was found, not that it parsed; the number is whatever
    /// VslTextReader.ParseInt returns for it.
    /// </summary>
    private static bool TryReadInt(string[] lines, ref int index, out int value)
    {
        value = 0;
        if (!TryReadNextValue(lines, ref index, out var line))
            return false;
        value = VslTextReader.ParseInt(line);
        return true;
    }

    private static bool TryReadDouble(string[] lines, ref int index, out double value)
    {
        value = 0;
        if (!TryReadNextValue(lines, ref index, out var line))
            return false;
        value = VslTextReader.ParseDouble(line);
        return true;
    }

    /// <summary>
    /// Takes the next non-blank line whatever it holds and moves index onto it, so the caller's
    /// increment steps past it; at end of text it returns false and leaves index unchanged.
    /// </summary>
    private static bool TryReadNextValue(string[] lines, ref int index, out string value)
    {
        value = string.Empty;
        for (var i = index + 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
                continue;

            index = i;
            value = line;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Advances index through the terminator, which is matched case-insensitively after trimming;
    /// without a terminator, index ends on the last line.
    /// </summary>
    private static void SkipUntil(string[] lines, ref int index, string terminator)
    {
        for (var i = index + 1; i < lines.Length; i++)
        {
            index = i;
            if (lines[i].Trim().Equals(terminator, StringComparison.OrdinalIgnoreCase))
                return;
        }
    }

    /// <summary>
    /// Keeps up to two illuminance reference locations of a grid zone.
    /// Everything else in the illuminance block is skipped.
    /// </summary>
    private static void ReadIlluminanceLocations(string[] lines, ref int index, VslCalcZone zone)
    {
        // Location tags are read as points only after a Number Illuminance tag has set hasCount;
        // before that they are handled as unknown tags.
        var hasCount = false;
        var lineCount = 0;

        for (var i = index + 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
                continue;

            index = i;

            if (line.Equals("End Illuminance", StringComparison.OrdinalIgnoreCase))
                return;

            if (line.Equals("Number Illuminance", StringComparison.OrdinalIgnoreCase))
            {
                if (TryReadInt(lines, ref index, out var count))
                {
                    // A negative count clamps to zero, so later Location and unknown tags then
                    // consume no value lines.
                    lineCount = Math.Max(0, count);
                    hasCount = true;
                }

                // i is resynced to index because the helpers moved index past the consumed lines,
                // and the loop's i++ then lands after them.
                i = index;
                continue;
            }

            if (line.Equals("Version", StringComparison.OrdinalIgnoreCase))
            {
                _ = TryReadNextValue(lines, ref index, out _);
                i = index;
                continue;
            }

            if ((line.Equals("Location", StringComparison.OrdinalIgnoreCase)
                 || line.Equals("Location_Hex", StringComparison.OrdinalIgnoreCase))
                && hasCount)
            {
                var hexEncoded = line.EndsWith("_Hex", StringComparison.OrdinalIgnoreCase);
                // With Number Illuminance 4 and a Location tag, four point lines are consumed but
                // only the first two are stored; reading stops at the first unreadable point.
                for (var location = 0; location < lineCount; location++)
                {
                    if (!TryReadPoint(lines, ref index, hexEncoded, out var point))
                        break;
                    if (zone.IlluminanceLocations.Count < 2)
                        zone.IlluminanceLocations.Add(point);
                }

                i = index;
                continue;
            }

            // Unknown tag inside the illuminance block: consume one value per declared line.
            if (lineCount > 0)
            {
                // With Number Illuminance 3, an unknown tag skips its next three non-blank lines;
                // with no count read, only the tag line itself is passed.
                for (var remaining = lineCount; remaining > 0; remaining--)
                {
                    if (!TryReadNextValue(lines, ref index, out _))
                        break;
                }
            }

            i = index;
        }
    }
}
