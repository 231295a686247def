using DomainData.DrawingEntity;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UIToolbars.Photometry;

/// <summary>
/// Represents a single LCS zone's calculated data (lumens and percent) along with
/// the angular boundaries used in the calculation for reproducibility.
/// </summary>
public sealed class LcsZoneData
{
    /// <summary>
    /// Values are stored unchanged, so callers own the units and ranges of the angles and percent.
    /// </summary>
    public LcsZoneData(string zoneId, LcsZoneGroup group, double startAngle, double endAngle, double lumens, double percent)
    {
        ZoneId = zoneId;
        Group = group;
        StartAngle = startAngle;
        EndAngle = endAngle;
        Lumens = lumens;
        Percent = percent;
    }

    /// <summary>Raw zone ID like "FL", "CW", "BM", "UH", etc.</summary>
    public string ZoneId { get; }

    /// <summary>Which azimuth group this zone belongs to.</summary>
    public LcsZoneGroup Group { get; }

    public double StartAngle { get; }
    public double EndAngle { get; }
    public double Lumens { get; }
    public double Percent { get; }

    /// <summary>Band name derived from the zone ID: Low (L), Medium (M), High (H), or Very High (VH).</summary>
    public string BandLabel => ZoneId switch
    {
        "BL" or "FL" or "UL" => "Low",
        "BM" or "FM" => "Medium",
        "BH" or "FH" or "UH" => "High",
        "BVH" or "FVH" => "Very High",
        _ => ZoneId,
    };
}
