/*
 * Holds the property-grid settings for placing a fixed count of luminaires along a general path.
 * The base class gets the command title, and three inherited grid options are hidden.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

public class ArrangementPathQtyProps : PlaceLuminaireProps
{
    [DisplayName("Name")]
    [Category("Arrangement")]
    public string Label { get; set; } = "Path Arrangement";

    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Mode { get; set; } = ArrangementMode.OverallQuantity;

    [DisplayName("Count")]
    [Category("By Quantity")]
    public int Count { get; set; } = 4;

    [DisplayName("Orient to Path")]
    [Category("Arrangement")]
    public bool OrientToPath { get; set; } = true;

    [DisplayName("Center Along Path")]
    [Category("Arrangement")]
    public bool CenterAlongPath { get; set; } = true;

    public ArrangementPathQtyProps() : base("Create Path Arrangement") { }

    /// <summary>
    /// Browsable(false) keeps these inherited options out of the property grid, and as
    /// auto-properties they start false.
    /// </summary>
    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }
}
