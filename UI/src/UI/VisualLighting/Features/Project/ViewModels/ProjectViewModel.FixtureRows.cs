using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Color = System.Windows.Media.Color;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Helpers of the luminaire schedule's host read (FixtureLoadState.LoadFixtures, ProjectViewModel.FixtureLoad)
/// that no file declared: phase, definition fallbacks, images, photometry, labels and scene names of a row.
/// </summary>
public sealed partial class ProjectViewModel
{
    private static Color RevitGeometrySymbolColor => Color.FromRgb(0x80, 0x80, 0x80);

    /// <summary>The phase the lighting works in: the view's phase, else the document's last phase (id, name).</summary>
    internal (long Id, string Name)? TryResolveWorkflowPhaseForLighting(Document doc, View view)
    {
        if (doc == null)
            return null;

        if (view?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() is { } phaseId
            && doc.GetElement(phaseId) is Phase viewPhase)
            return (RevitIdHelper.GetRevitIdValue(phaseId), viewPhase.Name);

        var last = doc.Phases?.Cast<Phase>().LastOrDefault();
        return last == null ? null : (RevitIdHelper.GetRevitIdValue(last.Id), last.Name);
    }

    /// <summary>
    /// The luminaire definitions the model's own types carry (stored on the type when the model was
    /// exported), keyed by type id; the designer document's definition of the same GUID wins.
    /// </summary>
    internal Dictionary<long, WarpLuminaireDefinition> BuildRevitSymbolFallbackDefinitions(
        Document doc, IEnumerable<IGrouping<long, FamilyInstance>> fixtureGroups, WarpDesignerDocument designerDoc)
    {
        var result = new Dictionary<long, WarpLuminaireDefinition>();
        var designerDefs = LuminaireDocumentIndex.BuildDefinitionLookup(designerDoc?.LuminaireDefinitions);
        foreach (var group in fixtureGroups)
        {
            if (doc.GetElement(RevitIdHelper.FromLong(group.Key)) is not FamilySymbol symbol)
                continue;
            var stored = LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol)?.Item1;
            if (stored == null)
                continue;
            result[group.Key] = designerDefs.TryGetValue(stored.Guid, out var designerDef) ? designerDef : stored;
        }
        return result;
    }

    /// <summary>The type and its instances are tracked: a later document change to one of them reloads the schedule.</summary>
    internal static void AddTrackedFixtureIds(HashSet<long> tracked, FamilySymbol symbol, IEnumerable<FamilyInstance> instances)
    {
        tracked.Add(RevitIdHelper.GetRevitIdValue(symbol.Id));
        foreach (var instance in instances)
            tracked.Add(RevitIdHelper.GetRevitIdValue(instance.Id));
    }

    /// <summary>The product image file of a definition, loaded once per path; null when it cannot be read.</summary>
    internal BitmapSource TryLoadProductImage(string path, Dictionary<string, BitmapSource> cache)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        if (cache.TryGetValue(path, out var cached))
            return cached;

        BitmapSource image = null;
        try
        {
            if (File.Exists(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
        }
        catch (Exception)
        {
            image = null;
        }
        cache[path] = image;
        return image;
    }

    /// <summary>The product image of the definition stored on the type (its product image path).</summary>
    internal BitmapSource TryLoadStoredProductImage(FamilySymbol symbol, Dictionary<long, BitmapSource> cache)
    {
        long id = RevitIdHelper.GetRevitIdValue(symbol.Id);
        if (cache.TryGetValue(id, out var cached))
            return cached;
        var path = LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol)?.Item1?.ProductImage;
        var image = TryLoadProductImage(path, new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase));
        cache[id] = image;
        return image;
    }

    /// <summary>The type has photometry: an IES file named on it, or photometric data stored with its definition.</summary>
    internal bool HasIesPhotometry(FamilySymbol symbol)
    {
        if (!string.IsNullOrWhiteSpace(symbol.LookupParameter("Photometric Web File")?.AsString()))
            return true;
        return LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol)?.Item2 is { Count: > 0 };
    }

    /// <summary>
    /// The row label: the definition's label when the type matched one; otherwise the label stored on the
    /// type when it was exported (it stays with the type), else the type mark.
    /// </summary>
    internal string ResolveStickyScheduleLabel(FamilySymbol symbol, IReadOnlyList<FamilyInstance> instances, string vlLabel, bool hasLabelMatch)
    {
        if (hasLabelMatch && !string.IsNullOrWhiteSpace(vlLabel))
            return vlLabel;
        var stored = LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol)?.Item1?.Label;
        if (!string.IsNullOrWhiteSpace(stored))
            return stored;
        return symbol.LookupParameter("Type Mark")?.AsString() ?? vlLabel ?? string.Empty;
    }

    internal static bool IsRevitGeometryLuminaire(WarpLuminaireDefinition definition) =>
        LuminaireDefinitionRules.IsRevitGeometry(definition);

    /// <summary>The symbol colour of a row: Visual luminaires in the product blue, the model's own in grey.</summary>
    internal static Color GetLuminaireSymbolColor(WarpLuminaireDefinition definition) =>
        LuminaireDefinitionRules.IsVisualLuminaire(definition) ? DefaultLuminaireSymbolColor : RevitGeometrySymbolColor;

    internal static IReadOnlyList<string> RemoveRevitScene(IReadOnlyList<string> scenes) =>
        scenes.Any(IsRevitSceneName) ? scenes.Where(s => !IsRevitSceneName(s)).ToList() : scenes;

    internal static IReadOnlyList<string> EnsureRevitScene(IReadOnlyList<string> scenes) =>
        scenes.Any(IsRevitSceneName) ? scenes : scenes.Append(LuminaireDefinitionRules.RevitSceneName).ToList();

    private static bool IsRevitSceneName(string scene) =>
        string.Equals(scene?.Trim(), LuminaireDefinitionRules.RevitSceneName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A definition that is one geometry of a multi-geometry luminaire shows the base luminaire's label
    /// (the definition that lists it as an alternate); null when it is not one.
    /// </summary>
    internal static string ResolveMultiGeometryBaseLabel(string label, WarpLuminaireDefinition definition, IEnumerable<WarpLuminaireDefinition> definitions)
    {
        if (definition == null || definitions == null)
            return null;
        var baseDefinition = definitions.FirstOrDefault(d => d != definition && d.AlternateDefinitions?.Contains(definition.Guid) == true);
        return string.IsNullOrWhiteSpace(baseDefinition?.Label) ? null : baseDefinition.Label;
    }
}
