/*
 * Holds the property-grid settings for placing a fixed count of luminaires around a circle. It has
 * no arrangement-type choice, and three inherited grid options are hidden.
 */
using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

public class ArrangementCircleQtyProps : PlaceLuminaireProps
{
    [DisplayName("Name")]
    [Category("Arrangement")]
    public string Label { get; set; } = "Circle Arrangement";

    [DisplayName("Count")]
    [Category("By Quantity")]
    public int Count { get; set; } = 8;

    [DisplayName("Orient to Circle")]
    [Category("Arrangement")]
    public bool OrientToPath { get; set; } = true;

    public ArrangementCircleQtyProps() : base("Create Circle Arrangement") { }

    /// <summary>
    /// Browsable(false) hides these inherited options from the property grid.
    /// </summary>
    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }
}
