namespace VisualRevitAddin.Core.Visual
{
    /// <summary>
    /// The steps of a Visual session as the add-in's UI shows them; <see cref="UIStates.Phase"/>
    /// groups them into <see cref="SessionPhase"/>s.
    /// </summary>
    public enum UIState
    {
        Initializing,
        Initialized,
        Opened,
        Ready,
        PreparingExport,
        ReadyToSendToDesigner,
        WaitingForAuth,
        AuthErrorConnection,
        ExportingProject,
        LaunchingDesigner,
        TransmittingProject,
        WaitingForResponse,
        WaitingForCompletion,
        PreviousSessionActiveGate,
        CancelRequested,
        ImportingDesignerDoc,
        Completed,
        Reset,
        ErrorRecoverable,
        ErrorUnrecoverable,
        ErrorGeneral,
        ErrorWhileImporting,
    }

    /// <summary>Whether a session is open and what it is doing: the coarse view of <see cref="UIState"/>.</summary>
    public enum SessionPhase
    {
        Idle,
        Working,
        Finishing,
        Blocked,
    }

    /// <summary>Where the import of a designer document stands.</summary>
    public enum ImportState
    {
        None,
        Ready,
        Applying,
        Applied,
    }
}
