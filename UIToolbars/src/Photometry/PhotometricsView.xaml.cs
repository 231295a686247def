/*
 * Holds one zone's values as a read-only record set once by the constructor: group, start and end
 * angle, lumens and percent. BandLabel turns the zone code into a band word.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace UIToolbars.Photometry
{
    public sealed class LcsZoneData
    {
        public LcsZoneData(string zoneId, LcsZoneGroup group, double startAngle, double endAngle, double lumens, double percent)
        {
            ZoneId = zoneId;
            Group = group;
            StartAngle = startAngle;
            EndAngle = endAngle;
            Lumens = lumens;
            Percent = percent;
        }

        public string ZoneId { get; }

        public LcsZoneGroup Group { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        public double Lumens { get; }

        public double Percent { get; }

        /// <summary>
        /// Each listed code maps to one of four band words. Any other code, including an unlisted
        /// one, returns the ZoneId text itself.
        /// </summary>
        public string BandLabel => ZoneId switch
        {
            "BL" or "FL" or "UL" => "Low",
            "BM" or "FM" => "Medium",
            "BH" or "FH" or "UH" => "High",
            "BVH" or "FVH" => "Very High",
            _ => ZoneId
        };
    }
}
