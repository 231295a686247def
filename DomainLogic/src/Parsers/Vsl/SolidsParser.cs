/*
 * Turns the solids text section into VslSolid objects, each holding a list of VslSurface. The top
 * level accepts two layouts: "Solid" blocks that end with "End Solid", and a "Solids" count
 * followed by that many counted solids, where each solid ends once its counted "Surfaces" block
 * has been read. Reading stops at "[ END SOLIDS ]" or when ReadLabel returns null at the end of
 * the text. All methods advance one shared VslTextReader, so each nested parser must consume
 * exactly its own block.
 */
namespace DomainLogic.Parsers.Vsl;

internal sealed class SolidsParser
{
  public List<VslSolid> Parse(string text)
  {
    VslTextReader reader = new(text);
    List<VslSolid> solids = [];
    string? label;

    // Top-level labels that match no branch are passed over without SkipUnknownValueLine, so the
    // next ReadLabel call continues from the following line.
    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("Solid", StringComparison.OrdinalIgnoreCase))
      {
        solids.Add(ParseSolid(reader));
      }
      else if (label.Equals("Solids", StringComparison.OrdinalIgnoreCase))
      {
        // The count is the first value on the line after the label. A count of zero or less adds
        // no solids.
        int count = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
        for (int i = 0; i < count; i++)
        {
          solids.Add(ParseCountedSolid(reader));
        }
      }
      else if (label.Equals("[ END SOLIDS ]", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }
    }

    return solids;
  }

  /// <summary>
  /// Reads labels until "End Solid". Unknown labels have their value line skipped, so the reader
  /// stays aligned with the next label.
  /// </summary>
  private static VslSolid ParseSolid(VslTextReader reader)
  {
    VslSolid solid = new();
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("Surface", StringComparison.OrdinalIgnoreCase))
      {
        solid.Surfaces.Add(ParseSurface(reader));
      }
      else if (label.Equals("Name", StringComparison.OrdinalIgnoreCase))
      {
        solid.Name = reader.InputString();
      }
      else if (label.Equals("End Solid", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }
      else
      {
        reader.SkipUnknownValueLine();
      }
    }

    return solid;
  }

  private static VslSolid ParseCountedSolid(VslTextReader reader)
  {
    VslSolid solid = new();
    string? label;

    // The loop ends on the "Surfaces" block, so a Name must come before it. A Name placed after it
    // would be read by the top-level loop and ignored.
    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("Surfaces", StringComparison.OrdinalIgnoreCase))
      {
        int count = VslTextReader.ParseInt(reader.ReadValues(1)[0]);
        for (int i = 0; i < count; i++)
        {
          solid.Surfaces.Add(ParseSurface(reader));
        }
        break;
      }

      if (label.Equals("Name", StringComparison.OrdinalIgnoreCase))
      {
        solid.Name = reader.InputString();
      }
      else if (label.Equals("[ END SOLIDS ]", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("End Solid", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }
      else
      {
        reader.SkipUnknownValueLine();
      }
    }

    return solid;
  }

  /// <summary>
  /// The end label is matched case-insensitively, but the switch cases are case-sensitive.
  /// Differently cased labels therefore fall to default and are skipped. If both a plain and a _Hex
  /// form appear, the one read last wins.
  /// </summary>
  private static VslSurface ParseSurface(VslTextReader reader)
  {
    VslSurface surface = new();
    string? label;

    while ((label = reader.ReadLabel()) is not null)
    {
      if (label.Equals("End Surface", StringComparison.OrdinalIgnoreCase))
      {
        break;
      }

      switch (label)
      {
        case "Polygon": surface.Polygon = reader.GetPolygon(); break;
        case "Polygon_Hex": surface.Polygon = reader.GetPolygon_Hex(); break;
        case "Normal": surface.Normal = reader.Get3D(); break;
        case "Normal_Hex": surface.Normal = reader.Get3D_Hex(); break;
        case "ReflectanceFront": surface.ReflectanceFront = (float)VslTextReader.ParseDouble(reader.ReadValues(1)[0]); break;
        case "Transmittance": surface.Transmittance = (float)VslTextReader.ParseDouble(reader.ReadValues(1)[0]); break;
        case "Color": surface.Color = VslTextReader.ParseInt(reader.ReadValues(1)[0]); break;
        default: reader.SkipUnknownValueLine(); break;
      }
    }

    return surface;
  }
}
