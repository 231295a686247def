using Turbolift.WarpClasses;

namespace VisualRevitAddin.Core.Warp;

/// <summary>The unit a design shows illuminance in. Results arrive in footcandles.</summary>
public static class IlluminanceUnits
{
    /// <summary>One footcandle is 10.7639 lux (lumens per square foot to per square metre).</summary>
    public const double LuxPerFootcandle = 10.7639104;

    /// <summary>Lux when the design's project settings say so, else footcandles (also without settings).</summary>
    public static IlluminanceDisplaySpec DisplaySpec(WarpDesignerDocument designerDoc) =>
        designerDoc?.Settings?.ProjectSettings?.IlluminanceUnit == WarpIlluminanceUnit.Lux
            ? new IlluminanceDisplaySpec("lx", LuxPerFootcandle)
            : new IlluminanceDisplaySpec("fc", 1d);
}

/// <summary>The design's scenes split into the Visual ones and the Revit one.</summary>
public sealed record RevitWarpScenes(IReadOnlyList<(Guid Id, string Name)> VlScenes, IReadOnlyList<(Guid Id, string Name)> RevitScenes)
{
    public static RevitWarpScenes FromDesignerDocument(WarpDesignerDocument designerDoc)
    {
        var scenes = designerDoc?.SceneDefinitions ?? new List<WarpSceneDefinition>();
        return new RevitWarpScenes(
            scenes.Where(scene => !LuminaireDefinitionRules.IsRevitScene(scene)).Select(scene => (scene.Id, scene.Name)).ToList(),
            scenes.Where(LuminaireDefinitionRules.IsRevitScene).Select(scene => (scene.Id, scene.Name)).ToList());
    }
}
