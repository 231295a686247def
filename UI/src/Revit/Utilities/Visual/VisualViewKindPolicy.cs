/*
 * Classifies lighting view kinds into ownership and session roles through extension predicates
 * built from one another.
 */
namespace Revit.Utilities.Visual
{
    public static class VisualViewKindPolicy
    {
        public static bool IsPluginOwned(this VisualLightingViewKind kind)
        {
            return kind == VisualLightingViewKind.WorkingView;
        }

        public static bool IsUserOwned(this VisualLightingViewKind kind)
        {
            return kind is VisualLightingViewKind.AnalysisSourceView or VisualLightingViewKind.RevitSource;
        }

        /// <summary>
        /// True for WorkingView, AnalysisSourceView and RevitSource; AnalysisResultView cannot host
        /// a session.
        /// </summary>
        public static bool CanHostSession(this VisualLightingViewKind kind)
        {
            return kind.IsPluginOwned() || kind.IsUserOwned();
        }

        /// <summary>
        /// Yields the same kinds as IsUserOwned, so WorkingView is excluded.
        /// </summary>
        public static bool IsSelectableSessionStart(this VisualLightingViewKind kind)
        {
            return kind == VisualLightingViewKind.RevitSource || kind.IsUserOwned();
        }

        /// <summary>
        /// Only AnalysisResultView, a kind that CanHostSession rejects.
        /// </summary>
        public static bool OwnsSceneSettings(this VisualLightingViewKind kind)
        {
            return kind == VisualLightingViewKind.AnalysisResultView;
        }
    }
}
