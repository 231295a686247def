/*
 * Adds a rectangular placeholder product sized 4, 1 and 0.5 and checks that its symbol's bounding
 * box is 4 wide and 1 long.
 */
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;

namespace DomainLogic.Tests;

public class ProductDefinitionFactoryTests
{
    [Fact]
    public void A_placeholder_symbol_lies_along_its_length_like_other_luminaires()
    {
        var d = new Designer();

        var product = d.Drawing.AddPlaceholder("Linear", ProductShape.Rectangular, 4f, 1f, 0.5f);

        var box = product.GetProperty<PlaceholderLuminaire>().LuminaireBlock.BoundingBox();
        Assert.Equal(4, box.Width, 3);
        Assert.Equal(1, box.Length, 3);
    }
}
