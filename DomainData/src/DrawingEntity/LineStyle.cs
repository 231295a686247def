namespace DomainData.DrawingEntity;

/// <summary>
/// How a line is drawn: its dash pattern and its thickness (1 is the normal weight).
/// </summary>
public class LineStyle
{
    public enum DashPattern
    {
        Solid,
        Dashed,
        DashDot,
        DashDotDash,
        Dot,
        ShortDash,
        Long,
        CustomFourTwo,
        CustomThreeTwo,
        /// <summary>The same pattern as Solid.</summary>
        Continuous = Solid,
        /// <summary>The same pattern as Dashed.</summary>
        dash = Dashed
    }

    public enum PenWeight
    {
        Thick = 2
    }

    public LineStyle() { }

    public LineStyle(DashPattern pattern)
    {
        Pattern = pattern;
    }

    public LineStyle(double thickness, DashPattern pattern = DashPattern.Solid)
    {
        Thickness = thickness;
        Pattern = pattern;
    }

    public LineStyle(PenWeight weight, DashPattern pattern) : this((double)weight, pattern) { }

    public DashPattern Pattern { get; set; } = DashPattern.Solid;

    public double Thickness { get; set; } = 1;
}
