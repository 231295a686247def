/*
 * Holds fixed user-facing message texts, grouped by topic as nested static classes of string
 * constants.
 */
namespace UI.VisualLighting;

/// <summary>Fixed UI texts.</summary>
public static class UIConstants
{
    public static class ProjectLocationMessages
    {
        public const string VisualOrComplexityApplied =
            "Your changes to the Lighting Recommendation were not saved: the Visual settings are applied instead.";
    }
}
