using System;
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// The lighting-fixture schedule's filter: which rows the selected scenes, the hide options
    /// (demolished, without IES photometry, outside the view bounds) and the search text leave,
    /// the counts the empty state explains itself with, and the rows' groups (the design's
    /// Visual luminaires, then the model's own Revit luminaires).
    /// </summary>
    public static partial class LightingFixtureFilter
    {
        public const string VisualGroupName = "Visual Lighting";
        public const string RevitGroupName = "Revit";

        /// <summary>What the schedule is filtered by.</summary>
        public sealed record Options(
            HashSet<string> SelectedScenes,
            bool HasSceneFilter,
            bool HideDemolished,
            bool HideGenericPhotometry,
            bool HideOutsideViewBounds,
            Dictionary<long, LightingFixtureViewBoundsCount> ViewBounds,
            Dictionary<Guid, LightingFixtureViewBoundsCount> VisualViewBounds,
            string SearchText);

        /// <summary>A row the filter kept.</summary>
        public sealed record Result(LightingFixtureItem Item);

        /// <summary>
        /// Of the rows the scene filter and the search leave (<see cref="TotalMatching"/>), how many
        /// have an instance inside the view bounds and how many have IES photometry.
        /// </summary>
        public sealed record FilterCounts(int TotalMatching, int InBoundsMatching, int PhotometricMatching)
        {
            public static FilterCounts Empty { get; } = new(0, 0, 0);
        }

        /// <summary>The rows left by <paramref name="options"/>, in list order, and the counts.</summary>
        public static (IReadOnlyList<Result> Rows, FilterCounts Counts) Apply(IReadOnlyList<LightingFixtureItem> items, Options options)
        {
            if (items == null || items.Count == 0 || options == null)
                return (Array.Empty<Result>(), FilterCounts.Empty);

            var matching = items
                .Where(item => item != null)
                .Where(item => !options.HasSceneFilter || InSelectedScenes(item, options.SelectedScenes))
                .Where(item => MatchesSearch(item, options.SearchText))
                .ToList();

            int inBounds = matching.Count(item => IsInViewBounds(item, options));
            int photometric = matching.Count(item => item.HasIesPhotometry);

            var rows = matching
                .Where(item => !options.HideDemolished || !item.IsDemolished)
                .Where(item => !options.HideGenericPhotometry || item.HasIesPhotometry)
                .Where(item => !options.HideOutsideViewBounds || IsInViewBounds(item, options))
                .Select(item => new Result(item))
                .ToList();

            return (rows, new FilterCounts(matching.Count, inBounds, photometric));
        }

        /// <summary>
        /// The rows grouped: the design's Visual luminaires first, then the Revit luminaires; the
        /// headers show only when both groups have rows, the second group gets a separator.
        /// </summary>
        public static IReadOnlyList<LightingFixtureGroup> BuildGroups(IReadOnlyList<Result> rows)
        {
            var list = rows ?? Array.Empty<Result>();
            var visual = list.Where(r => r?.Item?.VlGuid != null).Select(r => r.Item).ToList();
            var revit = list.Where(r => r?.Item != null && r.Item.VlGuid == null).Select(r => r.Item).ToList();
            bool both = visual.Count > 0 && revit.Count > 0;

            var groups = new List<LightingFixtureGroup>(2);
            if (visual.Count > 0)
                groups.Add(new LightingFixtureGroup { GroupName = VisualGroupName, IsRevitGroup = false, Items = visual, ShowHeader = both });
            if (revit.Count > 0)
                groups.Add(new LightingFixtureGroup { GroupName = RevitGroupName, IsRevitGroup = true, Items = revit, ShowHeader = both, ShowSeparator = groups.Count > 0 });
            return groups;
        }

        /// <summary>
        /// True when the row has an instance inside the view bounds, or no bounds count is known
        /// for it (a row without a count is never taken for out of bounds).
        /// </summary>
        private static bool IsInViewBounds(LightingFixtureItem item, Options options)
        {
            LightingFixtureViewBoundsCount count;
            if (item.FamilyTypeId is long typeId && options.ViewBounds != null && options.ViewBounds.TryGetValue(typeId, out count))
                return count.LocatedInstanceCount == 0 || count.InBoundsCount > 0;
            if (item.VlGuid is Guid guid && options.VisualViewBounds != null && options.VisualViewBounds.TryGetValue(guid, out count))
                return count.LocatedInstanceCount == 0 || count.InBoundsCount > 0;
            return true;
        }

        private static bool InSelectedScenes(LightingFixtureItem item, HashSet<string> selectedScenes)
        {
            if (selectedScenes == null || selectedScenes.Count == 0)
                return false;
            return (item.SceneNames ?? Array.Empty<string>())
                .Any(scene => selectedScenes.Any(selected => string.Equals(selected?.Trim(), scene?.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        private static bool MatchesSearch(LightingFixtureItem item, string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return true;
            var term = searchText.Trim();
            return Contains(item.DisplayLabel, term) || Contains(item.FamilyName, term) || Contains(item.TypeName, term);
        }

        private static bool Contains(string? text, string term) =>
            text?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
