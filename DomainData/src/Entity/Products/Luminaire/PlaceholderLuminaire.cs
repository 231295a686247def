namespace DomainData.Entity.Products.Luminaire;

/// <summary>
/// A shape-drawn luminaire that holds the place of a product not yet chosen.
/// </summary>
public class PlaceholderLuminaire : VisualLuminaire
{
    public PlaceholderLuminaire() { }

    public PlaceholderLuminaire(Guid parentProductId) : base(parentProductId) { }
}
