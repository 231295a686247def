namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// A view model that keeps the project's bounds (section box, design area) in step with the
/// working view: <see cref="ViewStateSyncService"/> hands it what changed in the view.
/// </summary>
public interface IProjectBoundsStateSync
{
    void SyncBoundsStateFromCoordinator(ViewStateDiff? diff);
}
