namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// Which wait of the export page is being watched for a stall (<c>MonitorStallsAsync</c>):
    /// the page's initialization, or the workspace preparation before a launch.
    /// </summary>
    public enum StallKind
    {
        /// <summary>Nothing is being watched.</summary>
        None,
        Initializing,
        PreparingWorkspace,
    }
}
