/*
 * Mutable data holders that the Vsl parsers fill while they read labelled text blocks. Defaults
 * set here stay in place whenever the matching label is absent from the input.
 */
using DomainData.DrawingEntity;

namespace DomainLogic.Parsers.Vsl;

internal sealed class VslSolid
{
    public string? Name { get; set; }
    public List<VslSurface> Surfaces { get; } = new();
}

internal sealed class VslSurface
{
    public List<XYZ> Polygon { get; set; } = new();
    /// <summary>
    /// Keeps the +Z default when a surface has no Normal or Normal_Hex line.
    /// </summary>
    public XYZ Normal { get; set; } = new(0, 0, 1);
    public float ReflectanceFront { get; set; }
    public float Transmittance { get; set; }
    /// <summary>
    /// Kept as given when no Color line appears; otherwise SolidsParser overwrites it with the
    /// parsed integer.
    /// </summary>
    public int Color { get; set; } = 0x00FFFFFF;
}

internal sealed class VslCalcZone
{
    public string? Name { get; set; }
    public XYZ Center { get; set; }
    public List<XYZ> Vertices { get; set; } = new();
    public XYZ Normal { get; set; } = new(0, 0, 1);
    public int Columns { get; set; }
    public int Rows { get; set; }
    /// <summary>
    /// The spacing values and DecimalPlaces keep these defaults unless something assigns them.
    /// </summary>
    public double ColumnSpacing { get; set; } = 2;
    public double RowSpacing { get; set; } = 2;
    public int DecimalPlaces { get; set; } = 1;
    public List<XYZ> IlluminanceLocations { get; } = new();
    public List<List<XYZ>> MaskBoundaries { get; } = new();
}

internal sealed class VslSourceType
{
    public string? EntityId { get; set; }
    public string? Id { get; set; }
    public string? Label { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? Catalog { get; set; }
    public string? PhotoDataTitle { get; set; }
    /// <summary>
    /// Holds the first LLF value found among the source type's ST luminaires; it stays null when
    /// none parses.
    /// </summary>
    public float? LightLossFactor { get; set; }
}

internal sealed class VslSource
{
    public XYZ? Location { get; set; }
    public OrientationMatrix Lcs { get; set; } = new();
    /// <summary>
    /// This value is an index into a list of source types, not an identifier.
    /// </summary>
    public int SourceTypeIndex { get; set; }
    public List<VslLuminaire> Luminaires { get; } = new();
}

internal sealed class VslLuminaire
{
    public XYZ? Location { get; set; }
    public OrientationMatrix Lcs { get; set; } = new();
    /// <summary>
    /// Set from the parent source. If the source's Source Type line comes after this luminaire, the
    /// value is overwritten, unless HasExplicitSourceType is set.
    /// </summary>
    public int SourceTypeIndex { get; set; }
    /// <summary>
    /// Marks a luminaire that had its own Source Type line, so a later parent Source Type does not
    /// replace its index.
    /// </summary>
    public bool HasExplicitSourceType { get; set; }
}

internal sealed class VslStatusProperties
{
    public bool Locked { get; set; }
    /// <summary>
    /// Objects are visible by default.
    /// </summary>
    public bool Visible { get; set; } = true;
}

internal sealed class VslDrawProperties
{
    public bool DisplayFill { get; set; } = true;
}
