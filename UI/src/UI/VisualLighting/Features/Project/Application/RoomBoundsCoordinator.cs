using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Models;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>How many lighting fixtures of the document lie inside the working view's bounds.</summary>
    public static class RoomBoundsCoordinator
    {
        /// <summary>
        /// Counts the document's placed lighting fixtures against the bounds (the given bounds when
        /// their box is active, else the view's active section box, else no bounds: all inside):
        /// per fixture type (element id value) and per Visual luminaire definition (Guid, summed
        /// over the types that carry it). Fixtures without a location count in neither.
        /// </summary>
        public static (Dictionary<long, LightingFixtureViewBoundsCount> TypeResults, Dictionary<Guid, LightingFixtureViewBoundsCount> DefinitionResults)
            ComputeLightingFixtureViewBounds(Document document, View3D? view, BoundsData? bounds)
        {
            var types = new Dictionary<long, (int Inside, int Total)>();
            var definitions = new Dictionary<Guid, (int Inside, int Total)>();
            if (document != null)
            {
                BoundingBoxXYZ? box = bounds is { IsSectionBoxActive: true } ? bounds.Bounds
                    : view is { IsSectionBoxActive: true } ? view.GetSectionBox()
                    : null;
                var definitionByType = new Dictionary<long, WarpLuminaireDefinition?>();

                foreach (var fixture in document.GetLightingFixtureInstances())
                {
                    var typeId = fixture.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId)
                        continue;
                    if (!LuminaireBoundsClassifier.TryIsInside(fixture, box, out bool inside))
                        continue;

                    long typeValue = typeId.GetRevitIdValue();
                    Tally(types, typeValue, inside);

                    if (!definitionByType.TryGetValue(typeValue, out var definition))
                    {
                        definition = fixture.Symbol == null ? null : LuminaireStorage.RetrieveWarpLuminaireSymbol(fixture.Symbol)?.Item1;
                        definitionByType[typeValue] = definition;
                    }
                    if (definition != null && definition.Guid != Guid.Empty && LuminaireDefinitionRules.IsVisualLuminaire(definition))
                        Tally(definitions, definition.Guid, inside);
                }
            }

            var typeResults = new Dictionary<long, LightingFixtureViewBoundsCount>();
            foreach (var pair in types)
                typeResults[pair.Key] = new LightingFixtureViewBoundsCount(pair.Value.Inside, pair.Value.Total);
            var definitionResults = new Dictionary<Guid, LightingFixtureViewBoundsCount>();
            foreach (var pair in definitions)
                definitionResults[pair.Key] = new LightingFixtureViewBoundsCount(pair.Value.Inside, pair.Value.Total);
            return (typeResults, definitionResults);
        }

        private static void Tally<TKey>(Dictionary<TKey, (int Inside, int Total)> counts, TKey key, bool inside) where TKey : notnull
        {
            counts.TryGetValue(key, out var count);
            count.Total++;
            if (inside)
                count.Inside++;
            counts[key] = count;
        }
    }
}
