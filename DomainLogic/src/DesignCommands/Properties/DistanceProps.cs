/*
 * Extends the move and copy sheet with display options and a history of the last five measured
 * distances, newest first, which AddToLast5Distances keeps and announces to the panel.
 */
using System.ComponentModel;
using System.Drawing;
using DomainData.DrawingEntity;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet of the distance command: the measuring options and the last five distances
/// measured, newest first.
/// </summary>
public class DistanceProps : DisplacementProps
{
    private const int MaxDistances = 5;

    [DisplayName("Color")]
    [Category("Display")]
    public Color Color { get; set; } = Color.Black;

    [DisplayName("Show Angle")]
    [Category("Display")]
    public bool ShowAngle { get; set; }

    [DisplayName("Keep Dimension")]
    [Category("Display")]
    public bool Persist { get; set; }

    [DisplayName("Last Distances")]
    [Category("Distances")]
    [ReadOnly(true)]
    public List<XYZ> Last5Distances { get; set; } = new List<XYZ>();

    public DistanceProps(string name) : base(name) { }

    public void AddToLast5Distances(XYZ distance)
    {
        Last5Distances.Insert(0, distance);
        if (Last5Distances.Count > MaxDistances)
        {
            // After the insert, everything past index 4 is dropped: with five entries held, a
            // sixth pushed to the front removes the oldest, so the count stays 5.
            Last5Distances.RemoveRange(MaxDistances, Last5Distances.Count - MaxDistances);
        }
        OnPropertyChanged(nameof(Last5Distances));
    }
}
