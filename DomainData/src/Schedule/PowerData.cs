/*
 * Power summary row for one area, with preformatted watts and density strings, a fixture count,
 * optional bounds, and floor and room names.
 */
using DomainData.DrawingEntity;

namespace DomainData.Schedule;
public class PowerData
{
    public Guid Id { get; init; }
    public string? Area { get; set; }
    public string Watts { get; init; }
    public int Quantity { get; init; }
    public string PowerDensity { get; init; }
    public BoundingBox? Bounds { get; set; }
    public string Floor { get; set; } = string.Empty;
    public string Room { get; set; } = string.Empty;

}
