/*
 * Builds the analysis result list and the rooms each result can navigate to.
 * QueryNavigableAnalysisRoomsAsync reads the stored designer document, the Revit rooms, a saved
 * time and lifecycle entries in one Revit callback. It then refreshes the coordinator's lifecycle
 * and keeps only the rooms that MatchRoomsToCalcPoints pairs with calculation points.
 * RebuildAnalysisResultItemsAsync filters the import view model's grid summaries by search text
 * and scene selection, sorts them, and links each one to rooms by name. Build tokens from the
 * coordinator are checked after each await, so a build that has been superseded returns without
 * publishing its items.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Import.Application;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel
    {
        public async Task<IReadOnlyList<(long, string)>> QueryNavigableAnalysisRoomsAsync()
        {
            WarpDesignerDocument designerDoc = null;
            IReadOnlyList<ViewComposerRoomItem> revitRooms = null;
            DateTime? savedAt = null;
            // This starts as an empty array, not null, so the Count check below still works when
            // the callback returns early with no document.
            IReadOnlyList<DocumentStorage.AnalysisResultLifecycleEntry> lifecycleEntries = Array.Empty<DocumentStorage.AnalysisResultLifecycleEntry>();

            // Begin and End are paired through finally, so the loading state ends even if the
            // Revit callback throws.
            BeginCalculationResultsRevitLoad();
            try
            {
                await _revit.RunAsync(app =>
                {
                    // When there is no active UI document, the service's current document is used
                    // instead.
                    Autodesk.Revit.DB.Document revitDoc = app.ActiveUIDocument?.Document ?? _revitService?.CurrentDocument;
                    if (revitDoc == null)
                        return;

                    designerDoc = LoadStoredDesignerDocument(revitDoc);
                    revitRooms = QueryRevitRooms();
                    savedAt = RoomSceneSelectionStore.LoadSavedAtUtc(revitDoc);
                    lifecycleEntries = DocumentStorage.LoadAnalysisResultLifecycle(revitDoc);
                });
            }
            finally
            {
                EndCalculationResultsRevitLoad();
            }

            if (designerDoc != null)
            {
                // When the document holds no lifecycle entries, they are built from the designer
                // document. The saved time is used when present, otherwise the current UTC time.
                if (lifecycleEntries.Count == 0)
                {
                    lifecycleEntries = DocumentStorage.BuildAnalysisResultLifecycleForImport(
                        Array.Empty<DocumentStorage.AnalysisResultLifecycleEntry>(),
                        designerDoc,
                        null,
                        savedAt ?? DateTime.UtcNow,
                        savedAt);
                }
                _analysisResultsCoordinator.SetAnalysisResultLifecycle(lifecycleEntries);
            }
            else
                _analysisResultsCoordinator.ClearAnalysisResultLifecycle();

            // The lifecycle has already been set or cleared above, so it is refreshed even when
            // this returns an empty list.
            if (designerDoc == null || revitRooms == null || revitRooms.Count == 0)
                return Array.Empty<(long RoomId, string Name)>();

            var revitRoomBBoxes = revitRooms.Select(r =>
            {
                // A room without an id gets -1, so it can still be passed to the matcher.
                long idVal = r.Id != null ? RevitIdHelper.GetRevitIdValue(r.Id) : -1;
                return new RoomBBox(idVal, r.Name, r.FloorElevFt, r.CeilingElevFt,
                                    r.BboxMinX, r.BboxMinY, r.BboxMaxX, r.BboxMaxY);
            });

            HashSet<long> matched = AnalysisResultsCoordinator.MatchRoomsToCalcPoints(designerDoc, revitRoomBBoxes);
            // Rooms with a null Id are dropped here, even if -1 appeared in the matched set.
            return revitRooms
                .Where(r => r.Id != null && matched.Contains(RevitIdHelper.GetRevitIdValue(r.Id)))
                .Select(r => (RoomId: RevitIdHelper.GetRevitIdValue(r.Id), Name: r.Name))
                .ToList();
        }
        private async Task RefreshAnalysisResultItemsAsync()
        {
            // After waiting 300 ms, this rebuilds only if the results view is still shown and the
            // coordinator still reports this token as current. That lets rapid repeat calls
            // collapse into fewer rebuilds.
            var buildToken = _analysisResultsCoordinator.BeginResultBuild();
            await Task.Delay(300);
            if (ShowCalculationResultsView && _analysisResultsCoordinator.IsCurrentResultBuild(buildToken))
                await RebuildAnalysisResultItemsAsync();
        }

        private async Task RebuildAnalysisResultItemsAsync()
        {
            // The dirty flag is cleared before any early return, including the one for empty
            // summaries.
            _analysisSelection.IsDirty = false;
            var buildToken = _analysisResultsCoordinator.BeginResultBuild();
            IReadOnlyList<CalcGridSummary> summaries = _importVm.Value.CalcGridSummaries;
            if (summaries.Count == 0)
            {
                AnalysisResultItems = Array.Empty<AnalysisResultItem>();
                return;
            }

            IReadOnlyList<(long RoomId, string Name)> navigableRooms = await QueryNavigableAnalysisRoomsAsync();
            if (!_analysisResultsCoordinator.IsCurrentResultBuild(buildToken))
                return;

            // Names are grouped case-insensitively, so "Office" and "OFFICE" share one key. Each
            // key holds a list because several rooms can share a name.
            Dictionary<string, List<(long RoomId, string Name)>> roomsByName = navigableRooms
                .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            string search = SearchText;
            // Scene names are lowercased to match HasFixtureSceneFilter, which is asked for the
            // lowercase form too.
            IReadOnlyList<string> selectedScenes = GetSelectedFixtureSceneNames(lowercase: true).ToList();
            bool hasSceneFilter = HasFixtureSceneFilter(lowercase: true);
            IReadOnlyList<CalcGridSummary> filteredSummaries = string.IsNullOrWhiteSpace(search)
                ? summaries
                : summaries.Where(s => MatchesSearch(s, search)).ToList();
            // Indexes are assigned after both filters and before sorting. Five visible summaries
            // get indexes 0 to 4 in filtered order, whatever order the sort then produces.
            IReadOnlyList<AnalysisResultItem> resultItems = AnalysisResultsCoordinator.SortResultItems(filteredSummaries
                .Where(s => MatchesSceneFilter(s.Scene, selectedScenes, hasSceneFilter))
                .ToList()
                .Select((s, index) => new AnalysisResultItem(index, s, roomsByName)));
            // The token is checked again just before publishing, so a superseded build never
            // replaces newer items.
            if (!_analysisResultsCoordinator.IsCurrentResultBuild(buildToken))
                return;

            AnalysisResultItems = resultItems;
            // The selection is reapplied against the newly published items.
            ApplyAnalysisResultSelection();
        }
    }
}
