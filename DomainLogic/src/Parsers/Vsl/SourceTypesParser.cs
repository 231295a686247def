/*
 * Turns the source-types text section into VslSourceType records, using the same two layouts as
 * the solids section: single "Source Type" blocks, or a "Source Types" count followed by that many
 * blocks, ending at "[ END SOURCE TYPES ]". Inside a block, nested sections such as draw
 * properties, templates and status properties are consumed and discarded. Luminaire sub-blocks
 * give only an LLF, and photometry labels give only a title.
 */
using System.Globalization;
using System.Text;
namespace DomainLogic.Parsers.Vsl;

internal sealed class SourceTypesParser
{
  public List<VslSourceType> Parse(string text)
  {
    VslTextReader reader = new(text);
    List<VslSourceType> sourceTypes = [];
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("Source Type", StringComparison.OrdinalIgnoreCase))
      {
        sourceTypes.Add(ParseSourceType(reader));
      }
      else if (label.Equals("Source Types", StringComparison.OrdinalIgnoreCase))
      {
        int count = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
        for (int i = 0; i < count; i++)
        {
          sourceTypes.Add(ParseSourceType(reader));
        }
      }
      else if (label.Equals("[ END SOURCE TYPES ]", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }
    }

    return sourceTypes;
  }

  private static VslSourceType ParseSourceType(VslTextReader reader)
  {
    VslSourceType sourceType = new();
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("End Source Type", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }

      // The switch labels are case-sensitive, while the end label is not. "Catalog" and "Catalog
      // Number" both write the same field, so whichever is read last is kept.
      switch (label)
      {
        case "EntityID": sourceType.EntityId = reader.ReadValues(1)[0]; break;
        case "ID": sourceType.Id = reader.ReadValues(1)[0]; break;
        case "Name": sourceType.Name = reader.InputString(); break;
        case "Label": sourceType.Label = reader.InputString(); break;
        case "Description": sourceType.Description = reader.InputString(); break;
        case "Manufacturer": sourceType.Manufacturer = reader.InputString(); break;
        case "Catalog":
        case "Catalog Number": sourceType.Catalog = reader.InputString(); break;
        case "Draw Properties": SkipUntil(reader, "End Draw Properties"); break;
        case "Luminaires":
          sourceType.LightLossFactor = ParseStLuminaires(reader);
          break;
        case "Photo Data":
          sourceType.PhotoDataTitle = ReadPhotometryTitle(reader, false);
          break;
        case "PhotoDataUnicode":
          sourceType.PhotoDataTitle = ReadPhotometryTitle(reader, true);
          break;
        case "Templates": SkipUntil(reader, "End Templates"); break;
        case "Status Properties": SkipUntil(reader, "End Status Properties"); break;
        default: reader.SkipUnknownValueLine(); break;
      }
    }

    return sourceType;
  }

  /// <summary>
  /// If the first value is not a non-negative integer, it is the title itself. Otherwise it is a
  /// file count, and that many values are read so that all of them are consumed. The first
  /// non-blank one is returned. For example, "2", "", "a.ies" gives "a.ies", and a count of 0 gives
  /// null. With decodeBase64 set, each value is decoded before the blank check.
  /// </summary>
  private static string? ReadPhotometryTitle(VslTextReader reader, bool decodeBase64)
  {
    string firstValue = reader.InputString();
    if (!int.TryParse(firstValue, out int fileCount) || fileCount < 0)
    {
      return decodeBase64 ? TryDecodeBase64Unicode(firstValue) : firstValue;
    }

    string? title = null;
    for (int i = 0; i < fileCount; i++)
    {
      string value = reader.InputString();
      string? decoded = decodeBase64 ? TryDecodeBase64Unicode(value) : value;
      title ??= string.IsNullOrWhiteSpace(decoded) ? null : decoded;
    }

    return title;
  }

  /// <summary>
  /// Every ST luminaire block is read, even after an LLF has been found, so the reader ends past
  /// the whole group. The result is the first non-null LLF.
  /// </summary>
  private static float? ParseStLuminaires(VslTextReader reader)
  {
    int count = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
    float? rootLlf = null;

    for (int i = 0; i < count; i++)
    {
      float? luminaireLlf = ParseStLuminaire(reader);
      rootLlf ??= luminaireLlf;
    }

    return rootLlf;
  }

  private static float? ParseStLuminaire(VslTextReader reader)
  {
    float? llf = null;
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("End ST Luminaire", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }

      // The LLF is parsed with the invariant culture. A value that fails to parse is still
      // consumed and leaves llf unchanged. Other labels in this block are passed over without
      // SkipUnknownValueLine.
      if (label.Equals("LLF", StringComparison.OrdinalIgnoreCase) &&
          float.TryParse(reader.ReadValues(1)[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedLlf))
      {
        llf = parsedLlf;
      }
    }

    return llf;
  }

  /// <summary>
  /// Consumes labels up to and including the terminator, or to the end of the text, so whatever is
  /// nested inside the block is dropped.
  /// </summary>
  private static void SkipUntil(VslTextReader reader, string terminator)
  {
    string? label;
    while ((label = reader.ReadLabel()) is not null && !label.Equals(terminator, StringComparison.OrdinalIgnoreCase))
    {
    }
  }

  /// <summary>
  /// Base64 values are decoded as UTF-16 little-endian text. Blank input, or input that fails to
  /// decode, is returned unchanged.
  /// </summary>
  private static string? TryDecodeBase64Unicode(string value)
  {
    if (string.IsNullOrWhiteSpace(value))
    {
      return value;
    }

    try
    {
      return Encoding.Unicode.GetString(Convert.FromBase64String(value));
    }
    catch
    {
      return value;
    }
  }
}
