namespace LumenMethodNet;

/// <summary>
/// Outcome of a lumen-method run: the fixture quantity the target needs, the luminaire type that
/// needs the fewest, and the grid that places them.
/// </summary>
public class Results
{
    public int Quantity { get; set; }

    public Luminaire ResultLumType { get; set; }

    public Layout layout { get; set; }
}
