using System;
using Turbolift.WarpClasses;

namespace VisualRevitAddin.Core.Warp;

/// <summary>How a luminaire definition or scene tells that it stands for the model's own (Revit) lighting.</summary>
public static class LuminaireDefinitionRules
{
    /// <summary>The host type the exporter gives definitions made from the model's own fixtures.</summary>
    public const string RevitHostType = "Revit";

    /// <summary>The scene that shows the model's own lighting.</summary>
    public const string RevitSceneName = "Revit";

    public static bool IsRevitGeometry(WarpLuminaireDefinition definition) =>
        definition is not null && string.Equals(definition.HostType?.Trim(), RevitHostType, StringComparison.OrdinalIgnoreCase);

    public static bool IsRevitScene(WarpSceneDefinition scene) =>
        scene is not null && string.Equals(scene.Name?.Trim(), RevitSceneName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives each definition without a catalog number one to show: its label, else its
    /// description, else its manufacturer (the Import page lists definitions by catalog).
    /// </summary>
    public static void PopulateFallbackCatalogs(IEnumerable<WarpLuminaireDefinition>? definitions)
    {
        foreach (var definition in definitions ?? Enumerable.Empty<WarpLuminaireDefinition>())
        {
            if (definition is null || !string.IsNullOrWhiteSpace(definition.Catalog))
                continue;
            definition.Catalog = !string.IsNullOrWhiteSpace(definition.Label) ? definition.Label
                : !string.IsNullOrWhiteSpace(definition.Description) ? definition.Description
                : definition.Manufacturer ?? string.Empty;
        }
    }

    /// <summary>A definition Visual supplies itself (not made from the model's own fixtures).</summary>
    public static bool IsVisualLuminaire(WarpLuminaireDefinition definition) =>
        definition is not null && !IsRevitGeometry(definition);

    /// <summary>
    /// A Visual luminaire can be exported as a definition even where no instance of it stands in
    /// the model; one made from the model's fixtures exists only through them.
    /// </summary>
    public static bool CanExportWithoutInstances(WarpLuminaireDefinition definition) => IsVisualLuminaire(definition);
}

/// <summary>Look-ups by Guid over a designer document's lists; the first entry of a Guid wins, null entries are skipped.</summary>
public static class LuminaireDocumentIndex
{
    public static Dictionary<Guid, WarpLuminaireDefinition> BuildDefinitionLookup(IEnumerable<WarpLuminaireDefinition>? definitions) =>
        BuildGuidLookup(definitions, definition => definition.Guid);

    public static Dictionary<Guid, T> BuildGuidLookup<T>(IEnumerable<T>? items, Func<T, Guid> guidOf)
    {
        var lookup = new Dictionary<Guid, T>();
        foreach (var item in items ?? Enumerable.Empty<T>())
            if (item is not null)
                lookup.TryAdd(guidOf(item), item);
        return lookup;
    }
}
