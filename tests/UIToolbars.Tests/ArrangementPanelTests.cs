using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using UIToolbars.PropertyPanels.EntityWrappers;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>The property panel's Type of a path arrangement: committing the shown value keeps the layout.</summary>
public class ArrangementPanelTests
{
    [Fact]
    public void CommittingTheShownType_KeepsThePathLayout()
    {
        var bySpacing = new Arrangement(new PathBySpacing(), Guid.Empty);
        var spacingPanel = new ArrangementPathBySpacing(bySpacing);
        spacingPanel.Mode = spacingPanel.Mode;

        var byQuantity = new Arrangement(new PathByQuantity(), Guid.Empty);
        var quantityPanel = new ArrangementPathByQuantity(byQuantity);
        quantityPanel.Mode = quantityPanel.Mode;

        Assert.Equal(("Path By Spacing", "Path By Quantity"), (bySpacing.LayoutName, byQuantity.LayoutName));
        // The two layouts show different values, so picking the other one switches.
        Assert.NotEqual(spacingPanel.Mode, quantityPanel.Mode);
    }
}
