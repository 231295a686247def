/*
 * Turns the sources text section into VslSource objects, each with at least one VslLuminaire. A
 * source can list luminaires one by one or through a counted "Luminaires" block. The source's
 * Source Type index flows down to luminaires that do not set their own, whether they appear before
 * or after it. A source with no luminaires gets one built from its own location, orientation and
 * type.
 */
using DomainData.DrawingEntity;
namespace DomainLogic.Parsers.Vsl;

internal sealed class SourcesParser
{
  public List<VslSource> Parse(string text)
  {
    VslTextReader reader = new(text);
    List<VslSource> sources = [];
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("Source", StringComparison.OrdinalIgnoreCase))
      {
        sources.Add(ParseSource(reader));
      }
      else if (label.Equals("Sources", StringComparison.OrdinalIgnoreCase))
      {
        int count = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
        for (int i = 0; i < count; i++)
        {
          sources.Add(ParseSource(reader));
        }
      }
      else if (label.Equals("[ END SOURCES ]", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }
    }

    return sources;
  }

  private static VslSource ParseSource(VslTextReader reader)
  {
    VslSource source = new();
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("End Source", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }

      switch (label)
      {
        case "Location":
          source.Location = reader.Get3D();
          // `continue` in this switch restarts the label loop, which has the same effect as
          // `break` here.
          continue;
        case "Location_Hex":
          source.Location = reader.Get3D_Hex();
          continue;
        // The three vectors read from the LCS line become the OrientationMatrix in the order they
        // were read.
        case "LCS":
          (DomainData.DrawingEntity.XYZ c1, DomainData.DrawingEntity.XYZ c2, DomainData.DrawingEntity.XYZ c3) = reader.GetCoordinateVectors();
          source.Lcs = new OrientationMatrix(c1, c2, c3);
          continue;
        // Back-fills luminaires that were parsed before this line. For example, a Luminaire with
        // no type followed by Source Type 3 ends up with 3, while a luminaire that set Source Type
        // 5 itself keeps 5.
        case "Source Type":
          source.SourceTypeIndex = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
          foreach (VslLuminaire nested in source.Luminaires.Where(l => !l.HasExplicitSourceType))
          {
            nested.SourceTypeIndex = source.SourceTypeIndex;
          }
          continue;
        case "Luminaires":
          int luminaireCount = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
          for (int i = 0; i < luminaireCount; i++)
          {
            // Luminaires parsed here receive the source type index current at this point. That is
            // 0 unless a Source Type line came first.
            source.Luminaires.Add(ParseLuminaire(reader, source.SourceTypeIndex));
          }
          continue;
        case "Luminaire":
          source.Luminaires.Add(ParseLuminaire(reader, source.SourceTypeIndex));
          continue;
        case "Status Properties":
          SkipUntil(reader, "End Status Properties");
          continue;
        default:
          reader.SkipUnknownValueLine();
          continue;
      }
    }

    // Ensures every source yields at least one luminaire for later code, using the source's
    // Location, which may be null.
    if (source.Luminaires.Count == 0)
    {
      source.Luminaires.Add(new VslLuminaire
      {
        Location = source.Location,
        Lcs = source.Lcs,
        SourceTypeIndex = source.SourceTypeIndex
      });
    }

    return source;
  }

  /// <summary>
  /// fallbackSourceTypeIndex is used only until the luminaire's own Source Type line, which also
  /// marks it as explicit.
  /// </summary>
  private static VslLuminaire ParseLuminaire(VslTextReader reader, int fallbackSourceTypeIndex)
  {
    VslLuminaire luminaire = new() { SourceTypeIndex = fallbackSourceTypeIndex };
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("End Luminaire", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }

      switch (label)
      {
        case "Location": luminaire.Location = reader.Get3D(); break;
        case "Location_Hex": luminaire.Location = reader.Get3D_Hex(); break;
        case "LCS":
          (DomainData.DrawingEntity.XYZ c1, DomainData.DrawingEntity.XYZ c2, DomainData.DrawingEntity.XYZ c3) = reader.GetCoordinateVectors();
          luminaire.Lcs = new OrientationMatrix(c1, c2, c3);
          break;
        case "Source Type":
          luminaire.SourceTypeIndex = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
          luminaire.HasExplicitSourceType = true;
          break;
        default: reader.SkipUnknownValueLine(); break;
      }
    }

    return luminaire;
  }

  private static void SkipUntil(VslTextReader reader, string terminator)
  {
    string? label;
    while ((label = reader.ReadLabel()) is not null && !label.Equals(terminator, StringComparison.OrdinalIgnoreCase))
    {
    }
  }
}
