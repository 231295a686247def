/*
 * Sheet for a rectangular luminaire arrangement set by row and column counts, inheriting every
 * placement field of the luminaire sheet, including its visible ceiling-grid switches.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet for a rectangular arrangement given by rows and columns.
/// </summary>
public class ArrangementQtyProps : PlaceLuminaireProps
{
    [DisplayName("Type")]
    [Category("Arrangement")]
    public ArrangementMode Mode { get; set; } = ArrangementMode.SetByQuantity;

    /// <summary>
    /// With the defaults the arrangement is 3 rows by 3 columns; these plain auto-properties raise
    /// no PropertyChanged.
    /// </summary>
    [DisplayName("Rows")]
    [Category("By Quantity")]
    public int Rows { get; set; } = 3;

    [DisplayName("Columns")]
    [Category("By Quantity")]
    public int Columns { get; set; } = 3;

    [DisplayName("Position")]
    [Category("Arrangement")]
    public PositionKind Position { get; set; } = PositionKind.Edge;

    public ArrangementQtyProps() : base("Create Arrangement") { }
}
