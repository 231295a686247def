using System.ComponentModel;
using System.Drawing;
using DomainData.DrawingEntity;

namespace DomainData.Entity.Products.Luminaire;

/// <summary>
/// The body of a luminaire: the block it is drawn with, placed by a transform, and its colour.
/// </summary>
public class BaseLuminaire : BaseProductProperties
{
    public BaseLuminaire() { }

    public BaseLuminaire(Guid parentProductId) : base(parentProductId) { }

    [Browsable(false)]
    public BlockDefinition LuminaireBlock { get; set; }

    [Browsable(false)]
    public Transform Transform { get; set; } = new Transform();

    [DisplayName("Color")]
    public Color? LuminaireColor { get; set; }
}
