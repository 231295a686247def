namespace LumenMethodNet;

/// <summary>
/// A rectangular room: Width along X, Length along Y, Height from floor to ceiling, the ceiling
/// grid module on each axis, and the surface reflectances.
/// </summary>
public class Room
{
    /// <summary>
    /// Standard ceiling grids, named by their long module in millimetres.
    /// </summary>
    public enum CeilingGrid
    {
        Ceiling_600,
        Ceiling_1200,
        Ceiling_2400,
        Custom
    }

    public double Width { get; set; }
    public double Length { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Ceiling grid module along X.
    /// </summary>
    public double GridSide1 { get; set; }

    /// <summary>
    /// Ceiling grid module along Y.
    /// </summary>
    public double GridSide2 { get; set; }

    public Reflectance Ceiling { get; set; } = new(0.8);
    public Reflectance Walls { get; set; } = new(0.5);
    public Reflectance Floor { get; set; } = new(0.2);

    /// <summary>
    /// Grid module along X in feet: 600 mm is a 2 ft tile, 1200 mm a 4 ft one, 2400 mm an 8 ft one.
    /// A custom grid sets no module, so the fine 0.1 step applies.
    /// </summary>
    public static double SetGridSideX(CeilingGrid grid) => grid switch
    {
        CeilingGrid.Ceiling_600 => 2.0,
        CeilingGrid.Ceiling_1200 => 4.0,
        CeilingGrid.Ceiling_2400 => 8.0,
        _ => 0.1
    };

    /// <summary>
    /// Grid module along Y in feet: the short side of the tile, 2 ft for the 600 and 1200 grids
    /// (2x2 and 2x4 tiles) and 4 ft for the 2400 grid.
    /// </summary>
    public static double SetGridSideY(CeilingGrid grid) => grid switch
    {
        CeilingGrid.Ceiling_600 => 2.0,
        CeilingGrid.Ceiling_1200 => 2.0,
        CeilingGrid.Ceiling_2400 => 4.0,
        _ => 0.1
    };
}
