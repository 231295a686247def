using System.Linq;
using System.Threading.Tasks;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel
    {
        /// <summary>
        /// Reloads the page for the given source view, keeping the levels/rooms filter
        /// unless the reload leaves no level checked.
        /// </summary>
        private async Task OpenSourceViewAsync(long viewId)
        {
            // The filter is saved before the reload, because LoadAsync rebuilds the level list and
            // can reset check states.
            SavePageFilterState(ProjectSection.LevelsRooms);
            _pendingViewId = viewId;
            _sourceViewId = RevitIdHelper.FromLong(viewId);
            // Any pending bounds apply belongs to the previous view, so it is abandoned before the
            // new load starts.
            _boundsCoordinator.SupersedeAndAbandonPendingApply();

            await LoadAsync();

            // The saved filter is restored only when no level is checked or partly checked;
            // otherwise the freshly loaded state is kept.
            if (!_allLevels.Any(l => l.CheckState != false))
                RestorePageFilterState(ProjectSection.LevelsRooms);
        }
    }
}
