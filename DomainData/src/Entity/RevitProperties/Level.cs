namespace DomainData.Entity.RevitProperties;

/// <summary>
/// A storey level of the host model at an elevation.
/// </summary>
public class Level : BaseEntity
{
    public Level() { }

    public Level(string name, double elevation)
    {
        Name = name;
        Elevation = elevation;
    }

    public long RevitId { get; set; }

    public string Name { get; set; } = string.Empty;

    public double Elevation { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// The highest level at or below the height; below every level, the lowest level. Null when
    /// there are no levels.
    /// </summary>
    public static Level FindClosestLevel(IEnumerable<Level> levels, double z)
    {
        var ordered = levels?.Where(l => l != null).OrderBy(l => l.Elevation).ToList() ?? [];
        if (ordered.Count == 0) return null;
        return ordered.LastOrDefault(l => l.Elevation <= z) ?? ordered[0];
    }
}
