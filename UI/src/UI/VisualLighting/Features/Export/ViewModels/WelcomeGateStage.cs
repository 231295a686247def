namespace UI.VisualLighting.Features.Export.ViewModels
{
    public enum WelcomeGateStage
    {
        /// <summary>
        /// No gate step is pending, so the welcome stage can be passed.
        /// </summary>
        None,
        NeedsSignIn,

        /// <summary>
        /// The page has not yet decided whether the gate shows (before the first sign-in check);
        /// counts as a gate, so nothing launches before the check.
        /// </summary>
        Initial,
    }
}
