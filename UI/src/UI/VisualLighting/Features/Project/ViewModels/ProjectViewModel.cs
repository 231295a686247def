/*
 * Partial ProjectViewModel logic that reacts to Revit lighting-fixture change notifications. A
 * notification is dropped unless the view model is in fixture schedule mode and the affected
 * document's path matches the active project's Id. Otherwise any live snapshot is shown at once,
 * then a full fixture reload starts and is not awaited.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Wpf.Ui.Abstractions.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IProjectImportNavigation, IPageHeaderAware, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IExportProjectContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Handles lighting fixture changes reported by Revit and refreshes the fixture schedule.
    /// </summary>
    public void HandleLightingFixtureRevitChangesDetected(int addedCount, int modifiedCount, int deletedCount,
        Autodesk.Revit.DB.Document? targetDocument = null,
        LightingFixtureLiveSnapshot? liveSnapshot = null)
    {
        // Guard: only act when we're in fixture schedule mode.
        if (!IsLightingFixtureMode)
        {
            // Outside fixture mode the counts and any snapshot are discarded, and no reload is
            // started.
            Trace.TraceWarning("[PROJECT] HandleLightingFixtureRevitChangesDetected: ignored because IsLightingFixtureMode is false");
            return;
        }

        // Verify the change belongs to the active project document (or the caller did not
        // provide a target, in which case we proceed to keep backwards compatibility).
        var revitDoc = _revitCoordinator.UiApplication?.ActiveUIDocument?.Document;
        // An explicit target document takes precedence over Revit's active document; if both are
        // null, the mismatch check is skipped and the change is handled.
        var expectedDoc = targetDocument ?? revitDoc;
        // With no active project there is nothing to compare, so the change is processed for
        // whatever document raised it.
        if (expectedDoc != null && _activeProject is not null)
        {
            var activeProjectId = _activeProject.Id;
            // The project Id is treated as the document's file path and compared ignoring case, so
            // two spellings of the same path that differ only in letter case count as a match.
            var docMatches = string.Equals(expectedDoc.PathName, activeProjectId, StringComparison.OrdinalIgnoreCase);
            if (!docMatches)
            {
                Trace.TraceWarning("[PROJECT] Fixture Revit change ignored — document mismatch: expected={0} active={1}",
                    expectedDoc.PathName, activeProjectId);
                return;
            }
        }

        // The three counts are only logged; they do not narrow what gets refreshed.
        _logger?.LogInformation(
            "[Fixtures] Revit lighting fixture change detected; refreshing schedule (added={AddedCount}, modified={ModifiedCount}, deleted={DeletedCount})",
            addedCount, modifiedCount, deletedCount);

        if (liveSnapshot is not null)
        {
            // Applying the snapshot before the reload starts lets the schedule update without
            // waiting for the reload.
            ApplyLiveLightingFixtureSnapshot(liveSnapshot);
            // The instance total sums across types, e.g. two types with 3 and 4 instances log 7.
            _logger?.LogDebug(
                "[Fixtures] Live schedule snapshot applied immediately: types={TypeCount}, instances={InstanceCount}",
                liveSnapshot.Types.Count,
                liveSnapshot.Types.Sum(type => type.InstanceCount));
        }

        // Fire-and-forget a full reload so the schedule reflects the current data.
        LoadLightingFixturesAsync(showScanWhenNoFixtures: true)
            .FireAndForget(_logger, nameof(LoadLightingFixturesAsync));
    }
}
