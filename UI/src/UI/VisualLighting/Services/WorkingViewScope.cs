namespace UI.VisualLighting.Services;

/// <summary>The working view (by id) the visibility page reads and writes; null when none is set.</summary>
public sealed class WorkingViewScope
{
    public long? ViewId { get; set; }
}
