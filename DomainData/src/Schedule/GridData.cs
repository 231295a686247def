/*
 * Summary row for one calculation grid. Its statistics are preformatted strings set at creation,
 * while the target, the below-target flag, the bounds and the location labels stay settable.
 */
using DomainData.DrawingEntity;

namespace DomainData.Schedule;

public class GridData
{
    public Guid Id { get; init; }
    public float? TargetAverage { get; set; }
    public string Average { get; init; }
    public bool? AverageBelowTarget { get; set; }
    public string Maximum { get; init; }
    public string Minimum { get; init; }
    public string MaxMin { get; init; }
    public string AveMin { get; init; }
    public BoundingBox Bounds { get; set; }
    public string Floor { get; set; } = string.Empty;
    public string Room { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}
