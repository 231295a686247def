/*
 * Holds the property-grid settings for placing a fixed count of luminaires along an arc.
 * DisplayName and Category group the settings, the base constructor gets the command title, and
 * three inherited grid options are hidden.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

public class ArrangementArcQtyProps : PlaceLuminaireProps
{
    [DisplayName("Name")]
    [Category("Arrangement")]
    public string Label { get; set; } = "Arc Arrangement";

    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Strategy { get; set; } = ArrangementMode.OverallQuantity;

    [DisplayName("Count")]
    [Category("By Quantity")]
    public int Count { get; set; } = 4;

    [DisplayName("Orient to Arc")]
    [Category("Arrangement")]
    public bool OrientToPath { get; set; } = true;

    [DisplayName("Center Along Arc")]
    [Category("Arrangement")]
    public bool CenterAlongPath { get; set; } = true;

    public ArrangementArcQtyProps() : base("Create Arc Arrangement") { }

    /// <summary>
    /// Browsable(false) keeps these inherited options out of the property grid, and as
    /// auto-properties they start false.
    /// </summary>
    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }
}
