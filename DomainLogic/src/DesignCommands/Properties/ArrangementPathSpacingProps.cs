/*
 * Sheet for laying luminaires along a path: it keeps the luminaire sheet's placement fields, adds
 * a label, arrangement type, spacing and orientation to the path, and hides the ceiling-grid
 * switches.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet for placing fixtures along a path at a fixed spacing.
/// </summary>
public class ArrangementPathSpacingProps : PlaceLuminaireProps
{
    [DisplayName("Name")]
    [Category("Arrangement")]
    public string Label { get; set; } = "Path Arrangement";

    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Mode { get; set; } = ArrangementMode.SpecifyRowSpacing;

    [DisplayName("Spacing")]
    [Category("By Spacing")]
    [Description("Length")]
    public double PathSpacing { get; set; } = 6;

    [DisplayName("Orient to Path")]
    [Category("Arrangement")]
    public bool OrientToPath { get; set; } = true;

    public ArrangementPathSpacingProps() : base("Create Path Arrangement") { }

    /// <summary>
    /// These overrides get fresh backing fields without initializers, so here the grid switches
    /// read false, not the base default true.
    /// </summary>
    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }
}
