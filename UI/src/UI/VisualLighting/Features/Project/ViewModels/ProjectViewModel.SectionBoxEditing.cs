/*
 * Adds three section-box operations to the project view model: saving edits to the working view,
 * loading room candidate elevations, and starting guided editing. Saving and candidate loading
 * both run their Revit work inside RunRevitAsync and apply the results only after that call
 * completes. Saving suppresses sync-back for its whole duration and reports through IsLoading,
 * StatusText and IsStatusError. Candidate loading fills each room node and also records the
 * results in a session cache keyed by the room's id value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using Microsoft.Extensions.Logging.Abstractions;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using UI.VisualLighting.Features.Settings.ViewModels;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel
    {
        /// <summary>Saves the current section-box edits back to the working project view.</summary>
        public async Task<bool> SaveSectionBoxEditsAsync()
        {
            var workingViewId = _viewService.SessionWorkingViewId;
            // A negative working view id returns false before any state is changed or any Revit
            // call is made.
            if (workingViewId < 0)
                return false;

            // While saving, don't write back to Revit.
            using var _ = _syncService.SuppressSyncBack();

            IsLoading = true;
            StatusText = null;
            IsStatusError = false;

            try
            {
                // Margin and bounds are read into locals first, so the Revit callback works from
                // the values as they were when the save started.
                var margin = SectionBoxMargin;
                var boundsResult = _currentBoundsResult;
                var viewId = RevitIdHelper.FromLong(workingViewId);
                bool success = false;
                BoundsResult? savedBounds = null;

                await RunRevitAsync(uiApp =>
                {
                    // With a zero or negative margin the view is saved and cleared, and the bounds
                    // are kept without expansion.
                    if (margin <= 0)
                    {
                        success = _viewService.SaveAndClear(uiApp, viewId);
                        if (success)
                            savedBounds = boundsResult;
                    }
                    else
                    {
                        success = _viewService.UpdateSectionBox(uiApp, viewId,
                            (double)ViewportElevationMetres.Beneath / 1000.0,
                            boundsResult, margin);
                        // The recorded bounds are widened by the margin on both sides; for
                        // example, floor 3.0, ceiling 6.0 and margin 0.5 give 2.5 and 6.5.
                        if (success)
                            savedBounds = new BoundsResult
                            {
                                FloorElevation = boundsResult.FloorElevation - (double)margin,
                                CeilingElevation = boundsResult.CeilingElevation + (double)margin
                            };
                    }
                });

                if (success)
                {
                    // Clearing the modified flag marks the current edits as saved.
                    IsSectionBoxModified = false;
                    StatusText = "View saved.";
                    IsStatusError = false;
                    return true;
                }
                else
                {
                    StatusText = "Failed to save view. Check the Revit document is active.";
                    IsStatusError = true;
                    return false;
                }
            }
            finally
            {
                // IsLoading is reset even if the Revit call throws, and the sync-back suppression
                // ends when the method's using scope exits.
                IsLoading = false;
            }
        }

        public async Task LoadRoomCandidatesAsync(IReadOnlyList<ComposerRoomNode> roomsNeedingCandidates)
        {
            // An empty list returns before any Revit call.
            if (roomsNeedingCandidates.Count == 0) return;

            // Results are buffered inside the Revit callback and assigned to the room nodes only
            // after it finishes.
            var fetched = new List<(ComposerRoomNode, IReadOnlyList<double>, IReadOnlyList<double>)>(roomsNeedingCandidates.Count);
            await RunRevitAsync(uiApp =>
            {
                foreach (var section in roomsNeedingCandidates)
                {
                    var (floors, ceilings) = _revitApi.GetRoomCandidateElevations(section.RoomId);
                    fetched.Add((section, floors, ceilings));
                }
            });

            // Back on the UI thread: assign to each section and record in the session
            // cache by ElementId.
            foreach (var (section, floors, ceilings) in fetched)
            {
                section.FloorCandidateElevs = floors;
                section.CeilingCandidateElevs = ceilings;
                section.CandidatesLoaded = true;
                // A room with a null id still gets its candidates but is left out of the cache.
                var rid = section.RoomId?.GetRevitIdValue();
                if (rid != null) _cachedRoomCandidates[rid.Value] = (floors, ceilings);
            }
        }

        /// <summary>Prepares the guided section box so it can be edited.</summary>
        public async Task BeginSectionBoxEditingAsync()
        {
            // This only delegates to the guided-preparation routine.
            await PrepareGuidedSectionBoxForEditingAsync();
        }
    }
}
