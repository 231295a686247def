namespace DomainData.Entity;

/// <summary>
/// Represents a selection of subentities by their unique sub index values.
/// </summary>
public class SubEntitySelection
{
    /// <summary>
    /// Holds the selected sub-entity indices; the list starts empty rather than null.
    /// </summary>
    public Guid Id { get; set; }
    public List<uint> SubEntities { get; set; } = new List<uint>();
}
