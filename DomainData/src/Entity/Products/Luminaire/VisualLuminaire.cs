using System.ComponentModel;

namespace DomainData.Entity.Products.Luminaire;

/// <summary>
/// A luminaire body drawn from a simple shape and its dimensions.
/// </summary>
public class VisualLuminaire : BaseLuminaire
{
    public VisualLuminaire() { }

    public VisualLuminaire(Guid parentProductId) : base(parentProductId) { }

    public ProductShape Shape { get; set; } = ProductShape.RectangularBox;

    [DisplayName("Width")]
    public float LuminaireWidth { get; set; }

    [DisplayName("Length")]
    public float LuminaireLength { get; set; }

    [DisplayName("Height")]
    public float LuminaireHeight { get; set; }
}
