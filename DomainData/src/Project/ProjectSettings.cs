/*
 * Project-wide unit choices and display switches for grids, luminaires and regions, stored as an
 * entity.
 */
using DomainData.Entity;

namespace DomainData.Project;

public class ProjectSettings : BaseEntity
{
    /// <summary>
    /// These are plain properties, so setting them does not by itself change the converters in
    /// Units.
    /// </summary>
    public Units.LengthUnit LengthUnit { get; set; }
    public Units.IlluminanceUnit IlluminanceUnit { get; set; }
    public bool GridShowPoints { get; set; } = true;
    public bool GridShowValues { get; set; } = true;
    public bool GridShowHeatmap { get; set; } = false;
    public bool GridShowSummary { get; set; } = false;
    private int _defaultGridDecimals = 1;
    /// <summary>
    /// Values outside 0 to 4 are ignored without error, and the previous count is kept.
    /// </summary>
    public int GridDecimalPlaces { get => _defaultGridDecimals;
        set { if (value >= 0 && value < 5)
                _defaultGridDecimals = value;
        }
    }
    private float _defaultLLF = 1;
    public float DefaultLLF
    {
        get => _defaultLLF;
        // Accepts only values in (0, 1] and rounds them to two places. For example, 0.857 is
        // stored as 0.86, while 0 or 1.2 leave the old value.
        set
        {
            if (value > 0 && value <= 1)
                _defaultLLF = MathF.Round(value, 2);
        }
    }

    public bool ShowRevitLuminaires { get; set; } = true;
    public bool GridsVisible { get; set; } = true;
    public bool LuminaireShowWebs { get; set; } = false;
    public bool ShowLuminaires { get; set; } = true;
    public bool ShowRegions { get; set; } = true;
    public bool LuminaireLabels { get; set; } = false;
    public bool RegionLabels { get; set; } = false;
    public int Visual3dLoggingId { get; set; } = 0;
}
