/*
 * Classifies a list of per-category visibility modes as matching the current preset, the
 * recommended preset, or neither.
 */
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Application
{
    internal static class VisibilityPresetMatcher
    {
        internal static PresetMatch Match(IReadOnlyList<CategoryModes> categories)
        {
            // Checked first, so Current wins when the live modes equal both presets; an empty list
            // also yields Current, because All is true when there are no items.
            if (categories.All(category => category.Live == category.Current))
                return PresetMatch.Current;

            if (categories.Count > 0
                && categories.All(category => category.Live == category.Recommended))
            {
                return PresetMatch.Recommendations;
            }

            // Reached when at least one category differs from the current preset and at least one
            // differs from the recommended preset.
            return PresetMatch.Custom;
        }

        internal readonly record struct CategoryModes(
            VisibilityMode Live,
            VisibilityMode Current,
            VisibilityMode Recommended);
    }
}
