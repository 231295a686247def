using System.Drawing;

namespace DomainData.Calc;

/// <summary>
/// A lower or upper display limit of a calc grid's heat map, and the colour shown past it.
/// </summary>
public class CalcLimit
{
    public static readonly Color DefaultLowerColor = Color.Blue;
    public static readonly Color DefaultUpperColor = Color.Red;

    public CalcLimitMode Mode { get; set; } = CalcLimitMode.None;

    /// <summary>
    /// The limit value when Mode is Custom.
    /// </summary>
    public float CustomValue { get; set; }

    public Color Color { get; set; }
}
