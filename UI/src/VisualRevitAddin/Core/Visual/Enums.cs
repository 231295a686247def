/*
 * Turns UI inputs into simpler values: a display-mode label becomes a hide flag and an optional
 * heat-map flag, and each session UI state is grouped into one of four phases. Both mappings are
 * pure switch expressions that share no state.
 */
namespace VisualRevitAddin.Core.Visual
{
    public readonly record struct AnalysisDisplayMode(bool Hide = false, bool? HeatMapOverride = null)
    {
        /// <summary>
        /// Labels must match exactly, including case; any other string, null included, gives the
        /// default, where Hide is false and HeatMapOverride is null, so the heat-map choice stays
        /// unset instead of being forced to points.
        /// </summary>
        public static AnalysisDisplayMode From(string mode) => mode switch
        {
            "Hide Result" => new(Hide: true),
            "Heat Map" => new(HeatMapOverride: true),
            "Points" => new(HeatMapOverride: false),
            _ => new()
        };
    }

    public static class UIStates
    {

        /// <summary>
        /// Any state not listed here falls to Blocked, so a new UIState member must be added to
        /// this switch to count as Idle, Working or Finishing.
        /// </summary>
        public static SessionPhase Phase(this UIState state) => state switch
        {
            UIState.Completed => SessionPhase.Idle,
            UIState.AuthErrorConnection => SessionPhase.Idle,
            UIState.Reset => SessionPhase.Idle,

            UIState.Initializing => SessionPhase.Working,
            UIState.WaitingForAuth => SessionPhase.Working,
            UIState.ExportingProject => SessionPhase.Working,
            UIState.LaunchingDesigner => SessionPhase.Working,
            UIState.TransmittingProject => SessionPhase.Working,
            UIState.WaitingForCompletion => SessionPhase.Working,

            UIState.CancelRequested => SessionPhase.Finishing,
            UIState.ImportingDesignerDoc => SessionPhase.Finishing,

            UIState.ErrorRecoverable => SessionPhase.Blocked,
            UIState.ErrorUnrecoverable => SessionPhase.Blocked,
            UIState.ErrorGeneral => SessionPhase.Blocked,
            UIState.ErrorWhileImporting => SessionPhase.Blocked,

            _ => SessionPhase.Blocked, // fail safe
        };
    }
}
