using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Project.Application
{
    public static partial class LightingFixtureFilter
    {
        /// <summary>
        /// The model's own luminaires a design replaced, each with the label of the design
        /// luminaire that replaces it: by the native definition's Guid, by its element id value,
        /// and by its "catalog|description" key.
        /// </summary>
        public sealed record ReplacedRevitLuminaireIdentity(
            IReadOnlyDictionary<Guid, string> DefinitionGuidLabels,
            IReadOnlyDictionary<long, string> DefinitionIdLabels,
            IReadOnlyDictionary<string, string> CatalogDescriptionLabels)
        {
            public static ReplacedRevitLuminaireIdentity Empty { get; } = new(
                new Dictionary<Guid, string>(), new Dictionary<long, string>(), new Dictionary<string, string>());
        }

        /// <summary>The "catalog|description" key of a luminaire (trimmed, lower case).</summary>
        public static string CatalogDescriptionKey(string? catalog, string? description) =>
            $"{catalog?.Trim().ToLowerInvariant()}|{description?.Trim().ToLowerInvariant()}";

        /// <summary>
        /// Reads which native (Revit) luminaires the design replaced: every alternate definition a
        /// design luminaire lists (<see cref="WarpLuminaireDefinition.AlternateDefinitions"/>, found
        /// in the document's alternate list) is replaced by that design luminaire. The first
        /// design luminaire naming an alternate wins. Empty without a document.
        /// </summary>
        public static ReplacedRevitLuminaireIdentity BuildReplacedRevitLuminaireIdentity(WarpDesignerDocument? designerDoc)
        {
            if (designerDoc?.LuminaireDefinitions == null)
                return ReplacedRevitLuminaireIdentity.Empty;

            var alternates = (designerDoc.AlternateLuminaireDefinitions ?? new List<WarpLuminaireDefinition>())
                .Where(a => a != null)
                .GroupBy(a => a.Guid)
                .ToDictionary(g => g.Key, g => g.First());

            var byGuid = new Dictionary<Guid, string>();
            var byId = new Dictionary<long, string>();
            var byCatalog = new Dictionary<string, string>();
            foreach (var design in designerDoc.LuminaireDefinitions.Where(d => d?.AlternateDefinitions != null))
            {
                var label = string.IsNullOrWhiteSpace(design.Label) ? design.Catalog ?? string.Empty : design.Label;
                foreach (var alternateGuid in design.AlternateDefinitions)
                {
                    byGuid.TryAdd(alternateGuid, label);
                    if (!alternates.TryGetValue(alternateGuid, out var native))
                        continue;
                    if (native.ID > 0)
                        byId.TryAdd(native.ID, label);
                    if (!string.IsNullOrWhiteSpace(native.Catalog))
                        byCatalog.TryAdd(CatalogDescriptionKey(native.Catalog, native.Description), label);
                }
            }
            return new ReplacedRevitLuminaireIdentity(byGuid, byId, byCatalog);
        }

        /// <summary>
        /// Native alias membership: for every alternate (native) definition a design luminaire lists
        /// whose Revit type still stands in <paramref name="document"/> (by its element id value),
        /// the alternate's Guid mapped to the design luminaire's Guid (the group root). Empty
        /// without a designer document or a model.
        /// </summary>
        public static Dictionary<Guid, Guid> BuildNativeAliasMembership(WarpDesignerDocument? designerDoc, Document? document)
        {
            var membership = new Dictionary<Guid, Guid>();
            if (designerDoc?.LuminaireDefinitions == null || document == null)
                return membership;

            var alternates = (designerDoc.AlternateLuminaireDefinitions ?? new List<WarpLuminaireDefinition>())
                .Where(a => a != null)
                .GroupBy(a => a.Guid)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var design in designerDoc.LuminaireDefinitions.Where(d => d?.AlternateDefinitions != null))
            {
                foreach (var alternateGuid in design.AlternateDefinitions)
                {
                    if (alternateGuid == design.Guid || membership.ContainsKey(alternateGuid))
                        continue;
                    if (!alternates.TryGetValue(alternateGuid, out var native) || native.ID <= 0)
                        continue;
                    if (document.GetElement(new ElementId(native.ID)) is ElementType)
                        membership.Add(alternateGuid, design.Guid);
                }
            }
            return membership;
        }
    }
}
