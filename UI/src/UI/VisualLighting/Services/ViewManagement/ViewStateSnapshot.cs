namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// A working view's bounds state at one moment: whether its section box is active, the box's
/// bottom and top (feet) and the scope box assigned to the view (-1: none).
/// </summary>
public sealed record ViewStateSnapshot(bool IsSectionBoxActive, double MinZ, double MaxZ, long ScopeBoxId);
