using System.ComponentModel;
using DomainData.DrawingEntity;

namespace DomainData.Entity.Products.Luminaire;

/// <summary>
/// A luminaire body taken from a host model family, with the block of its light source.
/// </summary>
public class RevitLuminaire : BaseLuminaire
{
    public RevitLuminaire() { }

    public RevitLuminaire(Guid parentProductId) : base(parentProductId) { }

    [Browsable(false)]
    public BlockDefinition RevitLightSourceBlock { get; set; }

    [Browsable(false)]
    public long RevitSymbolId { get; set; }
}
