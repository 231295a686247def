/*
 * Keeps the lighting fixture schedule and room-candidate context in step with edits to the open
 * Revit document. Registration builds one DocumentChanged handler that checks each change for
 * room-candidate geometry or lighting fixtures. Room-candidate changes start a refresh of room
 * candidates. Fixture changes, only while fixture mode is on, are captured as a live snapshot on
 * the event's thread and applied on the UI dispatcher before a full reload starts. The stored
 * handler field doubles as the registered flag, so registering again does nothing until
 * unregistration clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Features.Settings;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// Main ViewModel for the Project section
    /// Assembles and orchestrates specialized services for export/review functionality
    /// </summary>
    public sealed partial class ProjectViewModel : ObservableObject, System.ComponentModel.INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, UI.VisualLighting.Shell.INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        /// <summary>
        /// Detaches the stored handler if one exists, and increments
        /// _lightingFixtureInstanceSyncGeneration even when no handler was registered.
        /// </summary>
        private void UnregisterLightingFixtureDocumentTracking()
        {
            if (_lightingFixtureDocChangedHandler != null)
            {
                _revitEvents.DocumentChanged -= _lightingFixtureDocChangedHandler;
                // Clearing the field lets a later RegisterLightingFixtureDocumentTracking call
                // attach a fresh handler.
                _lightingFixtureDocChangedHandler = null;
            }
            _lightingFixtureInstanceSyncGeneration++;
        }

        private void RegisterLightingFixtureDocumentTracking()
        {
            // Without this guard a second handler would be attached and every change would trigger
            // duplicate refreshes.
            if (_lightingFixtureDocChangedHandler != null)
                return; // already registered

            // Both id sets are copied at registration, so later changes to the fields reach the
            // handler only after unregistering and registering again; a null field yields an empty
            // set that never matches.
            System.Collections.Generic.HashSet<long> trackedSlabIds =
                new System.Collections.Generic.HashSet<long>(
                    _lightingFixtureRoomCandidateSlabElementIds ?? new System.Collections.Generic.HashSet<long>());

            System.Collections.Generic.HashSet<long> trackedRoomIds =
                new System.Collections.Generic.HashSet<long>(
                    _lightingFixtureTrackedRoomElementIds ?? new System.Collections.Generic.HashSet<long>());

            _lightingFixtureDocChangedHandler = (s, e) =>
            {
                var doc = e?.GetDocument();
                if (doc == null) return;

                // A null modified-id collection ends handling even when additions or deletions are
                // present.
                var ids = e.GetModifiedElementIds();
                if (ids == null) return;
                var added = e.GetAddedElementIds();
                var deleted = e.GetDeletedElementIds();
                bool anyDeleted = deleted != null && deleted.Count > 0;
                // Modified and added IDs that still resolve in the document are examined. Any
                // deletion is treated as a possible fixture change.
                var existing = ids.Concat(added ?? new List<ElementId>()).Where(id => doc.GetElement(id) != null).ToList();
                // Nothing is left to examine when every modified or added id no longer resolves
                // and nothing was deleted.
                if (existing.Count == 0 && !anyDeleted) return;

                // Deleted ids are included because they no longer resolve to elements, so matching
                // their id values is the only way to spot a removed tracked slab or room.
                bool touchesTrackedGeometry =
                    existing.Concat(deleted ?? new List<ElementId>()).Any(id =>
                        trackedSlabIds.Contains(RevitIdHelper.GetRevitIdValue(id)) ||
                        trackedRoomIds.Contains(RevitIdHelper.GetRevitIdValue(id)));

                // Besides tracked ids, any modified or added level, floor, ceiling or room makes
                // room candidates stale.
                bool touchesRoomCandidateDependency =
                    touchesTrackedGeometry ||
                    existing.Any(id => IsRoomCandidateDependencyElement(doc.GetElement(id)));

                // Any deletion counts, since a deleted element can no longer be checked for its
                // category.
                bool touchesLightingFixtureDocElement =
                    anyDeleted || existing.Any(id => IsLightingFixtureDocumentElement(doc.GetElement(id)));

                if (!touchesRoomCandidateDependency && !touchesLightingFixtureDocElement)
                    return;

                if (touchesRoomCandidateDependency)
                    _ = EnsureLightingFixtureRoomContextForViewBoundsAsync(RefreshRoomCandidates: true);

                if (!IsLightingFixtureMode)
                    return;

                // Counts are captured here for the log; modifiedCount includes modified ids that
                // no longer resolve.
                int addedCount = added?.Count ?? 0;
                int modifiedCount = ids.Count;
                int deletedCount = deleted?.Count ?? 0;
                // The snapshot is read now, with the event's document, so the dispatched work only
                // applies captured data.
                var liveSnapshot = CaptureLiveLightingFixtureSnapshot(doc);

                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // Fixture mode is checked again because it may have been switched off before
                    // the dispatcher ran this work.
                    if (!IsLightingFixtureMode)
                        return;

                    _logger.LogInformation("[Fixtures] Revit lighting fixture change detected; refreshing schedule (added={AddedCount}, modified={ModifiedCount}, deleted={DeletedCount})", addedCount, modifiedCount, deletedCount);

                    ApplyLiveLightingFixtureSnapshot(liveSnapshot);

                    _logger.LogDebug("[Fixtures] Live schedule snapshot applied immediately: types={TypeCount}, instances={InstanceCount}",
                        liveSnapshot.Types.Count,
                        liveSnapshot.Types.Sum((LightingFixtureLiveTypeSnapshot type) => type.InstanceCount));

                    // The applied snapshot gives an immediate update; this full reload is started
                    // afterwards without awaiting.
                    LoadLightingFixturesAsync(true).FireAndForget(_logger, "LoadLightingFixturesAsync");
                }));
            };

            _revitEvents.DocumentChanged += _lightingFixtureDocChangedHandler;
        }

        /// <summary>
        /// Returns true only for a FamilyInstance whose category has a scene index under the
        /// AnalyticalReport scope and is not excluded below; a null element has no category and
        /// yields false.
        /// </summary>
        private static bool IsLightingFixtureDocumentElement(Autodesk.Revit.DB.Element element)
        {
            // Levels, 3D views, filters, elevation markers and grids are rejected before any
            // category lookup.
            if (element is Autodesk.Revit.DB.Level ||
                element is Autodesk.Revit.DB.View3D ||
                element is Autodesk.Revit.DB.FilterElement ||
                element is Autodesk.Revit.DB.ElevationMarker ||
                element is Autodesk.Revit.DB.Grid)
            {
                return false;
            }

            var category = element?.Category;

            if (category != null)
            {
                // These categories are rejected even if a scene index exists for them,
                // OST_LightingDevices included.
                if (category.Id == new ElementId(BuiltInCategory.OST_LightingDevices) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Lines) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Levels) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Views) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Grids) ||
                    category.Id == new ElementId(BuiltInCategory.OST_ElevationMarks))
                    return false;
            }

            return category != null &&
                TryGetLightingFixtureSceneIndex(
                    category.Id,
                    out _,
                    LightingFixtureGeometryScope.AnalyticalReport) &&
                element is Autodesk.Revit.DB.FamilyInstance;
        }

        /// <summary>
        /// True for a Level or any element in the Floors, Ceilings or Rooms category; a null
        /// element or one without a category yields false.
        /// </summary>
        private static bool IsRoomCandidateDependencyElement(Autodesk.Revit.DB.Element element)
        {
            if (element is Autodesk.Revit.DB.Level)
                return true;

            var category = element?.Category;
            if (category != null)
            {
                if (category.Id == new ElementId(BuiltInCategory.OST_Floors) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Ceilings) ||
                    category.Id == new ElementId(BuiltInCategory.OST_Rooms))
                {
                    return true;
                }
            }

            return false;
        }

    }
}
