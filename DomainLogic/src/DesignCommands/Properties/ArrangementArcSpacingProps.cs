/*
 * Holds the property-grid settings for placing luminaires along an arc by spacing length rather
 * than by count. The base class gets the command title, and three inherited grid options are
 * hidden.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

public class ArrangementArcSpacingProps : PlaceLuminaireProps
{
    [DisplayName("Name")]
    [Category("Arrangement")]
    public string Label { get; set; } = "Arc Arrangement";

    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Strategy { get; set; }

    [DisplayName("Spacing")]
    [Category("By Spacing")]
    [Description("Length")]
    public double PathSpacing { get; set; } = 6;

    [DisplayName("Orient to Arc")]
    [Category("Arrangement")]
    public bool OrientToPath { get; set; } = true;

    public ArrangementArcSpacingProps() : base("Create Arc Arrangement") { }

    /// <summary>
    /// Browsable(false) hides these inherited options from the property grid.
    /// </summary>
    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }
}
