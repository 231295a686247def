using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Persist & Apply

    #endregion
}
