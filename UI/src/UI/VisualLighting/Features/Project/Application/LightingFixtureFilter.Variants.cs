using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Project.Application
{
    public static partial class LightingFixtureFilter
    {
        /// <summary>A live fixture type of the model: its id value and its "catalog|description" key (family, type name).</summary>
        public sealed record RevitTypeIdentity(long TypeId, string CatalogDescriptionKey);

        /// <summary>A live fixture type that was exported as <paramref name="ExportedGuid"/> and that the design replaced
        /// with <paramref name="DesignGuid"/>.</summary>
        public sealed record VariantIdentityMatch(long TypeId, Guid ExportedGuid, Guid DesignGuid);

        /// <summary>The distinct fixture types the given fixtures use, by type id.</summary>
        public static IReadOnlyDictionary<long, RevitTypeIdentity> BuildRevitIdentitySnapshot(
            IEnumerable<FamilyInstance> fixtures,
            Func<long, ElementType?> getType)
        {
            var snapshot = new Dictionary<long, RevitTypeIdentity>();
            foreach (var fixture in fixtures)
            {
                var typeId = fixture.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId || snapshot.ContainsKey(typeId.Value)) continue;
                var type = getType(typeId.Value);
                snapshot[typeId.Value] = new RevitTypeIdentity(typeId.Value,
                    CatalogDescriptionKey((type as FamilySymbol)?.FamilyName ?? type?.Name, type?.Name));
            }
            return snapshot;
        }

        /// <summary>The exported luminaire definitions of an original export, by the Revit type id they came from.</summary>
        public static IReadOnlyDictionary<long, Guid> BuildOriginalLuminaireIdentitySnapshot(WarpRevitDocument originalExportDoc) =>
            (originalExportDoc?.LuminaireDefinitions ?? new List<WarpLuminaireDefinition>())
                .Where(d => d != null && d.ID > 0)
                .GroupBy(d => d.ID)
                .ToDictionary(g => g.Key, g => g.First().Guid);

        /// <summary>For each definition a design luminaire lists as alternate: the design luminaire replacing it.</summary>
        public static IReadOnlyDictionary<Guid, Guid> BuildDesignerLuminaireIdentity(WarpDesignerDocument returnedDesignerDoc)
        {
            var replacedBy = new Dictionary<Guid, Guid>();
            foreach (var design in (returnedDesignerDoc?.LuminaireDefinitions ?? new List<WarpLuminaireDefinition>())
                         .Where(d => d?.AlternateDefinitions != null))
                foreach (var alternate in design.AlternateDefinitions)
                    if (alternate != design.Guid)
                        replacedBy.TryAdd(alternate, design.Guid);
            return replacedBy;
        }

        /// <summary>The live types that were exported and that the returned design replaced.</summary>
        public static IReadOnlyList<VariantIdentityMatch> ResolveVariantIdentityMatches(
            IReadOnlyDictionary<long, RevitTypeIdentity> currentRevit,
            IReadOnlyDictionary<long, Guid> originalExport,
            IReadOnlyDictionary<Guid, Guid> designerIdentity) =>
            currentRevit.Keys
                .Where(originalExport.ContainsKey)
                .Select(typeId => (typeId, exported: originalExport[typeId]))
                .Where(x => designerIdentity.ContainsKey(x.exported))
                .Select(x => new VariantIdentityMatch(x.typeId, x.exported, designerIdentity[x.exported]))
                .ToList();

        /// <summary>Exported definition -> replacing design luminaire, for the matches whose type still stands.</summary>
        public static Dictionary<Guid, Guid> ResolveSceneBoundSwaps(
            IReadOnlyDictionary<long, RevitTypeIdentity> currentRevit,
            IReadOnlyList<VariantIdentityMatch> matches)
        {
            var swaps = new Dictionary<Guid, Guid>();
            foreach (var match in matches.Where(m => currentRevit.ContainsKey(m.TypeId)))
                swaps.TryAdd(match.ExportedGuid, match.DesignGuid);
            return swaps;
        }
    }
}
