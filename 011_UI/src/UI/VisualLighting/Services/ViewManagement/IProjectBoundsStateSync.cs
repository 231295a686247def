namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// Marks a view model that keeps the project's bounds (section box, design area) in step with the
/// working view. No caller reaches a member through it.
/// </summary>
public interface IProjectBoundsStateSync
{
}
