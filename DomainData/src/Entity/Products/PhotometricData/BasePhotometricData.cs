using System.ComponentModel;
using DomainData.DrawingEntity;

namespace DomainData.Entity.Products.PhotometricData;

/// <summary>
/// The light output of a product: the luminous opening (its block, shape and size) placed by a
/// transform, and the input power.
/// </summary>
public class BasePhotometricData : BaseProductProperties
{
    public BasePhotometricData() { }

    public BasePhotometricData(Guid parentProductId) : base(parentProductId) { }

    [Browsable(false)]
    public int LegacyLuminaireId { get; set; }

    [Browsable(false)]
    public BlockDefinition LuminousBlock { get; set; }

    [Browsable(false)]
    public Transform Transform { get; set; } = new Transform();

    public double Wattage { get; set; }

    [DisplayName("Equivalent Shape")]
    public ProductShape EquivalentLuminaireShape { get; set; } = ProductShape.RectangularBox;

    [DisplayName("Luminous Width")]
    public double PhotometricWidth { get; set; }

    [DisplayName("Luminous Length")]
    public double PhotometricLength { get; set; }

    [DisplayName("Luminous Height")]
    public double PhotometricHeight { get; set; }

    [DisplayName("Luminous Shape")]
    public ProductShape PhotometricShape { get; set; } = ProductShape.RectangularBox;

    /// <summary>
    /// Whether this photometry can be used in a calculation.
    /// </summary>
    [Browsable(false)]
    public virtual bool CanCalculate => false;

    /// <summary>
    /// The luminous opening as (length, width, height), the order symbols are built in.
    /// </summary>
    [Browsable(false)]
    public XYZ PhotometricDimension => new XYZ(PhotometricLength, PhotometricWidth, PhotometricHeight);

    /// <summary>
    /// Takes the luminous opening as X width, Y length and Z height. Negative sizes (how LM-63
    /// marks round openings) are stored as their size.
    /// </summary>
    public void SetPhotometricDimensions(System.Numerics.Vector3 dimensions)
    {
        PhotometricWidth = Math.Abs(dimensions.X);
        PhotometricLength = Math.Abs(dimensions.Y);
        PhotometricHeight = Math.Abs(dimensions.Z);
    }
}
