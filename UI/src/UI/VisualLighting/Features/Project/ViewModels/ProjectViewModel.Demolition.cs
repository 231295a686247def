using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        /// <summary>Fetches room candidates for the given request version and rebuilds the elevation options while it is still current.</summary>
        private async Task RefreshRoomCandidatesAsync(IReadOnlyList<ElementId> rooms, int version)
        {
            // Skips the fetch when a newer request version has already been issued, so stale rooms
            // never reach the elevation options.
            if (!_boundsCoordinator.IsCurrent(version))
                return;

            // The version check is passed as a callback so the fetch can stop if a newer request
            // supersedes it while it is in flight.
            if (!await FetchCandidatesForRoomsAsync(rooms, () => _boundsCoordinator.IsCurrent(version)))
                return;

            RebuildElevOptions();
        }

        /// <summary>Runs a pending deferred load, if any.</summary>
        private async Task LoadIfDeferredAsync()
        {
            if (!_loadCoordinator.DeferredLoadPending)
                return;

            // The flag is cleared before awaiting the load, so a second activation arriving during
            // the await sees no pending load and does not start another one.
            _loadCoordinator.DeferredLoadPending = false;
            await LoadAsync();
        }

        /// <summary>
        /// Completes a deferred project session load, or otherwise loads the saved designer document
        /// when no scenes are present yet, or refreshes the analysis data.
        /// </summary>
        private async Task RefreshOnActivateAsync()
        {
            if (_loadCoordinator.DeferredLoadPending)
            {
                await LoadDeferredProjectSessionAsync();
                return;
            }

            // A load already running will supply fresh data, so activation does nothing more.
            if (_loadCoordinator.InProgress)
                return;

            // An empty scene list with a saved designer document means nothing has been loaded
            // yet, so a full load runs instead of an analysis refresh.
            if (_sceneItems.Count == 0 && _importVm.Value.HasSavedDesignerDocument)
                await LoadAsync();
            else
                await RefreshAnalysisDataAsync();
        }

        /// <summary>Marks the fixture family as demolished and refilters the fixture list on success.</summary>
        private async Task DemolishFixtureFamilyAsync(LightingFixtureItem item)
        {
            if (await SetFixtureFamilyDemolishedAsync(item))
                FilterLightingFixtures();
        }

        /// <summary>Restores the fixture family, makes it visible again and refilters the fixture list.</summary>
        private async Task UndemolishFixtureFamilyAsync(LightingFixtureItem item)
        {
            if (!await SetFixtureFamilyUndemolishedAsync(item))
                return;

            // The suppress flag stops OnFixtureItemPropertyChanged from pushing this IsVisible
            // change itself; the explicit call below does it once, awaited, so no second toggle
            // runs.
            using (SuppressScope.Begin(() => _suppressFixtureVisibilityToggle, v => _suppressFixtureVisibilityToggle = v))
            {
                item.IsVisible = true;
            }

            await ToggleFixtureVisibilityAsync(item, true);
            FilterLightingFixtures();
        }

        /// <summary>Marks the fixture as demolished or undemolished; failures are logged.</summary>
        private async Task ToggleFixtureDemolishedAsync(LightingFixtureItem item, bool shouldDemolish)
        {
            try
            {
                if (shouldDemolish)
                    await MarkFixtureDemolished(item);
                else
                    await MarkFixtureUndemolished(item);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Fixtures] Demolish toggle failed for '{Family}'", item.FamilyName);
            }
        }

        /// <summary>Pushes a fixture's visibility change to the model unless suppressed.</summary>
        private async void OnFixtureItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suppressFixtureVisibilityToggle)
                return;

            // Demolish state changes raise property events too; they are ignored so that only
            // IsVisible reaches the model.
            if (e.PropertyName == "DemolishedInstanceCount" || e.PropertyName == "IsDemolished")
                return;

            if (e.PropertyName != "IsVisible")
                return;

            if (!(sender is LightingFixtureItem item))
                return;

            // This handler is async void, so an exception left uncaught here would escape to the
            // dispatcher; it is logged instead.
            try
            {
                await ToggleFixtureVisibilityAsync(item, item.IsVisible);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Fixtures] Visibility toggle failed for '{Family}'", item.FamilyName);
            }
        }
    }
}
