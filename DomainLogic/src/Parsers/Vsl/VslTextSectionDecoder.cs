/*
 * Turns a stored text section into a string. If the bytes contain a ZIP local-file-header
 * signature, the first entry of the archive starting there is read as text; otherwise the bytes
 * are decoded as plain text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DomainLogic.Parsers.Vsl;

internal static class VslTextSectionDecoder
{
    public static string Decode(Stream stream)
    {
        using MemoryStream memory = new();
        // Rewinds and copies the whole stream, so the stream must be seekable and the caller's
        // position does not matter.
        stream.Position = 0;
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        // An archive with no entries falls through to plain-text decoding, while exceptions from a
        // damaged archive reach the caller.
        int zipOffset = FindZipOffset(bytes);
        if (zipOffset >= 0)
        {
            using MemoryStream zipStream = new(bytes, zipOffset, bytes.Length - zipOffset, writable: false);
            using ZipArchive archive = new(zipStream, ZipArchiveMode.Read, leaveOpen: false);
            ZipArchiveEntry? entry = archive.Entries.FirstOrDefault();
            if (entry is not null)
            {
                using Stream entryStream = entry.Open();
                using StreamReader reader = new(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
        }

        return DecodePlainText(bytes);
    }

    internal static int FindZipOffset(byte[] bytes)
    {
        // Buffers shorter than four bytes skip the loop and return -1.
        for (int index = 0; index <= bytes.Length - 4; index++)
        {
            if (bytes[index] == 0x50 &&
                bytes[index + 1] == 0x4B &&
                bytes[index + 2] == 0x03 &&
                bytes[index + 3] == 0x04)
            {
                return index;
            }
        }

        return -1;
    }

    private static string DecodePlainText(byte[] bytes)
    {
        // GetString keeps a UTF-8 byte order mark as a leading U+FEFF, which Trim does not
        // remove, so it is dropped here as the zipped branch's reader drops it.
        string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        // A NUL in the UTF-8 result switches to ASCII decoding of the same bytes, where each byte
        // above 0x7F becomes '?'.
        return text.Contains('\0') ? Encoding.ASCII.GetString(bytes) : text;
    }
}
