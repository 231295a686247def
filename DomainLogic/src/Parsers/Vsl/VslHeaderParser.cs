/*
 * Builds a VslFileMetadata from named streams inside a VslCompoundFile. Each Header stream holds
 * one tagged value, read by ReadSingleString. The Project Properties stream holds alternating
 * label and value entries, which ReadLabelValuePairs collects into a case-insensitive dictionary.
 * Both readers decode entries through ReadVariant, and a null stream or undecodable data gives
 * null or an empty dictionary instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DomainLogic.Parsers.Vsl;

internal static class VslHeaderParser
{
    public static VslFileMetadata Parse(VslCompoundFile container)
    {
        // Read once, then looked up for the six project fields, so a null stream leaves all six
        // null.
        Dictionary<string, string> projectProperties = ReadLabelValuePairs(container, @"Project Properties\Data");
        return new VslFileMetadata
        {
            ProgramName = ReadSingleString(container, @"Header\Program Name"),
            ProgramVersion = ReadSingleString(container, @"Header\Program Version"),
            FileVersion = ReadSingleString(container, @"Header\File Version"),
            ExeVersion = ReadSingleString(container, @"Header\EXE Version"),
            ProjectTitle = GetOrDefault(projectProperties, "Title"),
            ProjectDescription = GetOrDefault(projectProperties, "Description"),
            ProjectCompany = GetOrDefault(projectProperties, "Company"),
            ProjectDesigner = GetOrDefault(projectProperties, "Designer"),
            ProjectNumber = GetOrDefault(projectProperties, "Number"),
            ProjectKeywords = GetOrDefault(projectProperties, "Keywords")
        };
    }

    /// <summary>
    /// A missing key and an empty value are treated alike, so a label stored with an empty string
    /// gives null.
    /// </summary>
    private static string? GetOrDefault(Dictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) && value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Returns null when TryOpenStream gives null, when the first value is not a string, or when
    /// decoding throws, as it does on an unknown type tag.
    /// </summary>
    private static string? ReadSingleString(VslCompoundFile container, string path)
    {
        Stream? stream = container.TryOpenStream(path);
        if (stream is null)
        {
            return null;
        }

        try
        {
            using BinaryReader reader = new(stream, Encoding.Latin1, leaveOpen: true);
            object? value = ReadVariant(reader);
            return value as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads pairs until the stream ends or a label is not a string. A repeated label keeps its
    /// last value, and non-string values are stored as their ToString text, so a true flag becomes
    /// "True". An exception ends reading but keeps the pairs read so far.
    /// </summary>
    private static Dictionary<string, string> ReadLabelValuePairs(VslCompoundFile container, string path)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        Stream? stream = container.TryOpenStream(path);
        if (stream is null)
        {
            return values;
        }

        try
        {
            using BinaryReader reader = new(stream, Encoding.Latin1, leaveOpen: true);
            while (stream.Position < stream.Length)
            {
                string? label = ReadVariant(reader) as string;
                if (label is null)
                {
                    break;
                }

                object? value = ReadVariant(reader);
                values[label] = value?.ToString() ?? string.Empty;
            }
        }
        catch
        {
        }

        return values;
    }

    /// <summary>
    /// Each entry is a two-byte type tag followed by its payload, read little-endian by
    /// BinaryReader. A tag outside the seven constants below throws, and both callers catch that.
    /// </summary>
    private static object? ReadVariant(BinaryReader reader)
    {
        ushort variantType = reader.ReadUInt16();
        return variantType switch
        {
            VT_I2 => reader.ReadInt16(),
            VT_I4 => reader.ReadInt32(),
            VT_R4 => reader.ReadSingle(),
            VT_R8 => reader.ReadDouble(),
            VT_BOOL => reader.ReadInt16() != 0,
            VT_UI1 => reader.ReadByte(),
            VT_BSTR => ReadBstr(reader),
            _ => throw new NotSupportedException($"Unsupported legacy header variant type {variantType}.")
        };
    }

    /// <summary>
    /// The prefix is a two-byte byte count, at most 65535, and each Latin-1 byte becomes one
    /// character. If the stream ends early, ReadBytes returns fewer bytes rather than throwing.
    /// </summary>
    private static string ReadBstr(BinaryReader reader)
    {
        ushort byteLength = reader.ReadUInt16();
        byte[] raw = reader.ReadBytes(byteLength);
        return Encoding.Latin1.GetString(raw);
    }

    private const ushort VT_I2 = 2;
    private const ushort VT_I4 = 3;
    private const ushort VT_R4 = 4;
    private const ushort VT_R8 = 5;
    private const ushort VT_BSTR = 8;
    private const ushort VT_BOOL = 11;
    private const ushort VT_UI1 = 17;
}
