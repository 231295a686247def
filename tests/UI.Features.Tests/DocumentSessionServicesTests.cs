using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using Xunit;

namespace UI.Features.Tests;

public class DocumentSessionServicesTests
{
    /// <summary>
    /// Records the calls in order, so the test can check that the closing notice comes before the
    /// UI reset.
    /// </summary>
    private sealed class ClosingHandler : IHostDocumentClosingHandler, IUiDocumentStateReset
    {
        public List<string> Calls { get; } = new();
        public void OnHostDocumentClosing(DocumentClosingEventArgs e) => Calls.Add("closing " + e.Document.Title);
        public void ResetUiDocumentState() => Calls.Add("reset");
    }

    private sealed class BoundsSync : IProjectBoundsStateSync
    {
        public List<ViewStateDiff> Diffs { get; } = new();
        /// <summary>
        /// The null-forgiving operator lets a null diff into the list, so even a null would count
        /// as one call.
        /// </summary>
        public void SyncBoundsStateFromCoordinator(ViewStateDiff? diff) => Diffs.Add(diff!);
    }

    [Fact]
    public void A_project_made_active_starts_the_session_from_what_it_keeps_and_closing_it_ends_the_session()
    {
        var document = new Document("Office");
        DocumentStorage.PersistGlobalAnalysisDisplayMode(document, "Heat Map");
        // Settings go under a fresh temp folder for each run, so stored appearance settings from
        // an earlier run cannot leak in.
        var session = new DocumentSessionService(new AppearanceService(Path.Combine(Path.GetTempPath(), "ui-part3-" + Guid.NewGuid().ToString("N"), "settings.json")));
        var hydrator = new RevitDocumentSessionHydrator(session);
        var viewModel = new ClosingHandler();
        var reset = new DocumentSessionResetService(session, hydrator, new ProjectDataCache(), () => new object[] { viewModel });

        hydrator.Hydrate(document);
        Assert.Equal("Heat Map", session.GlobalAnalysisDisplayMode);

        // Switching back to the same project keeps the session as the user left it.
        session.SetGlobalAnalysisDisplayMode("Points");
        // A second Hydrate for the same document keeps the session's in-memory value instead of
        // reading storage again.
        hydrator.Hydrate(document);
        Assert.Equal("Points", session.GlobalAnalysisDisplayMode);

        reset.ResetForDocumentClosing(new DocumentClosingEventArgs(document));
        Assert.Equal(new[] { "closing Office", "reset" }, viewModel.Calls);
        // Closing clears the display mode to an empty string, and the next Hydrate reads storage
        // afresh.
        Assert.Equal(string.Empty, session.GlobalAnalysisDisplayMode);

        // Reopened, the project is read again.
        hydrator.Hydrate(document);
        Assert.Equal("Heat Map", session.GlobalAnalysisDisplayMode);
    }

    [Fact]
    public void A_section_box_edit_in_the_active_3d_view_reaches_the_project_bounds_and_other_edits_do_not()
    {
        var document = new Document("Office");
        var view = document.AddElement(new View3D { Name = "{3D}" });
        var wall = document.AddElement(new Wall());
        document.ActiveView = view;
        var bounds = new BoundsSync();
        var sync = new ViewStateSyncService(() => bounds);
        // Builds an event in which only the given ids are modified, with no added or deleted
        // elements.
        DocumentChangedEventArgs Changed(params ElementId[] modified) => new(document, new List<ElementId>(), modified, new List<ElementId>());

        sync.OnDocumentChanged(this, Changed(view.Id));             // first sight of the view
        using (var t = new Transaction(document, "box"))
        {
            t.Start();
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 9) });
            t.Commit();
        }
        sync.OnDocumentChanged(this, Changed(view.Id));
        sync.OnDocumentChanged(this, Changed(view.Id));             // nothing changed in between
        sync.OnDocumentChanged(this, Changed(wall.Id));             // not the view

        // Only two of the four events produce a diff: the first sight of the view and the section
        // box edit. The unchanged repeat and the wall edit produce none.
        Assert.Equal(2, bounds.Diffs.Count);
        var diff = bounds.Diffs[1];
        Assert.True(diff.SectionBoxChanged);
        Assert.False(diff.ScopeBoxAssignmentChanged);
        // The new state reports an active box whose Z range, 0 to 9, comes from the box's Min.Z
        // and Max.Z.
        Assert.Equal((true, 0.0, 9.0), (diff.NewState.IsSectionBoxActive, diff.NewState.MinZ, diff.NewState.MaxZ));
    }
}
