/*
 * Reads an extended calculation-zones section into a list of zones, each a list of mask polygons,
 * stopping at the section's end marker. The main loop walks trimmed non-blank lines and ignores
 * everything inside Status Properties blocks and any line it does not recognize. NumberMasks opens
 * a zone and sets how many ID-led masks to read. Each mask is read by helpers that take the line
 * array and loop index by ref and leave the index on the last line they consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;

namespace DomainLogic.Parsers.Vsl;

/// <summary>
/// Handles `[ EXTENDED CALCULATION ZONES ]` irregular illuminance zones.
/// Status Properties blocks are skipped; mask polygons are collected per zone.
/// </summary>
internal sealed class ExtendedCalcZonesParser
{
    public List<List<List<XYZ>>> Parse(string text)
    {
        var lines = (text ?? string.Empty).Split(["\r\n", "\n"], StringSplitOptions.None);
        var zones = new List<List<List<XYZ>>>();
        // Created by NumberMasks. A zone is added on its end tag even with no polygons, and an
        // unfinished one is added after the loop.
        List<List<XYZ>>? current = null;
        var currentMasks = 0;
        var inStatusProperties = false;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.Equals("[ END EXTENDED CALCULATION ZONES ]", StringComparison.OrdinalIgnoreCase))
                break;

            if (line.Equals("End Extended Calc Zone", StringComparison.OrdinalIgnoreCase))
            {
                if (current != null)
                {
                    zones.Add(current);
                    current = null;
                }

                currentMasks = 0;
                continue;
            }

            if (line.Equals("Status Properties", StringComparison.OrdinalIgnoreCase))
            {
                inStatusProperties = true;
                continue;
            }

            if (line.Equals("End Status Properties", StringComparison.OrdinalIgnoreCase))
            {
                inStatusProperties = false;
                continue;
            }

            if (inStatusProperties)
                continue;

            if (line.Equals("NumberMasks", StringComparison.OrdinalIgnoreCase))
            {
                current ??= new List<List<XYZ>>();
                if (TryReadInt(lines, ref index, out var count))
                    currentMasks = Math.Max(0, count);
                continue;
            }

            // Mask layout as read: ID, its value, one more line stepped over unchecked, lines
            // skipped through End Status Properties, then a vertex count and that many points.
            if (currentMasks > 0 && line.Equals("ID", StringComparison.OrdinalIgnoreCase))
            {
                _ = TryReadNextValue(lines, ref index, out _);
                index++;
                SkipUntil(lines, ref index, "End Status Properties");
                // With a count below three, the point lines are left unread and fall back to the
                // main loop, which ignores them.
                if (TryReadInt(lines, ref index, out var vertexCount) && vertexCount >= 3)
                {
                    var polygon = new List<XYZ>(vertexCount);
                    for (var i = 0; i < vertexCount; i++)
                    {
                        // A failed point is left out but reading goes on, so a polygon can end up
                        // with fewer points than declared and is dropped if it has under three.
                        if (TryReadPoint(lines, ref index, out var point))
                            polygon.Add(point);
                    }

                    if (polygon.Count >= 3)
                        current?.Add(polygon);
                }

                // The counter drops even when no polygon was kept, so at most NumberMasks ID tags
                // are read per zone.
                currentMasks--;
            }
        }

        if (current != null)
            zones.Add(current);

        return zones;
    }

    private static bool TryReadInt(string[] lines, ref int index, out int value)
    {
        value = 0;
        if (!TryReadNextValue(lines, ref index, out var line))
            return false;
        value = VslTextReader.ParseInt(line);
        return true;
    }

    /// <summary>
    /// Decimal only: needs at least three parts from ParseInputValues, ignores extra parts, and
    /// otherwise returns false with the origin point.
    /// </summary>
    private static bool TryReadPoint(string[] lines, ref int index, out XYZ point)
    {
        point = new XYZ(0, 0, 0);
        if (!TryReadNextValue(lines, ref index, out var value))
            return false;

        var parts = VslTextReader.ParseInputValues(value).ToArray();
        if (parts.Length < 3)
            return false;

        point = new XYZ(
            VslTextReader.ParseDouble(parts[0]),
            VslTextReader.ParseDouble(parts[1]),
            VslTextReader.ParseDouble(parts[2]));
        return true;
    }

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

    private static void SkipUntil(string[] lines, ref int index, string terminator)
    {
        for (var i = index + 1; i < lines.Length; i++)
        {
            index = i;
            if (lines[i].Trim().Equals(terminator, StringComparison.OrdinalIgnoreCase))
                return;
        }
    }
}
