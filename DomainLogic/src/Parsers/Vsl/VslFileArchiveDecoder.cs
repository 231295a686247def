/*
 * Extracts a ZIP archive embedded inside a legacy photometry stream into a directory and returns a
 * map from file name to extracted path. The whole stream is read from position 0, so it must be
 * seekable. Entries are flattened into the directory by name, and a duplicate name, compared
 * case-insensitively, overwrites both the file and its map entry.
 */
using System.IO.Compression;
namespace DomainLogic.Parsers.Vsl;

internal static class VslFileArchiveDecoder
{
  public static Dictionary<string, string> ExtractTitlePathIndex(Stream stream, string rootDirectory)
  {
    Directory.CreateDirectory(rootDirectory);

    using MemoryStream buffer = new();
    stream.Position = 0;
    stream.CopyTo(buffer);
    byte[] bytes = buffer.ToArray();

    // The ZIP data starts at an offset inside the byte array; a negative offset means none was
    // found.
    int zipOffset = VslTextSectionDecoder.FindZipOffset(bytes);
    if (zipOffset < 0)
    {
      throw new InvalidDataException("Legacy VSL photometry stream does not contain a ZIP payload.");
    }

    using MemoryStream zipStream = new(bytes, zipOffset, bytes.Length - zipOffset, writable: false);

    using ZipArchive archive = new(zipStream, ZipArchiveMode.Read, leaveOpen: false);
    Dictionary<string, string> titlePaths = new(StringComparer.OrdinalIgnoreCase);

    foreach (ZipArchiveEntry entry in archive.Entries)
    {
      // Directory entries have an empty Name and are skipped.
      if (string.IsNullOrWhiteSpace(entry.Name))
        continue;

      string title = Path.GetFileName(entry.Name);
      string outputPath = Path.Combine(rootDirectory, title);
      entry.ExtractToFile(outputPath, overwrite: true);
      titlePaths[title] = outputPath;
    }

    return titlePaths;
  }
}
