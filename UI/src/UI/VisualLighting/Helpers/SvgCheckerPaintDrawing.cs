namespace UI.VisualLighting.Helpers;

/// <summary>
/// The check mark drawn beside a category tree row: checked when the category shows, and marked as
/// found when the last preset walk reached the row.
/// </summary>
public sealed class SvgCheckerPaintDrawing
{
    public long CategoryId { get; init; }

    public bool IsChecked { get; set; }

    /// <summary>True when the last preset walk found this row.</summary>
    public bool LastFoundId { get; set; }
}
