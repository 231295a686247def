namespace LumenMethodNet;

/// <summary>
/// Represents a complete lighting design project, including room, criteria, luminaires, and results.
/// </summary>
public class Design
{
    /// <summary>
    /// Gets or sets the lighting criteria for the design (target FC, UFC, luminaire type, layout settings).
    /// </summary>
    public Criteria Criteria { get; set; } = new();

    /// <summary>
    /// Gets or sets the room geometry and surface properties.
    /// </summary>
    public Room Room { get; set; } = new();

    /// <summary>
    /// Gets or sets the list of identical luminaires to place in the room.
    /// </summary>
    public List<Luminaire> Luminaires { get; set; } = [];

    /// <summary>
    /// Gets or sets the calculation results (null until calculation is performed).
    /// </summary>
    public Results? Results { get; set; }
}
