using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the scene/dollhouse visibility of the fixtures (ActiveViewFilters.cs) reads.</summary>
public sealed partial class ProjectViewModel
{
    private readonly FixtureViewContentModeProvider _fixtureViewContentModeProvider = new();
    private FixtureSceneFilter? _sceneServiceInstance;
    private readonly AppliedSceneSelection _sceneTracker = new();

    private FixtureSceneFilter _sceneService => _sceneServiceInstance ??= new FixtureSceneFilter(this);

    /// <summary>The dollhouse's hidden fixtures as the text keys ActiveViewFilters.cs compares.</summary>
    private static string[] ToDollhouseUniqueIds(IReadOnlyList<ElementId> ids) => ids.Select(id => id.ToUniqueId()).ToArray();

    private static IReadOnlyList<ElementId> FromDollhouseUniqueIds(IEnumerable<string> uniqueIds) =>
        uniqueIds.Select(ElementUniqueIdExtensions.FromUniqueId).OfType<ElementId>().ToArray();

    /// <summary>The fixture types a scene selection shows, from the fixture list's scene memberships.</summary>
    private sealed class FixtureSceneFilter
    {
        private readonly ProjectViewModel _owner;
        public FixtureSceneFilter(ProjectViewModel owner) => _owner = owner;

        /// <summary>True when every scene is selected (no filtering); else false with the types to show.</summary>
        public bool BuildFilterResultFor(Document doc, View view, IReadOnlyCollection<Guid> selectedSceneIds, bool includeRevit, out SceneFilterResult filterResult)
        {
            var scenes = _owner._sceneItems.ToList();
            var selectedNames = scenes.Where(s => !s.IsRevitScene && selectedSceneIds.Contains(s.Id))
                .Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var everySceneSelected = scenes.All(s => s.IsRevitScene ? includeRevit : selectedSceneIds.Contains(s.Id));
            var visibleTypeIds = _owner._allLightingFixtureItems.ToList()
                .Where(item => item.FamilyTypeId.HasValue &&
                    (item.SceneNames.Any(selectedNames.Contains) || (includeRevit && item.SceneNames.Count == 0)))
                .Select(item => item.FamilyTypeId!.Value)
                .ToHashSet();
            filterResult = new SceneFilterResult(visibleTypeIds);
            return everySceneSelected;
        }
    }

    /// <summary>The scene selection last applied to a view.</summary>
    private sealed class AppliedSceneSelection
    {
        public IReadOnlyList<Guid> SceneIds { get; private set; } = Array.Empty<Guid>();

        public bool IncludeRevit { get; private set; }

        public void SetSelection(IReadOnlyList<Guid> sceneIds, bool includeRevit)
        {
            SceneIds = sceneIds.ToArray();
            IncludeRevit = includeRevit;
        }
    }
}
