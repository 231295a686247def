using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Stamping Dispatcher & Loops

    #endregion
}
