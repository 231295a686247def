using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A VisualLighting scene as the project page's scene list shows it.</summary>
internal sealed record VisualLightingSceneGroup(string SceneCategoryName, int LuminaireDefinitionCount);

/// <summary>
/// The VisualLighting scenes of the open document: the scene definitions of the designer document kept in
/// the document's data storage, without the Revit scene (the page lists that one first, on its own). The
/// list is read once and kept until <see cref="InvalidateVisualLightingSceneMapping" />.
/// </summary>
internal sealed class VisualLightingSceneCatalog
{
    private readonly System.Func<Document> _document;
    private IReadOnlyList<VisualLightingSceneGroup> _scenes;

    public VisualLightingSceneCatalog(System.Func<Document> document) => _document = document;

    public IReadOnlyList<VisualLightingSceneGroup> VisualLightingScenes => _scenes ??= Read();

    /// <summary>Forgets the list; the next read takes the scenes from the document again.</summary>
    public void InvalidateVisualLightingSceneMapping() => _scenes = null;

    private IReadOnlyList<VisualLightingSceneGroup> Read()
    {
        var doc = _document();
        var designer = doc == null ? null : DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
        if (designer?.SceneDefinitions == null) return [];
        return designer.SceneDefinitions
            .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name) && !LuminaireDefinitionRules.IsRevitScene(s))
            .GroupBy(s => s.Name.Trim())
            .Select(g => new VisualLightingSceneGroup(g.Key, g.Sum(s => s.IncludedLuminaireDefinitionSettings?.Count ?? 0)))
            .ToList();
    }
}

/// <summary>The scenes the lighting-fixture schedule lists: those that place at least one luminaire definition.</summary>
internal static class ScheduleSceneResolver
{
    public static IReadOnlyList<VisualLightingSceneGroup> GetScheduleGroups(IReadOnlyList<VisualLightingSceneGroup> scenes) =>
        scenes?.Where(s => s.LuminaireDefinitionCount > 0).ToList() ?? [];
}
