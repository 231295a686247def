using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Scope Filter Change Handling

    /// <summary>
    /// The lighting preset filter (baked-narrowing / complexity-score) is disabled
    /// for now — it is the largest performance cost in the tree refresh path. Until
    /// the preset is re-engineered, a <see cref="CategoryFilterMode.LightingRecommendation"/>
    /// request in any LOAD entry point is routed to the exact same state the
    /// "Reset to Gray All Visible" path reaches: no family/category pruning, no
    /// recommendation-score sync, no Revit apply. XAML/test wiring is untouched;
    /// clicking Lighting is a no-op beyond parking the mode (the chosen Visual/Gray
    /// filter stays active).
    /// </summary>
    /// <usage journey>Project filter mode.</usage>
    internal static CategoryFilterMode EffectiveFilterMode(CategoryFilterMode mode)
        => mode == CategoryFilterMode.LightingRecommendation
            ? CategoryFilterMode.VisualComplexity
            : mode;

    #endregion
}
