/*
 * Extension method that groups every UI state into one of four session phases (Idle, Working,
 * Finishing, Blocked), so callers can write state.Phase() instead of checking individual states.
 */
namespace VisualRevitAddin.Core.Visual
{
    public static class UIStates
    {
        public static SessionPhase Phase(this UIState state)
        {
            switch (state)
            {
                // Session nicht offen
                case UIState.Completed:
                // An authentication connection error counts as Idle, not Blocked, unlike the error
                // states below.
                case UIState.AuthErrorConnection:
                case UIState.Reset:

                    return SessionPhase.Idle;

                // Session offen, automatische Schritte laufen

                case UIState.Initializing:
                case UIState.WaitingForAuth:
                case UIState.ExportingProject:
                case UIState.LaunchingDesigner:
                case UIState.TransmittingProject:
                case UIState.WaitingForCompletion:

                    return SessionPhase.Working;

                // Session wird abgeschlossen
                case UIState.CancelRequested:

                // Both a cancel request and the designer document import count as Finishing.
                case UIState.ImportingDesignerDoc:

                    return SessionPhase.Finishing;

                // Fehlerzustände
                case UIState.ErrorRecoverable:
                case UIState.ErrorUnrecoverable:
                case UIState.ErrorGeneral:
                case UIState.ErrorWhileImporting:

                    return SessionPhase.Blocked;

                // Any value not listed, including an integer cast to UIState that matches no
                // member, is treated as Blocked, like the error states.
                default:

                    return SessionPhase.Blocked;
            }
        }
    }
}
