/*
 * Refreshes the lighting fixture schedule after a reported change, but only while fixture mode is
 * active. It logs the change counts, applies the given snapshot first, then starts a full reload
 * that is not awaited.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Wpf.Ui.Abstractions.Controls;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel : ObservableObject, IProjectImportNavigation, IPageHeaderAware, UI.VisualLighting.Common.Filtering.IFilterViewModel, UI.VisualLighting.Services.Interfaces.IUiDocumentStateReset, INavigationAwarePage, UI.VisualLighting.Features.Project.Application.IProjectSectionContext, UI.VisualLighting.Features.Export.Interfaces.IExportProjectContext, IProjectBoundsStateSync
    {
        private void RefreshLightingFixtureSchedule(
            LightingFixtureLiveSnapshot liveSnapshot,
            int addedCount,
            int modifiedCount,
            int deletedCount)
        {
            // Outside fixture mode the snapshot and counts are dropped, and nothing is logged,
            // applied or reloaded.
            if (!IsLightingFixtureMode)
            {
                return;
            }

            _logger.LogInformation(
                "[Fixtures] Revit lighting fixture change detected; refreshing schedule (added={AddedCount}, modified={ModifiedCount}, deleted={DeletedCount})",
                addedCount,
                modifiedCount,
                deletedCount);
            ApplyLiveLightingFixtureSnapshot(liveSnapshot);
            // The instance total sums the per-type counts; for example, types with 3 and 4
            // instances log 7.
            _logger.LogDebug(
                "[Fixtures] Live schedule snapshot applied immediately: types={TypeCount}, instances={InstanceCount}",
                liveSnapshot.Types.Count,
                liveSnapshot.Types.Sum(type => type.InstanceCount));
            // The method returns before this reload finishes; the logger and method name are
            // handed to the helper that runs it.
            LoadLightingFixturesAsync(true).FireAndForget(_logger, nameof(LoadLightingFixturesAsync));
        }
    }
}
