namespace UI.VisualLighting.Features.Export.ViewModels
{
    public enum WelcomeGateStage
    {
        /// <summary>
        /// No gate step is pending, so the welcome stage can be passed.
        /// </summary>
        None,
        NeedsSignIn,
    }
}
