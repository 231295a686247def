/*
 * Gives the nested load state a second set of lower-case names. Each is a private property whose
 * getter and setter forward to the Pascal-case member, so a write under either name is seen under
 * the other. QueryRevit is the entry point that hands the host application to LoadFixtures, and
 * owner is the only name that cannot be assigned.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// The Revit-thread query (<c>LoadFixtures</c>, ProjectViewModel.FixtureLoad) reads the load state under
    /// lower-case names, while the state holder (ProjectViewModel.FixtureLoadIteration) declares them in Pascal case,
    /// and the load runs it as <c>state.QueryRevit</c>. These names lead to the same fields.
    /// </summary>
    private sealed partial class FixtureLoadState
    {
        /// <summary>
        /// Its Action&lt;UIApplication&gt; shape lets the method group go straight to
        /// RunOnRevitUIThread or RunOnRevitUIThreadAsync, which invoke it with the host
        /// application.
        /// </summary>
        internal void QueryRevit(UIApplication app) => LoadFixtures(app);

        private ProjectViewModel owner => Owner;
        /// <summary>
        /// The working and the persisted designer documents are two separate slots, so assigning
        /// one leaves the other unchanged.
        /// </summary>
        private WarpDesignerDocument designerDoc { get => DesignerDoc; set => DesignerDoc = value; }
        private WarpDesignerDocument persistedDesignerDoc { get => PersistedDesignerDoc; set => PersistedDesignerDoc = value; }
        /// <summary>
        /// Assigning replaces the dictionary held by LumGuidToScenes, while adding entries under
        /// either name changes the same dictionary instance.
        /// </summary>
        private Dictionary<Guid, List<string>> lumGuidToScenes { get => LumGuidToScenes; set => LumGuidToScenes = value; }
        private List<LightingFixtureItem> items { get => Items; set => Items = value; }
        private bool fixtureDebugLoggingEnabled { get => FixtureDebugLoggingEnabled; set => FixtureDebugLoggingEnabled = value; }
        private string documentSource { get => DocumentSource; set => DocumentSource = value; }
        private long documentSourceElapsedMs { get => DocumentSourceElapsedMs; set => DocumentSourceElapsedMs = value; }
        private long fixtureCollectionElapsedMs { get => FixtureCollectionElapsedMs; set => FixtureCollectionElapsedMs = value; }
        private long previewElapsedMs { get => PreviewElapsedMs; set => PreviewElapsedMs = value; }
        private long photometryCheckElapsedMs { get => PhotometryCheckElapsedMs; set => PhotometryCheckElapsedMs = value; }
        private int fixtureInstanceCount { get => FixtureInstanceCount; set => FixtureInstanceCount = value; }
        private int symbolCount { get => SymbolCount; set => SymbolCount = value; }
        private int familyCount { get => FamilyCount; set => FamilyCount = value; }
        private int previewCount { get => PreviewCount; set => PreviewCount = value; }
        private int photometryCheckCount { get => PhotometryCheckCount; set => PhotometryCheckCount = value; }
        private bool isRevitFakeScene { get => IsRevitFakeScene; set => IsRevitFakeScene = value; }
        private bool needsStoredDocumentLookup { get => NeedsStoredDocumentLookup; set => NeedsStoredDocumentLookup = value; }
        /// <summary>
        /// The two bounds tables use different keys: element ids as long here, and Guids in the
        /// visual table on the next line.
        /// </summary>
        private Dictionary<long, LightingFixtureViewBoundsCount> loadViewBounds { get => LoadViewBounds; set => LoadViewBounds = value; }
        private Dictionary<Guid, LightingFixtureViewBoundsCount> loadVisualViewBounds { get => LoadVisualViewBounds; set => LoadVisualViewBounds = value; }
        /// <summary>
        /// This is the same set as TrackedFixtureElementIds; AddTrackedFixtureIds fills a set like
        /// this with type and instance ids.
        /// </summary>
        private HashSet<long> trackedFixtureElementIds { get => TrackedFixtureElementIds; set => TrackedFixtureElementIds = value; }
    }
}
