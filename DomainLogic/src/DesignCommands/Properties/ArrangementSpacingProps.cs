/*
 * Holds the inputs of the spacing-based arrangement command, inherited placement settings
 * included; its own fields are plain auto-properties, so setting them raises no PropertyChanged.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet for a rectangular arrangement given by the spacing along U and V.
/// </summary>
public class ArrangementSpacingProps : PlaceLuminaireProps
{
    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Mode { get; set; } = ArrangementMode.SetBySpacing;

    /// <summary>
    /// Both spacings start at 6, in whatever length unit the arrangement command reads them in.
    /// </summary>
    [DisplayName("U Spacing")]
    [Category("By Spacing")]
    [Description("Length")]
    public double USpacing { get; set; } = 6;

    [DisplayName("V Spacing")]
    [Category("By Spacing")]
    [Description("Length")]
    public double VSpacing { get; set; } = 6;

    [DisplayName("Position")]
    [Category("Arrangement")]
    public PositionKind Position { get; set; } = PositionKind.Edge;

    /// <summary>
    /// The sheet name is fixed here, so unlike most sibling sheets this constructor takes no name.
    /// </summary>
    public ArrangementSpacingProps() : base("Create Arrangement") { }
}
