using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;

namespace VisualRevitAddin.Core.Warp;

/// <summary>Finds the luminaire definition a Revit type stands for in a designer document's list.</summary>
public static class LuminaireIdentityResolver
{
    /// <summary>
    /// The definition with this Guid; else the one that lists it among its alternate (native alias)
    /// definitions; null when none does or there is no list.
    /// </summary>
    public static WarpLuminaireDefinition? FindDefinitionByGuidOrNativeAlias(Guid guid, IEnumerable<WarpLuminaireDefinition>? definitions)
    {
        if (definitions == null)
            return null;
        var list = definitions.Where(d => d != null).ToList();
        return list.FirstOrDefault(d => d.Guid == guid)
            ?? list.FirstOrDefault(d => d.AlternateDefinitions?.Contains(guid) == true);
    }

    /// <summary>
    /// The first Visual luminaire definition with the same catalog number and description as
    /// <paramref name="probe"/> (trimmed, case ignored); null when none matches or the probe has no catalog.
    /// </summary>
    public static WarpLuminaireDefinition? FindEquivalentVisualDefinition(WarpLuminaireDefinition probe, IEnumerable<WarpLuminaireDefinition>? definitions)
    {
        if (probe == null || definitions == null || string.IsNullOrWhiteSpace(probe.Catalog))
            return null;
        return definitions.FirstOrDefault(d =>
            LuminaireDefinitionRules.IsVisualLuminaire(d)
            && Same(d.Catalog, probe.Catalog)
            && Same(d.Description, probe.Description));
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
