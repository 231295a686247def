namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel
{
    /// <summary>
    /// Whether the export cards show and take clicks: Visible while a project is ready, Disabled behind a gate.
    /// </summary>
    public enum CardVisibilityState
    {
        Visible,
        Disabled
    }
}
