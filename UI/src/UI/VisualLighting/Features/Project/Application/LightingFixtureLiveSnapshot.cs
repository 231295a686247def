using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// The lighting fixtures of a document read at one moment (inside the host's change event),
    /// per type, so the schedule can show a change at once before the full reload.
    /// </summary>
    public sealed class LightingFixtureLiveSnapshot
    {
        public LightingFixtureLiveSnapshot(IReadOnlyList<LightingFixtureLiveTypeSnapshot> types)
        {
            Types = types ?? new List<LightingFixtureLiveTypeSnapshot>();
        }

        public IReadOnlyList<LightingFixtureLiveTypeSnapshot> Types { get; }

        /// <summary>Reads the lighting-fixture instances of <paramref name="document"/> grouped by type, ordered by family and type name.</summary>
        public static LightingFixtureLiveSnapshot Capture(Document document)
        {
            if (document == null)
                return new LightingFixtureLiveSnapshot(new List<LightingFixtureLiveTypeSnapshot>());

            var types = new FilteredElementCollector(document)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .Cast<FamilyInstance>()
                .Where(instance => instance.Symbol != null)
                .GroupBy(instance => RevitIdHelper.GetRevitIdValue(instance.Symbol.Id))
                .Select(group =>
                {
                    var symbol = group.First().Symbol;
                    return new LightingFixtureLiveTypeSnapshot(
                        group.Key,
                        symbol.FamilyName ?? string.Empty,
                        symbol.Name ?? string.Empty,
                        group.Count());
                })
                .OrderBy(type => type.FamilyName)
                .ThenBy(type => type.TypeName)
                .ToList();
            return new LightingFixtureLiveSnapshot(types);
        }
    }
}
